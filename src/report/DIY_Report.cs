/*
 * Manages user-defined reports. It builds a report's parameter list from a custom method, loads a
 * stored report and fills dropdown options for its parameters, and renames the columns of a result
 * table using a per-report column map. It also moves report definitions between databases:
 * ReportExport collects report rows, parameter rows, the permit rows for the report methods and
 * their parents, and the method models from DynamicMethod.Exp_Method into one report_imp_obj.
 * ReportImport takes that same object and rebuilds all of those rows in a single transaction.
 */
using EB_CORE;
using EB_CORE.Transform;
using MibeLix;
using MibeLix.DynamicContent;
using MibeLix.SqlParse;
using MibeLix.Validation;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;

namespace MibeLix.DIYReport
{
    /// <summary>
    /// The class keeps no fields; the only state it shares is the value common.GetCache returns
    /// under the key "DIYREPORT", which ReportProcess reads.
    /// </summary>
    public static class DIY_Report
    {
        /// <summary>
        /// Returns one EB_REPORT_DIY_PARAM_EXT per input parameter of the custom method, in
        /// InParam_li order. Key and required flag come from the method, and data type and
        /// description come from the column metadata rows.
        /// </summary>
        public static List<EB_REPORT_DIY_PARAM_EXT> GetReportParamConfig(string method_id)
        {
            using (DataAccess ds = new DataAccess())
            {
                // The predicate matches a null lookup result and is paired with the error message
                // for a missing custom method.
                JObject cust_method = Validation.Validation.CheckProxy<JObject>(DynamicMethod.GetCustMethod(method_id, ds), p => p == null, "该自定义方法不存在");

                DynamicContent.DynamicContent dynamic = new DynamicContent.DynamicContent(cust_method, ds);
                // Strips "@" so a key like "@START_DATE" becomes "START_DATE", the bare field name
                // used in the metadata query; Replace removes every "@", not only a leading one.
                List<string> EB_FIELD_LI = dynamic.InParam_li.Select(o => o.key.Replace("@", "")).ToList();

                // Loads metadata rows (field, type, description) for those field names through the
                // SQL that GetColumnByList builds.
                List<DynamicContent.SUB_DOC> parli = Transform.ToList<DynamicContent.SUB_DOC>(ds.GetTable(SqlParse.SqlParse.GetColumnByList(ds, EB_FIELD_LI), null, null, CommandType.Text), null);

                // The same field can appear in several metadata rows; grouping by EB_FIELD keeps
                // only the first, so two rows for START_DATE from different tables leave one, and
                // the lookup below sees a single match.
                parli = (from o in parli group o by o.EB_FIELD into fieldGroup select fieldGroup.FirstOrDefault()).ToList();


                //将查询出的参数跟系统的进行比较，确定其描述及类型
                List<EB_REPORT_DIY_PARAM_EXT> param_li = new List<EB_REPORT_DIY_PARAM_EXT>();
                dynamic.InParam_li.ForEach(o =>
                {
                    // EB_NECESSARY is stored as the string "1" or "0", not as a bool.
                    EB_REPORT_DIY_PARAM_EXT param = new EB_REPORT_DIY_PARAM_EXT()
                    {
                        EB_KEY = o.key,
                        EB_NECESSARY = o.necessary ? "1" : "0"
                    };

                    // The lookup adds the "@" back to the field name to compare it with the key. A
                    // key with no metadata row is still added, with EB_DATATYPE and EB_DESC left
                    // unset.
                    var doc = parli.Where(r => "@" + r.EB_FIELD == o.key).FirstOrDefault();
                    if (doc != null)
                    {
                        param.EB_DATATYPE = common.typestring(doc.EB_TYPE);
                        param.EB_DESC = doc.EB_DESC;
                    }

                    param_li.Add(param);
                });

                return param_li;
            }
        }

        /// <summary>
        /// Loads one report by id together with its parameter rows, and fills DROPDOWN_DATA for
        /// each parameter that has EB_SQL by running that SQL; returns null when no report row
        /// matches.
        /// </summary>
        public static EB_REPORT_DIY_EXT ReportRander(string report_id)
        {
            DataAccess ds = new DataAccess();
            try
            {
                // report_id goes through SqlParse.ToText before it is joined into the SQL text; if
                // several rows match, only the first is used.
                EB_REPORT_DIY_EXT report = Transform.ToList<EB_REPORT_DIY_EXT>(ds.GetTable("select * from EB_REPORT_DIY where EB_REPORT_ID = " + SqlParse.SqlParse.ToText(report_id), null, null, CommandType.Text), null).FirstOrDefault();
                if (report != null)
                {
                    report.PARAM_LI = Transform.ToList<EB_REPORT_DIY_PARAM_EXT>(ds.GetTable("select * from EB_REPORT_DIY_PARAM where EB_REPORT_ID = " + SqlParse.SqlParse.ToText(report_id), null, null, CommandType.Text), null);
                    report.PARAM_LI.ForEach(o => {
                        // Parameters with an empty EB_SQL are skipped, so their DROPDOWN_DATA
                        // stays unset rather than becoming an empty list.
                        if (!string.IsNullOrEmpty(o.EB_SQL))
                        {
                            //注入当前用户商城和员工
                            if (NH.IsWeb && HttpContext.Current != null)
                            {
                                // Placeholders are replaced only in a web request with a live
                                // HttpContext; outside it, @MALLID and @STAFFCODE stay in the SQL
                                // as literal text. A session value that is not a string turns into
                                // null through "as string" and is skipped.
                                string MallId = HttpContext.Current.Session["CurrentMall"] as string;
                                if (!string.IsNullOrEmpty(MallId))
                                {
                                    // Plain text substitution, so with CurrentMall "M01" the text
                                    // "MALL = '@MALLID'" becomes "MALL = 'M01'"; any quoting has
                                    // to be written in EB_SQL itself.
                                    o.EB_SQL = o.EB_SQL.Replace("@MALLID", MallId);
                                }

                                object usercode = HttpContext.Current.Session["usercode"];
                                if (usercode != null && !string.IsNullOrEmpty(usercode.ToString()))
                                {
                                    o.EB_SQL = o.EB_SQL.Replace("@STAFFCODE", usercode.ToString());
                                }
                            }

                            // The dropdown SQL must return at least two columns: column 0 becomes
                            // "key" and column 1 becomes "value". A result with one column fails
                            // on the index, and a DBNull cell becomes an empty string through
                            // ToString.
                            DataTable dt = ds.GetTable(o.EB_SQL, null, null, CommandType.Text);
                            List<Dictionary<string, string>> dic = new List<Dictionary<string, string>>();
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                Dictionary<string, string> kv = new Dictionary<string, string>();
                                kv.Add("key", dt.Rows[i][0].ToString());
                                kv.Add("value", dt.Rows[i][1].ToString());
                                dic.Add(kv);
                            }

                            // A query that returns no rows leaves an empty list, not null.
                            o.DROPDOWN_DATA = dic;
                        }
                    });
                }
                return report;
            }
            finally
            {
                // try/finally takes the place of a using block, so the connection is released even
                // when a dropdown query throws.
                if (ds != null)
                    ds.Dispose();
            }
        }

        /// <summary>
        /// Extension method that renames the columns of dt in place from the report's stored
        /// EB_COLUMN JSON and returns the same table. An unknown report id leaves dt unchanged.
        /// </summary>
        public static DataTable ReportProcess(this DataTable dt,string EB_REPORT_ID)
        {
            // The id and column JSON of every report are requested through GetCache under the key
            // "DIYREPORT" with the argument 1000. The query in the factory runs only when GetCache
            // invokes it.
            var EB_REPORT_LI = common.GetCache<List<Dictionary<string, object>>>(() =>
            {
                using (DataAccess ds = new DataAccess())
                {
                    return ds.GetDynamicList("select EB_REPORT_ID,EB_COLUMN from EB_REPORT_DIY", null);
                }
            }, "DIYREPORT", 1000);

            // Ids are compared with string ==, so the match is ordinal and case-sensitive.
            var r = EB_REPORT_LI.Where(o => ((string)o["EB_REPORT_ID"]) == EB_REPORT_ID).FirstOrDefault();
            if (r != null)
            {
                // Each entry maps EB_FIELD to the display name EB_DESCI. For example,
                // {EB_FIELD:"QTY", EB_DESCI:"Quantity"} renames column QTY to Quantity, and
                // columns with no entry keep their names.
                List<EB_REPORT_DIY_COLUMN> EB_REPORT_DIY_COLUMN_LI = Transform.JsonToList<EB_REPORT_DIY_COLUMN>((string)r["EB_COLUMN"]);

                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    var col = EB_REPORT_DIY_COLUMN_LI.Where(c => c.EB_FIELD == dt.Columns[i].ColumnName).FirstOrDefault();
                    if (col != null)
                    {
                        // DataTable throws DuplicateNameException if the new name is already used
                        // by another column of the table.
                        dt.Columns[i].ColumnName = col.EB_DESCI;
                    }
                }
            }

            return dt;
        }

        /// <summary>
        /// The ids in EB_CHART_ID are matched against EB_REPORT_ID in both the report and the
        /// parameter tables.
        /// </summary>
        public static report_imp_obj ReportExport(List<string> EB_CHART_ID)
        {
            using (DataAccess ds = new DataAccess())
            {
                List<EB_REPORT_DIY_BASE> report = Transform.ToList<EB_REPORT_DIY_BASE>(ds.GetTable("select * from EB_REPORT_DIY where EB_REPORT_ID in " + SqlParse.SqlParse.ToInSql(EB_CHART_ID), null, null, CommandType.Text), null);

                List<EB_REPORT_DIY_PARAM_BASE> report_param = Transform.ToList<EB_REPORT_DIY_PARAM_BASE>(ds.GetTable("select * from EB_REPORT_DIY_PARAM where EB_REPORT_ID in " + SqlParse.SqlParse.ToInSql(EB_CHART_ID), null, null, CommandType.Text), null);

                //导出报表使用的所有的方法的菜单
                List<string> EB_MENU_CODE_LI = report.Select(o => o.EB_METHOD_ID).ToList();
                // Each report's EB_METHOD_ID is used as a menu permit code, so permit rows are
                // fetched for the report methods.
                List<EB_PERMITINFO_DY> EB_PERMITINFO_DY_LI = Transform.ToList<EB_PERMITINFO_DY>(ds.GetTable("select * from EB_PERMITINFO where STR_PERMIT_CODE in " + SqlParse.SqlParse.ToInSql(EB_MENU_CODE_LI), null, null, CommandType.Text), null);
                //查询父菜单
                List<string> PARENT_MENU_LI = EB_PERMITINFO_DY_LI.GroupBy(o => o.STR_PARENTCODE).Select(r => r.Key).Where(n=>!string.IsNullOrEmpty(n)).ToList();
                // Parents are gathered one level up only, with empty codes dropped; when none
                // remain, the second query is skipped.
                if (PARENT_MENU_LI.Count > 0)
                {
                    EB_PERMITINFO_DY_LI.AddRange(
                        Transform.ToList<EB_PERMITINFO_DY>(ds.GetTable("select * from EB_PERMITINFO where STR_PERMIT_CODE in " + SqlParse.SqlParse.ToInSql(PARENT_MENU_LI), null, null, CommandType.Text), null
                        )
                    );
                }

                // The true argument is passed through to Exp_Method unchanged; its model lists are
                // copied one by one into the result below.
                MibeLix.DynamicContent.import_object impobj = MibeLix.DynamicContent.DynamicMethod.Exp_Method(EB_MENU_CODE_LI, true);

                return new report_imp_obj()
                {
                    report = report,
                    report_param = report_param,
                    EB_JSONMODEL_H_LI = impobj.EB_JSONMODEL_H_LI,
                    EB_JSONMODEL_D_LI = impobj.EB_JSONMODEL_D_LI,
                    EB_JSONMODEL_EXP_LI = impobj.EB_JSONMODEL_EXP_LI,
                    EB_JSONMODEL_PARAM_LI = impobj.EB_JSONMODEL_PARAM_LI,
                    EB_JSONMODEL_TABLE_LI = impobj.EB_JSONMODEL_TABLE_LI,
                    EB_PERMITINFO_DY_LI = EB_PERMITINFO_DY_LI
                };
            }
        }

        /// <summary>
        /// Builds every delete and insert as TransParams in one list and runs them together through
        /// TransRunQuery. Per-report deletes come first, then parameter inserts, then statements
        /// that remove and re-add the custom methods and menus.
        /// </summary>
        public static void ReportImport(report_imp_obj ReportData)
        {
            using (DataAccess ds = new DataAccess())
            {
                List<TransParams> trs_li = new List<TransParams>();
                //先删除
                ReportData.report.ForEach(o => {
                    // Deleting both the header and its parameters before inserting means a
                    // re-import replaces a report instead of adding duplicate rows.
                    trs_li.Add(new TransParams("delete from EB_REPORT_DIY where EB_REPORT_ID = " + SqlParse.SqlParse.ToText(o.EB_REPORT_ID), null, false, "", CommandType.Text));
                    trs_li.Add(new TransParams("delete from EB_REPORT_DIY_PARAM where EB_REPORT_ID = " + SqlParse.SqlParse.ToText(o.EB_REPORT_ID), null, false, "", CommandType.Text));

                    List<dsParams> report_params = new List<dsParams>();
                    report_params.Add(new dsParams("EB_REPORT_ID", o.EB_REPORT_ID));
                    report_params.Add(new dsParams("EB_REPORT_DESC", o.EB_REPORT_DESC));
                    report_params.Add(new dsParams("EB_METHOD_ID", o.EB_METHOD_ID));
                    report_params.Add(new dsParams("EB_CREATEBY", o.EB_CREATEBY));
                    report_params.Add(new dsParams("EB_LASTMODIFYBY", o.EB_LASTMODIFYBY));
                    report_params.Add(new dsParams("EB_COLUMN", o.EB_COLUMN));

                    // The "?" placeholders are positional, so the order of report_params must
                    // match the column list exactly.
                    trs_li.Add(new TransParams("insert into EB_REPORT_DIY(EB_REPORT_ID,EB_REPORT_DESC,EB_METHOD_ID,EB_CREATEBY,EB_LASTMODIFYBY,EB_COLUMN)" +
                        "values(?,?,?,?,?,?)", report_params, false, "", CommandType.Text));

                });

                // Parameter inserts follow all of the report deletes, so no inserted parameter is
                // removed by a later delete. Every row in report_param is inserted, whether or not
                // its report is in ReportData.report.
                ReportData.report_param.ForEach(o => {
                    List<dsParams> insert_params = new List<dsParams>();

                    insert_params.Add(new dsParams("EB_REPORT_ID", o.EB_REPORT_ID));
                    insert_params.Add(new dsParams("EB_KEY", o.EB_KEY));
                    insert_params.Add(new dsParams("EB_DESC", o.EB_DESC));
                    insert_params.Add(new dsParams("EB_DATATYPE", o.EB_DATATYPE));
                    insert_params.Add(new dsParams("EB_CONTRALTYPE", o.EB_CONTRALTYPE));
                    insert_params.Add(new dsParams("EB_NECESSARY", o.EB_NECESSARY));
                    insert_params.Add(new dsParams("EB_SQL", o.EB_SQL));

                    trs_li.Add(new TransParams("insert into EB_REPORT_DIY_PARAM(EB_REPORT_ID,EB_KEY,EB_DESC,EB_DATATYPE,EB_CONTRALTYPE,EB_NECESSARY,EB_SQL)" +
                        "values(?,?,?,?,?,?,?)", insert_params, false, "", CommandType.Text));
                });


                // Called before the transaction runs; at this point the statements have only been
                // built and none has been executed.
                DynamicMethod.CheckImportData(ReportData.EB_JSONMODEL_H_LI, ReportData.EB_JSONMODEL_D_LI, ReportData.EB_JSONMODEL_TABLE_LI, ReportData.EB_JSONMODEL_EXP_LI, ReportData.EB_JSONMODEL_PARAM_LI);

                // Removal statements for the incoming custom methods precede the menu, model,
                // table, expression and parameter statements in the list, so they run first inside
                // the same transaction.
                trs_li.AddRange(DynamicMethod.RemoveCustMethodTrans(ReportData.EB_JSONMODEL_H_LI));
                trs_li.AddRange(DynamicMethod.menu_trans(ds, ReportData.EB_PERMITINFO_DY_LI));
                trs_li.AddRange(DynamicMethod.jmodelh_trans(ds, ReportData.EB_JSONMODEL_H_LI));
                trs_li.AddRange(DynamicMethod.jmodeld_trans(ds, ReportData.EB_JSONMODEL_D_LI));
                trs_li.AddRange(DynamicMethod.table_trans(ds, ReportData.EB_JSONMODEL_TABLE_LI));
                trs_li.AddRange(DynamicMethod.exp_trans(ds, ReportData.EB_JSONMODEL_EXP_LI));
                trs_li.AddRange(DynamicMethod.param_trans(ds, ReportData.EB_JSONMODEL_PARAM_LI));

                //执行事务
                ds.TransRunQuery(trs_li, CommandType.Text);
            }
        }
    }

    /// <summary>
    /// Carrier object for export and import. ReportExport fills all eight lists; ReportImport calls
    /// ForEach on report and report_param, so those two must not be null.
    /// </summary>
    public class report_imp_obj
    {
        private List<EB_REPORT_DIY_BASE> report_field;
        private List<EB_REPORT_DIY_PARAM_BASE> report_param_field;
        private List<MibeLix.DynamicContent.EB_PERMITINFO_DY> EB_PERMITINFO_DY_field;
        private List<MibeLix.DynamicContent.EB_JSONMODEL_H> EB_JSONMODEL_H_field;
        private List<MibeLix.DynamicContent.EB_JSONMODEL_D> EB_JSONMODEL_D_field;
        private List<MibeLix.DynamicContent.EB_JSONMODEL_TABLE> EB_JSONMODEL_TABLE_field;
        private List<MibeLix.DynamicContent.EB_JSONMODEL_EXP> EB_JSONMODEL_EXP_field;
        private List<MibeLix.DynamicContent.EB_JSONMODEL_PARAM> EB_JSONMODEL_PARAM_field;

        public List<EB_REPORT_DIY_BASE> report
        {
            get { return report_field; }
            set { report_field = value; }
        }

        public List<EB_REPORT_DIY_PARAM_BASE> report_param
        {
            get { return report_param_field; }
            set { report_param_field = value; }
        }

        public List<MibeLix.DynamicContent.EB_PERMITINFO_DY> EB_PERMITINFO_DY_LI
        {
            get { return EB_PERMITINFO_DY_field; }
            set { EB_PERMITINFO_DY_field = value; }
        }

        public List<MibeLix.DynamicContent.EB_JSONMODEL_H> EB_JSONMODEL_H_LI
        {
            get { return EB_JSONMODEL_H_field; }
            set { EB_JSONMODEL_H_field = value; }
        }

        public List<MibeLix.DynamicContent.EB_JSONMODEL_D> EB_JSONMODEL_D_LI
        {
            get { return EB_JSONMODEL_D_field; }
            set { EB_JSONMODEL_D_field = value; }
        }

        public List<MibeLix.DynamicContent.EB_JSONMODEL_TABLE> EB_JSONMODEL_TABLE_LI
        {
            get { return EB_JSONMODEL_TABLE_field; }
            set { EB_JSONMODEL_TABLE_field = value; }
        }

        public List<MibeLix.DynamicContent.EB_JSONMODEL_EXP> EB_JSONMODEL_EXP_LI
        {
            get { return EB_JSONMODEL_EXP_field; }
            set { EB_JSONMODEL_EXP_field = value; }
        }

        public List<MibeLix.DynamicContent.EB_JSONMODEL_PARAM> EB_JSONMODEL_PARAM_LI
        {
            get { return EB_JSONMODEL_PARAM_field; }
            set { EB_JSONMODEL_PARAM_field = value; }
        }
    }

    /// <summary>
    /// One row of EB_REPORT_DIY; ReportImport writes its six properties to the columns of the same
    /// names.
    /// </summary>
    public class EB_REPORT_DIY_BASE
    {
        private string EB_REPORT_ID_field;
        private string EB_REPORT_DESC_field;
        private string EB_METHOD_ID_field;
        private string EB_CREATEBY_field;
        private string EB_LASTMODIFYBY_field;
        /// <summary>
        /// Holds the JSON column map that ReportProcess parses into EB_REPORT_DIY_COLUMN entries.
        /// </summary>
        private string EB_COLUMN_field;

        public string EB_REPORT_ID
        {
            get { return EB_REPORT_ID_field; }
            set { EB_REPORT_ID_field = value; }
        }

        public string EB_REPORT_DESC
        {
            get { return EB_REPORT_DESC_field; }
            set { EB_REPORT_DESC_field = value; }
        }

        public string EB_METHOD_ID
        {
            get { return EB_METHOD_ID_field; }
            set { EB_METHOD_ID_field = value; }
        }

        public string EB_CREATEBY
        {
            get { return EB_CREATEBY_field; }
            set { EB_CREATEBY_field = value; }
        }

        public string EB_LASTMODIFYBY
        {
            get { return EB_LASTMODIFYBY_field; }
            set { EB_LASTMODIFYBY_field = value; }
        }

        public string EB_COLUMN
        {
            get { return EB_COLUMN_field; }
            set { EB_COLUMN_field = value; }
        }
    }
}
