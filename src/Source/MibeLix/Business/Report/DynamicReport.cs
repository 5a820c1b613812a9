/*
 * Stores user-defined reports (a SQL text plus per-column settings kept as JSON in
 * EB_REPORT_DYNAMIC and EB_REPORT_DYNAMIC_COL) and renders them by wrapping the saved SQL in
 * generated select, where, group-by, cross-tab and order-by clauses. InitColConfig probes a SQL
 * for its columns, and SaveReportConfig writes the report, its column rows and, for new reports, a
 * menu row through a single TransRunQuery call. GetReportConfig and GetReportAction read a report
 * back for editing or preview. For rendering, RanderReportParam parks a request in the session
 * under the report id, RanderData(string) consumes it once and passes it through
 * RanderData(ReadDataReq) to the main overload, which validates the columns, appends
 * data-permission conditions, runs the query and lets Total add the total columns and the bottom
 * row. The static owner setting picks which menu table is written and which permission source is
 * read.
 */
#region using directions

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Data;
using System.Web;
using EB_CORE;
using EB_CORE.Transform;

#endregion

namespace MibeLix
{
    /// <summary>
    /// 动态报表
    /// </summary>
    public class DynamicReport
    {
        #region 定义变量
        /// <summary>
        /// Read once when the type initializes; empty when the key is absent. It prefixes the menu
        /// URLs built from "?reportid=" plus the report id.
        /// </summary>
        static string report_path = ConfigurationManager.AppSettings["report_path"] == null ? "" : ConfigurationManager.AppSettings["report_path"].ToString();//报表URL前缀
        
        /// <summary>
        /// Empty or "EB" selects the EB_PERMITINFO menu and DataPermit_EB, and "61" selects
        /// XF_MENUTREERPT and DataPermit_61; any other value adds no menu row and no permission
        /// conditions.
        /// </summary>
        static string owner = ConfigurationManager.AppSettings["owner"] == null ? "" : ConfigurationManager.AppSettings["owner"].ToString();//报表所属平台：为空或EB表示直接管理，61表示61平台管理

        /// <summary>
        /// Column titles are checked one character at a time against these single-character
        /// strings, because titles become SQL aliases and DataTable column names.
        /// </summary>
        static string[] FilterChar = new string[] { ",", ":", " ", "@", "+", "-", "*", "/", "\\", "%" };//过滤字符
        #endregion

        #region 定义表
        /// <summary>
        /// 初始化报表SQL并返回列属性集合
        /// </summary>
        /// <param name="sql">报表SQL</param>
        /// <returns>属性集合</returns>
        public static List<ColumnsData> InitColConfig(string sql)
        {
            // The connection is disposed when the block ends, so every query below must run inside
            // it.
            using (DataAccess ds = new DataAccess())
            {
                // The "where 1 = 0" wrapper returns no rows but the full schema, so names and .NET
                // types are known without fetching data.
                DataTable dt = ds.GetTable("select * from(" + sql + ") t where 1 = 0 ");
                List<ColumnsData> data_li = new List<ColumnsData>();

                StringBuilder column_name = new StringBuilder("'1'");

                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    column_name.Append(",'" + dt.Columns[i].ColumnName + "'");

                    // Every column starts visible, and its type is mapped from the CLR type name,
                    // e.g. a System.Int64 column becomes MType.Int.
                    ColumnsData data = new ColumnsData()
                    {
                        Field = dt.Columns[i].ColumnName,
                        Type = GetTypeString(dt.Columns[i].DataType.ToString()),
                        Visable = true,
                    };

                    data_li.Add(data);
                }

                // Descriptions come from the query SqlParse.GetColumnByList builds for the field
                // names; null descriptions are dropped, and grouping with max(EB_DESC) leaves one
                // description per field even if several rows match.
                DataTable dt_comment = ds.GetTable("select EB_FIELD as column_name,max(EB_DESC) as comments from (" + SqlParse.SqlParse.GetColumnByList(ds, data_li.Select(o => o.Field).ToList()) + ") t where EB_DESC is not null group by EB_FIELD");
                for (int i = 0; i < dt_comment.Rows.Count; i++)
                {
                    // Matching is exact string equality, so description rows for unknown fields
                    // are ignored and columns without one keep Desc unset.
                    var data = data_li.Where(o => o.Field == dt_comment.Rows[i]["column_name"].ToString()).FirstOrDefault();
                    if (data != null)
                    {

                        data.Desc = dt_comment.Rows[i]["comments"].ToString();
                    }
                }

                return data_li;
            }
        }
        #endregion
        #region 报表配置管理

        /// <summary>
        /// 保存报表配置
        /// </summary>
        /// <param name="data">报表配置对象</param>
        public static void SaveReportConfig(EB_REPORT_DYNAMIC data)
        {
            using (DataAccess ds = new DataAccess())
            {
                string EB_REPORT_ID = ds.GetStringValue("select EB_REPORT_ID from EB_REPORT_DYNAMIC where EB_REPORT_ID = " + ds.parsetext(data.EB_REPORT_ID));

                List<TransParams> sqls = new List<TransParams>();
                // The report SQL is bound to the single ? placeholder in whichever statement is
                // chosen below; the id and description are embedded through ds.parsetext.
                List<dsParams> sqlParam = new List<dsParams>() { new dsParams("EB_REPORT_SQL", data.EB_REPORT_SQL) };

                // EB_ISNEW alone decides between insert and update.
                if (data.EB_ISNEW)
                {
                    //执行添加
                    sqls.Add(new TransParams("insert into EB_REPORT_DYNAMIC(EB_REPORT_ID,EB_REPORT_DESC,EB_REPORT_SQL)values(" + ds.parsetext(data.EB_REPORT_ID) + "," + ds.parsetext(data.EB_REPORT_DESC) + ",?)", sqlParam));
                }
                else
                {
                    //执行修改
                    sqls.Add(new TransParams("update EB_REPORT_DYNAMIC set EB_REPORT_DESC = " + ds.parsetext(data.EB_REPORT_DESC) + ",EB_REPORT_SQL = ? where EB_REPORT_ID = " + ds.parsetext(data.EB_REPORT_ID), sqlParam));
                }
                //删除列配置信息
                sqls.Add(new TransParams("delete from EB_REPORT_DYNAMIC_COL where EB_REPORT_ID = " + ds.parsetext(data.EB_REPORT_ID)));

                // Column settings are replaced wholesale: after the delete above, one row per
                // ColumnsData is inserted holding its ObjectToJsonString JSON. Desc must be
                // non-null, since Enumerable.Where throws ArgumentNullException on a null source.
                // These checks run while the list is built, before TransRunQuery.
                data.ColData_li.ForEach(o =>
                {
                    //列名特殊字符过滤
                    List<char> desc = o.Desc.Where(r => FilterChar.Contains(r.ToString())).ToList();
                    Validation.Validation.CheckExp(desc.Count > 0, o.Field + " 列标题包含非法字符");

                    // Both values go through ? placeholders, bound in the order the dsParams are
                    // listed.
                    List<dsParams> colParam = new List<dsParams>() { new dsParams("EB_REPORT_ID", data.EB_REPORT_ID), new dsParams("EB_REPORT_COLOBJ", o.ObjectToJsonString()) };
                    sqls.Add(new TransParams("insert into EB_REPORT_DYNAMIC_COL(EB_REPORT_ID,EB_REPORT_COLOBJ)values(?,?)", colParam));
                });

                //如果是新增的报表，再添加菜单项
                if (data.EB_ISNEW)
                {
                    // Only a new report gets a menu row; an update leaves the existing menu row as
                    // it is.
                    if (owner == "" || owner == "EB")
                    {
                        //添加菜单项
                        sqls.Add(SaveEBmenu(data, ds));
                    }
                    else if (owner == "61")
                    {
                        //添加菜单项
                        sqls.Add(Save61menu(data, ds));
                    }
                }

                // Everything gathered above (report row, column delete, column inserts, optional
                // menu) is handed over in one TransRunQuery call.
                ds.TransRunQuery(sqls);
            }
        }
        /// <summary>
        /// 增加E8菜单项
        /// </summary>
        /// <param name="data"></param>
        /// <param name="ds"></param>
        /// <returns></returns>
        private static TransParams SaveEBmenu(EB_REPORT_DYNAMIC data, DataAccess ds)
        {
            // The permission code "DYRP_" + id is the same key DeleteReport and DataPermit_EB use,
            // e.g. id "sales" gives "DYRP_sales" with URL report_path + "?reportid=sales".
            string EB_REPORT_ID = "DYRP_" + data.EB_REPORT_ID;
            return new TransParams(
                    "insert into EB_PERMITINFO(STR_PERMIT_CODE,STR_DESC,EB_LASTMODIFYBY,INT_NODELEVEL,STR_PARENTCODE,EB_ISDELETE,EB_URL,EB_ISMOUDLUE,EB_ISDATAPERMIT)values("
                    + ds.parsetext(EB_REPORT_ID) + "," + ds.parsetext(data.EB_REPORT_DESC) + ",'admin',0,'CustomReport',0," + ds.parsetext(report_path + "?reportid=" + data.EB_REPORT_ID) + ",1,1)");
        }
        /// <summary>
        /// 增加61平台菜单项
        /// </summary>
        /// <param name="data"></param>
        /// <param name="ds"></param>
        /// <returns></returns>
        private static TransParams Save61menu(EB_REPORT_DYNAMIC data, DataAccess ds)
        {
            // This "report_" value is written to XF_HANDLECURRENT, while XF_FUNCTIONID receives
            // "fid_" + id, the key DeleteReport later deletes by.
            string XF_FUNCTIONID = ds.parsetext("report_" + data.EB_REPORT_ID);
            string XF_FUNCTIONNAME = ds.parsetext(data.EB_REPORT_DESC);
            // The URL gets " -POP" appended and is then wrapped with "-o NMDE -url " into
            // XF_EXECATTRIB.
            string port_url = report_path + "?reportid=" + data.EB_REPORT_ID + " -POP";

            return new TransParams(@"insert INTO XF_MENUTREERPT ( XF_HANDLEPARENT, XF_HANDLECURRENT, XF_FUNCTIONID, XF_FUNCTIONNAME, XF_FUNCTIONDESCI, XF_ICONPATH, XF_EXECLASSPATH, XF_EXECATTRIB, XF_REMARKS, XF_ENABLE ) VALUES ( 'design_report', " + XF_FUNCTIONID + ", " + ds.parsetext("fid_" + data.EB_REPORT_ID) + ", " + XF_FUNCTIONNAME + "," + XF_FUNCTIONNAME + ", '', 'com.techtrans.vaadin.espos61.mis.common.AppExtReportFunction'," + ds.parsetext("-o NMDE -url " + port_url) + ", '', '1' );");
        }
        /// <summary>
        /// 获取报表列表
        /// </summary>
        /// <returns></returns>
        public static List<EB_REPORT_DYNAMIC> GetReportList(string param)
        {
            using (DataAccess ds = new DataAccess())
            {
                // Only the id and description are selected, so the returned objects carry no SQL
                // or column settings.
                List<EB_REPORT_DYNAMIC> data_li = ds.GetTable("select EB_REPORT_ID,EB_REPORT_DESC from EB_REPORT_DYNAMIC ").ToList<EB_REPORT_DYNAMIC>();
                return data_li;
            }
        }
        /// <summary>
        /// 删除报表
        /// </summary>
        /// <param name="EB_REPORT_ID">报表ID</param>
        public static void DeleteReport(string EB_REPORT_ID)
        {
            using (DataAccess ds = new DataAccess())
            {
                List<TransParams> sqls = new List<TransParams>();
                // Rows are removed from both menu tables whatever owner is set to; a table without
                // a matching row simply loses nothing.
                sqls.Add(new TransParams("delete from EB_REPORT_DYNAMIC where EB_REPORT_ID = " + ds.parsetext(EB_REPORT_ID)));
                sqls.Add(new TransParams("delete from EB_REPORT_DYNAMIC_COL where EB_REPORT_ID = " + ds.parsetext(EB_REPORT_ID)));
                sqls.Add(new TransParams("delete from XF_MENUTREERPT where XF_FUNCTIONID = " + ds.parsetext("fid_" + EB_REPORT_ID)));
                sqls.Add(new TransParams("delete from EB_PERMITINFO where STR_PERMIT_CODE = " + ds.parsetext("DYRP_" + EB_REPORT_ID)));
                ds.TransRunQuery(sqls);
            }
        }

        /// <summary>
        /// 获取报表配置
        /// </summary>
        /// <param name="EB_REPORT_ID">报表ID</param>
        /// <returns></returns>
        public static EB_REPORT_DYNAMIC GetReportConfig(string EB_REPORT_ID)
        {
            using (DataAccess ds = new DataAccess())
            {
                // FirstOrDefault yields null for an unknown id, which leads to the exception
                // below.
                EB_REPORT_DYNAMIC data = ds.GetTable("select * from EB_REPORT_DYNAMIC where EB_REPORT_ID = " + ds.parsetext(EB_REPORT_ID)).ToList<EB_REPORT_DYNAMIC>().FirstOrDefault();

                if (data != null)
                {
                    //获取列信息
                    DataTable dt = ds.GetTable("select * from EB_REPORT_DYNAMIC_COL where EB_REPORT_ID = " + ds.parsetext(EB_REPORT_ID));
                    //生成集合
                    data.ColData_li = new List<ColumnsData>();
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // Each stored JSON row is turned back into a ColumnsData; with no order
                        // by, the column order is whatever order the database returns.
                        data.ColData_li.Add(dt.Rows[i]["EB_REPORT_COLOBJ"].ToString().JsonToObject<ColumnsData>());
                    }
                }
                else
                {
                    throw new Exception("报表编号不存在");
                }

                return data;
            }

        }
        /// <summary>
        /// 获取报表预览信息
        /// </summary>
        /// <param name="EB_REPORT_ID">报表ID</param>
        /// <returns></returns>
        public static EB_REPORT_DYNAMIC GetReportAction(string EB_REPORT_ID)
        {
            using (DataAccess ds = new DataAccess())
            {
                EB_REPORT_DYNAMIC data = ds.GetTable("select * from EB_REPORT_DYNAMIC where EB_REPORT_ID = " + ds.parsetext(EB_REPORT_ID)).ToList<EB_REPORT_DYNAMIC>().FirstOrDefault();

                if (data != null)
                {
                    // The SQL is blanked so the preview object carries no report SQL back to its
                    // caller.
                    data.EB_REPORT_SQL = "";
                    //获取列信息
                    DataTable dt = ds.GetTable("select * from EB_REPORT_DYNAMIC_COL where EB_REPORT_ID = " + ds.parsetext(EB_REPORT_ID));
                    //生成集合
                    data.ColData_li = new List<ColumnsData>();
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        data.ColData_li.Add(dt.Rows[i]["EB_REPORT_COLOBJ"].ToString().JsonToObject<ColumnsData>());
                    }

                    data.ColData_li.ForEach(o =>
                    {
                        if (!string.IsNullOrEmpty(o.DropDownSql))
                        {
                            o.DropDownList = new List<DropDownItem>();
                            // The drop-down SQL runs as stored; column 0 becomes the key and
                            // column 1 the value, so it must return at least two columns.
                            DataTable dropDown = ds.GetTable(o.DropDownSql);
                            for (int i = 0; i < dropDown.Rows.Count; i++)
                            {
                                o.DropDownList.Add(new DropDownItem() { key = dropDown.Rows[i][0].ToString(), value = dropDown.Rows[i][1].ToString() });
                            }
                        }
                        // Cleared for every column, including those without a drop-down, so no
                        // column SQL leaves this method.
                        o.DropDownSql = "";
                    });
                }
                else
                {
                    throw new Exception("报表编号不存在");
                }
                return data;
            }

        }
        /// <summary>
        /// 保存报表参数
        /// </summary>
        /// <param name="Request">报表参数</param>
        public static bool RanderReportParam(ReadDataReq Request)
        {
            // A later call with the same report id overwrites the earlier request;
            // RanderData(string) reads and then removes it.
            HttpContext.Current.Session[Request.EB_REPORT_ID] = Request;
            return true;
        }
        /// <summary>
        /// 获取会话中的报表参数
        /// </summary>
        /// <param name="EB_REPORT_ID">报表ID</param>
        /// <returns></returns>
        public static ReadDataReq GetReportParam(string EB_REPORT_ID)
        {
            // Returns null when nothing is stored under the id or the stored object is not a
            // ReadDataReq.
            return HttpContext.Current.Session[EB_REPORT_ID] as ReadDataReq;
        }
        /// <summary>
        /// 直接渲染报表
        /// </summary>
        /// <param name="EB_REPORT_ID">报表ID</param>
        /// <returns></returns>
        public static DataTable RanderData(string EB_REPORT_ID)
        {
            // The stored request is single-use: it is removed only after rendering succeeds, so if
            // RanderData throws, the entry stays in the session.
            if (HttpContext.Current.Session[EB_REPORT_ID] != null)
            {
                ReadDataReq Request = HttpContext.Current.Session[EB_REPORT_ID] as ReadDataReq;
                DataTable dt = RanderData(Request);

                //渲染完毕，移除会话参数
                HttpContext.Current.Session.Remove(EB_REPORT_ID);

                return dt;
            }
            else
            {
                throw new Exception("没有该报表ID的会话参数");
            }
        }
        /// <summary>
        /// 获取报表数据
        /// </summary>
        /// <param name="Request"></param>
        /// <returns></returns>
        public static DataTable RanderData(ReadDataReq Request)
        {
            // Unpacks the request; the caller's ColData_li and mcli objects are changed by the
            // overload below.
            return RanderData(Request.EB_REPORT_ID, Request.ColData_li, Request.mcli, Request.EB_USERID);
        }
        /// <summary>
        /// 根据表达式获取报表数据
        /// </summary>
        /// <param name="EB_REPORT_ID">报表ID</param>
        /// <param name="li">列属性集合</param>
        /// <param name="mcli">查询条件</param>
        /// <param name="EB_USERID">登录人ID</param>
        /// <returns></returns>
        public static DataTable RanderData(string EB_REPORT_ID, List<ColumnsData> li, List<MemoryCondition> mcli, string EB_USERID)
        {
            using (DataAccess ds = new DataAccess())
            {
                // Main render path: loads the report SQL, validates the requested columns, sorts
                // them into display, aggregate, group-by, sort and cross-tab roles, then builds
                // and runs one SQL statement.
                EB_REPORT_DYNAMIC data = ds.GetTable("select * from EB_REPORT_DYNAMIC where EB_REPORT_ID = " + ds.parsetext(EB_REPORT_ID)).ToList<EB_REPORT_DYNAMIC>().FirstOrDefault();
                Validation.Validation.CheckExp(data == null, "报表编号不存在");
                // Titles must be unique across all requested columns, hidden ones included,
                // because Desc becomes both the SQL alias and the DataTable column name.
                Validation.Validation.CheckExp(li.GroupBy(o => o.Desc).Where(o => o.Count() > 1).ToList().Count > 0, "报表不能有重复标题！");
                Validation.Validation.CheckExp(li.Where(o => o.Visable).ToList().Count() <= 0, "报表至少要显示一列");

                string wheresql = "";

                //转换的列
                List<ColumnsData> ConverCol = li.Where(o => o.Converge != ConvergeOption.none && o.Option != FieldOption.CrossValue).ToList();
                ConverCol.ForEach(o => o.Option = FieldOption.Summary);
                //宽表查询的列
                List<ColumnsData> Show_li = li.Where(o => o.Visable && o.Option != FieldOption.CrossColumn && o.Option != FieldOption.CrossValue && o.Option != FieldOption.Summary).ToList();

                // Both display and aggregate columns must have titles free of FilterChar, and both
                // field and title must match ^\w+$, since they are pasted into the SQL.
                Show_li.Concat(ConverCol).ToList().ForEach(o =>
                {
                    //列名特殊字符过滤
                    List<char> desc = o.Desc.Where(r => FilterChar.Contains(r.ToString())).ToList();
                    Validation.Validation.CheckExp(desc.Count > 0, o.Field + " 列标题包含非法字符");
                    //字段与标题拼入SQL，只能是名称
                    Validation.Validation.CheckExp(!IsName(o.Field) || !IsName(o.Desc), o.Field + " 列字段或标题包含非法字符");
                });

                //分组的列
                List<ColumnsData> GroupBy_li = Show_li.Where(o => (o.Converge == ConvergeOption.none && ConverCol.Count > 0) || o.Option == FieldOption.GroupBy).ToList();
                GroupBy_li.ForEach(o => o.Option = FieldOption.GroupBy);

                //排序的列
                List<ColumnsData> Sort_li = li.Where(o =>
                    o.Sort != OrderByType.none && (o.Option == FieldOption.GroupBy || o.Option == FieldOption.None || o.Option == FieldOption.Summary) && o.Visable
                    ).ToList();

                //交叉表列
                ColumnsData CrossCol = li.Where(o => o.Option == FieldOption.CrossColumn).FirstOrDefault();

                //交叉表值
                ColumnsData CrossVal = li.Where(o => o.Option == FieldOption.CrossValue).FirstOrDefault();

                // Fires when a column is explicitly GroupBy, there are no aggregates, and other
                // visible columns are still plain None.
                Validation.Validation.CheckExp(GroupBy_li.Count > 0 && li.Where(o => o.Visable && o.Option == FieldOption.None).ToList().Count > 0, "当选择有一列为分组时，其他需要显示的列必须是分组或聚合");

                // Fails when exactly one of the pair is set; neither or both pass.
                Validation.Validation.CheckExp((CrossCol != null && CrossVal == null) ||
                    (CrossCol == null && CrossVal != null), "交叉表列与交叉表值必须配对使用，不能只有交叉表列，或只有交叉表值");

                List<string> CrossField_li = new List<string>();//交叉表的列字段

                //交叉表格字段查询
                if (CrossCol != null && CrossVal != null)
                {
                    Validation.Validation.CheckExp(!IsName(CrossCol.Field) || !IsName(CrossVal.Field), "交叉表字段包含非法字符");
                    // Fetches the distinct values of the cross column under the caller's
                    // conditions; each value becomes one output column in ShowSql.
                    CrossField_li = CrossField(ds, "select distinct " + CrossCol.Field + "  from (" + data.EB_REPORT_SQL + ") t" + ORMCommon.getwhere(mcli, ref wheresql), CrossCol);
                }

                // Permission conditions are appended to the caller's mcli list, so the where
                // clause below includes them.
                if (owner == "" || owner == "EB")
                {
                    mcli.AddRange(DataPermit_EB(ds, EB_USERID, EB_REPORT_ID));
                }
                else if (owner == "61")
                {
                    mcli.AddRange(DataPermit_61(ds, EB_USERID, EB_REPORT_ID));
                }

                // Resulting shape: select <columns> from (select * from (<report sql>) t <where>)
                // t2 group by ... order by ..., with ordering by the Desc aliases.
                string showsql = @"select " + ShowSql(Show_li, ConverCol, CrossField_li, CrossCol, CrossVal) + @"  from(select * from (" + data.EB_REPORT_SQL + ") t" + ORMCommon.getwhere(mcli, ref wheresql) + ") t2" + GetGroupBySql(GroupBy_li) + SortSql(Sort_li);

                var dt = ds.GetTable(showsql);

                // Adds total columns and the bottom total row to the fetched table in place.
                Total(ref dt, CrossField_li, li);

                return dt;
            }

        }
        /// <summary>
        /// 拼入SQL的字段名与标题只能是名称
        /// </summary>
        private static bool IsName(string text)
        {
            // \w accepts letters (Unicode ones included in .NET), digits and underscore, so "销售额"
            // or "sale_amt" pass while "sale amt" fails; null returns false.
            return text != null && System.Text.RegularExpressions.Regex.IsMatch(text, @"^\w+$");
        }

        /// <summary>
        /// 获取分组SQL
        /// </summary>
        /// <param name="GroupBy_li"></param>
        /// <returns></returns>
        public static string GetGroupBySql(List<ColumnsData> GroupBy_li)
        {
            // Example: Region and Store give "  group by  Region,Store"; an empty list gives "".
            string sql = "";

            for (int i = 0; i < GroupBy_li.Count; i++)
            {
                sql += (i > 0 ? "," : "") + GroupBy_li[i].Field;
            }

            return sql == "" ? "" : "  group by  " + sql;
        }
        /// <summary>
        /// 生成展示SQL
        /// </summary>
        /// <param name="Show_li">当前列信息</param>
        /// <param name="Conver_li">转换列信息</param>
        /// <param name="CrossField">要转换的列</param>
        /// <param name="CrossCol">交叉列</param>
        /// <param name="CrossVal">交叉列值</param>
        /// <returns></returns>
        private static string ShowSql(List<ColumnsData> Show_li, List<ColumnsData> Conver_li, List<string> CrossField, ColumnsData CrossCol, ColumnsData CrossVal)
        {
            StringBuilder sql = new StringBuilder("");

            for (int i = 0; i < Show_li.Count; i++)
            {
                // Date columns are turned into text through SqlParse.DateToChar with the format
                // string "yyyy-mm-dd".
                if (Show_li[i].Type == MType.Date)
                {
                    sql.Append((i > 0 ? "," : "") + " " + SqlParse.SqlParse.DateToChar(Show_li[i].Field, "yyyy-mm-dd") + " as " + Show_li[i].Desc);
                }
                else
                {
                    sql.Append((i > 0 ? "," : "") + Show_li[i].Field + " as " + Show_li[i].Desc);
                }
            }

            // The separator depends on the builder length, not i, so it is right even when Show_li
            // is empty. The aggregate enum member name is written as the SQL function name.
            for (int i = 0; i < Conver_li.Count; i++)
            {
                sql.Append((sql.Length > 0 ? "," : "") + Conver_li[i].Converge + "(" + Conver_li[i].Field + ") as " + Conver_li[i].Desc);
            }

            for (int i = 0; i < CrossField.Count; i++)
            {
                // Each distinct value v becomes <aggregate>(case when CrossCol = 'v' then
                // IsNull(value) else 0 end) as "v", with double quotes stripped from the alias, so
                // the DataTable column is named v and Total can look it up.
                sql.Append((sql.Length > 0 ? "," : "") + CrossVal.Converge + "(case when " + CrossCol.Field + " = " + DBHelper.dataaccess.parsetext(CrossField[i]) + " then " + SqlParse.SqlParse.IsNull(CrossVal.Field) + " else 0 end) as \"" + CrossField[i].Replace("\"", "") + "\"");
            }

            return sql.ToString();
        }
        /// <summary>
        /// 行列统计
        /// </summary>
        /// <param name="dt">当期那数据表</param>
        /// <param name="CrossField">表头字段</param>
        /// <param name="li">列属性集合</param>
        private static void Total(ref DataTable dt, List<string> CrossField, List<ColumnsData> li)
        {
            // Groups numeric columns by a non-empty RightSumGroup and keeps only groups with at
            // least two members; each group adds a string column named by the key, e.g. A=3 and
            // B=4 in group "T" give T=7 on that row. Each member's Desc must be a column of the
            // result table.
            var sumli = li.Where(o => o.RightSumGroup != "" && (o.Type == MType.Int || o.Type == MType.Decimal))
                .GroupBy(o => o.RightSumGroup)
                .Where(r => r.Count() > 1 && !string.IsNullOrEmpty(r.Key)).ToList();
            foreach (var item in sumli)
            {
                dt.Columns.Add(item.Key, Type.GetType("System.String"));
            }
            string crossTotal = "";
            // A cross total appears only with more than one cross value, named like
            // "(North,South)合计" from the values in order.
            if (CrossField.Count > 1)
            {
                foreach (var r in CrossField)
                {
                    crossTotal = crossTotal + r + ",";
                }
                crossTotal = "(" + crossTotal.Substring(0, crossTotal.Length - 1) + ")合计";
                dt.Columns.Add(crossTotal, Type.GetType("System.String"));
            }

            var botli = li.Where(o => o.BottomSum).ToList();

            // The bottom row is built from the start but added only at the end; its cells begin as
            // DBNull and count as 0 on the first addition.
            DataRow botrow = dt.NewRow();

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                foreach (var item in sumli)
                {
                    decimal result = 0;

                    foreach (var r in item)
                    {
                        // Null cells count as 0; other values must convert to decimal.
                        result += dt.Rows[i][r.Desc] == DBNull.Value ? 0 : Convert.ToDecimal(dt.Rows[i][r.Desc]);
                    }
                    dt.Rows[i][item.Key] = result;

                    // Total columns are typed String, so sums are stored as their string form and
                    // parsed back by Convert.ToDecimal on the next addition.
                    botrow[item.Key] = (botrow[item.Key] == DBNull.Value ? 0 : Convert.ToDecimal(botrow[item.Key])) + result;
                }

                //交叉表行合计
                if (CrossField.Count > 1)
                {
                    decimal r = 0;
                    foreach (var item in CrossField)
                    {
                        r += dt.Rows[i][item] == DBNull.Value ? 0 : Convert.ToDecimal(dt.Rows[i][item]);
                    }
                    dt.Rows[i][crossTotal] = r;
                    botrow[crossTotal] = (botrow[crossTotal] == DBNull.Value ? 0 : Convert.ToDecimal(botrow[crossTotal])) + r;
                }
                //列合计
                if (botli.Count > 0)
                {
                    foreach (var item in botli)
                    {
                        // Bottom totals are kept per title for every BottomSum column, so their
                        // values must convert to decimal.
                        botrow[item.Desc] = (botrow[item.Desc] == DBNull.Value ? 0 : Convert.ToDecimal(botrow[item.Desc]))
                            + (dt.Rows[i][item.Desc] == DBNull.Value ? 0 : Convert.ToDecimal(dt.Rows[i][item.Desc]));
                    }
                }
            }

            // An empty result still gets an all-zero or empty bottom row when any total is
            // configured.
            if (botli.Count > 0 || CrossField.Count > 1 || sumli.Count > 0)
            {
                dt.Rows.Add(botrow);
            }
        }
        /// <summary>
        /// 获取排序SQL
        /// </summary>
        /// <param name="Sort_li"></param>
        /// <returns></returns>
        private static string SortSql(List<ColumnsData> Sort_li)
        {
            string sql = "";
            for (int i = 0; i < Sort_li.Count; i++)
            {
                // Both branches emit the same text: the title alias, a space and the sort enum
                // member name written as-is, joined by commas.
                if (Sort_li[i].Option == FieldOption.None || Sort_li[i].Option == FieldOption.GroupBy)
                {
                    sql = sql + (i > 0 ? "," : "") + Sort_li[i].Desc + " " + Sort_li[i].Sort;
                }
                else if (Sort_li[i].Option == FieldOption.Summary)
                {
                    sql = sql + (i > 0 ? "," : "") + Sort_li[i].Desc + " " + Sort_li[i].Sort;
                }
            }
            return sql == "" ? "" : "  order by  " + sql;
        }

        /// <summary>
        /// 行转列
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="sql"></param>
        /// <param name="CrossCol"></param>
        /// <returns></returns>
        private static List<string> CrossField(DataAccess ds, string sql, ColumnsData CrossCol)
        {
            // Returns one string per row of the distinct query, read from the cross column.
            List<string> list = ds.GetTable(sql).ToList<string>(CrossCol.Field);

            return list;
        }

        /// <summary>
        /// 根据列类型获取类型枚举
        /// </summary>
        /// <param name="type">类型</param>
        /// <returns></returns>
        public static MType GetTypeString(string type)
        {
            // Only these CLR names are recognized; for example System.Int16 or System.Single fall
            // through to Text.
            if (type == "System.Int32" || type == "System.Int64")
            {
                return MType.Int;
            }
            else if (type == "System.Double" || type == "System.Decimal")
            {
                return MType.Decimal;
            }
            else if (type == "System.DateTime")
            {
                return MType.Date;
            }
            else
            {
                return MType.Text;
            }
        }

        /// <summary>
        /// E8权限控制
        /// </summary>
        /// <param name="ds">数据源</param>
        /// <param name="staffcode">操作员代码</param>
        /// <param name="EB_REPORT_ID">自定义报表ID</param>
        /// <returns>当前操作员权限内容</returns>
        private static List<MemoryCondition> DataPermit_EB(DataAccess ds, string staffcode, string EB_REPORT_ID)
        {
            // Follows user → role → data-permission rule → condition for permit code "DYRP_" +
            // report id and reads one stored JSON condition list.
            string eb_json = ds.GetStringValue("select c.eb_json from eb_userinfo u inner join eb_userrole r on u.str_user_code = r.str_user_code " +
                        "inner join eb_datapermit_rule d on r.str_role_code = d.eb_rule_code inner join eb_condition c on c.eb_id = d.EB_CONTRALID " +
                        "where u.str_user_code = " + ds.parsetext(staffcode) + " and d.eb_permit_code = " + ds.parsetext("DYRP_" + EB_REPORT_ID));
            // No stored condition means an empty list, leaving the query unfiltered by
            // permissions.
            if (eb_json != "")
            {
                return eb_json.JsonToObject<List<MemoryCondition>>();
            }
            else
            {
                return new List<MemoryCondition>();
            }
        }
        /// <summary>
        /// 61平台数据权限控制
        /// </summary>
        /// <param name="ds">数据源</param>
        /// <param name="staffcode">操作员代码</param>
        /// <param name="EB_REPORT_ID">自定义报表ID</param>
        /// <returns>当前操作员权限内容</returns>
        private static List<MemoryCondition> DataPermit_61(DataAccess ds, string staffcode, string EB_REPORT_ID)
        {
            // Each access row of the staff member becomes one sub-condition that ANDs Include
            // conditions on every access column whose name matches a report field and whose value
            // is non-empty; rows yielding no condition are skipped.
            List<MemoryCondition> mcli_tmp = new List<MemoryCondition>();

            DataTable dt = ds.GetTable(@"select XF_MDDATAACCESS.* from xf_staff, XF_MDDATAACCESS where xf_staff.xf_dataaccessid = XF_MDDATAACCESS.XF_DATAACCESSID " +
                    " and xf_staff.xf_staffcode = " + ds.parsetext(staffcode));

            // The report's column settings are reloaded here only to know which access columns
            // correspond to report fields.
            DataTable colTable = ds.GetTable("select * from EB_REPORT_DYNAMIC_COL where EB_REPORT_ID = " + ds.parsetext(EB_REPORT_ID));
            //生成集合
            List<ColumnsData> ColData_li = new List<ColumnsData>();
            for (int i = 0; i < colTable.Rows.Count; i++)
            {
                ColData_li.Add(colTable.Rows[i]["EB_REPORT_COLOBJ"].ToString().JsonToObject<ColumnsData>());
            }

            for (int j = 0; j < dt.Rows.Count; j++)
            {
                List<MemoryCondition> li = new List<MemoryCondition>();

                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    // Matching is exact and case-sensitive between the DataTable column name and
                    // ColumnsData.Field.
                    if (ColData_li.Exists(o => o.Field == dt.Columns[i].ColumnName))
                    {
                        var colvalue = dt.Rows[j][i].ToString();
                        if (!string.IsNullOrEmpty(colvalue))
                        {
                            li.Add(ColPermit_61(dt.Columns[i].ColumnName, dt.Rows[j][i].ToString()));
                        }
                    }
                }

                SubCondition subCon = new SubCondition() { toParentLogic = MLogic.And, l_Condition = li };
                //只有添加实际查询条件时才添加实际
                if (subCon.l_Condition.Count > 0)
                {
                    mcli_tmp.Add(new MemoryCondition() { Type = MType.SubCon, subCondition = subCon });
                }
            }
            return mcli_tmp;
        }
        /// <summary>
        /// 获取61后台管理系统地址
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public static string get61domain(string param)
        {
            using (DataAccess ds = new DataAccess())
            {
                // The lookup runs through common.GetCache under key "domain61" with the argument
                // 60, so repeated calls may be answered without querying xf_sysconfigdef.
                return common.GetCache(() =>
                {
                    return ds.GetStringValue("select xf_configvalue from xf_sysconfigdef where xf_configname ='_6xmispath'");
                }, "domain61", 60);
            }
        }

        private static MemoryCondition ColPermit_61(string colname, string value)
        {
            // Every access value becomes a text Include condition joined with And, e.g. column
            // STORE with value S1 gives STORE Include S1.
            return new MemoryCondition() { Field = colname, Logic = MLogic.And, Operator = MOperator.Include, Type = MType.Text, value = value };
        }
        #endregion


    }
}
