/*
 * Computes member tags, stores them, and runs scheduled marketing actions against the tag results.
 * RunTag reads the tag definitions from EB_TAG_DIMENSION and EB_TAG_DIMENSION_VALUE and keeps the
 * ones that are due. It can let a caller function supply pre-grouped rows, then hands each
 * definition to InsertTagValue, which queues delete, insert and update statements and runs them in
 * one TransRunQuery call. The Get*Sql helpers turn a value key back into a query, or into a
 * parenthesized subquery of matching keys, which the action scheduler appends to a base query to
 * pick the members to act on. Each executed action is written to EB_BI_ACTION_LEDGER, and that
 * ledger is checked first so recent successes are not repeated. Export and import copy tag
 * definitions by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EB_CORE.Transform;
using System.Data;
using MibeLix.WechatServices;
using MibeLix.SqlParse;

namespace MibeLix
{
    /// <summary>
    /// Most members are static; ProgressEvent and the ActionSchedule methods are instance members,
    /// so a caller that wants progress reports subscribes on an instance and then calls
    /// ActionSchedule or ActionSchedule2 on that same instance.
    /// </summary>
    public class Tagging
    {
        /// <summary>
        /// 标签初始化
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="TD"></param>
        public static void InsertTagValue(DataAccess ds, TagDimension TD)
        {
            // Every statement for this tag is collected here and executed at the end in a single
            // TransRunQuery call, so the clear-out deletes, the per-row writes and the EB_CAL_ONCE
            // update are issued together.
            List<TransParams> transli = new List<TransParams>(); 
            // Types "1" and "4" rebuild their result table: all earlier rows for this tag key are
            // deleted before any insert is queued, so members that no longer match disappear.
            // Types "0" and "3" queue no such delete.
            if (TD.EB_TAGTYPE == "1")
            {
                transli.Add(new TransParams("delete from EB_TAG_SNAPSHOT where EB_TAG_KEY = " + TD.EB_TAGKEY.ToText(), null, false, "", CommandType.Text));
            }
            else if (TD.EB_TAGTYPE == "4")
            {
                transli.Add(new TransParams("delete from EB_TAG_DYNAMIC where EB_TAG_KEY = " + TD.EB_TAGKEY.ToText(), null, false, "", CommandType.Text));
            }
            // There are two row sources. With IG null, each value row's EB_VALUECLAUSE is appended
            // to the tag's EB_TAGVIEW and run. Otherwise the groups held in IG are used and no tag
            // query is run here.
            if (TD.IG == null)
            {
                TD.TDvalues.ForEach(delegate(TagDimensionValue o)
                {
                    // The statement is the view text, a space, then the clause. For example, view
                    // "select xf_vipcode from xf_vip" and clause "where xf_sex = 'M'" give "select
                    // xf_vipcode from xf_vip where xf_sex = 'M'". GetTagSubSql builds the same
                    // text in SQL.
                    using (IDataReader r = ds.FillReader(TD.EB_TAGVIEW + " " + o.EB_VALUECLAUSE))
                    {
                        string weights = "1".ToText();
                        string EB_TAGKEY = TD.EB_TAGKEY.ToText();
                        string EB_VALUEKEY = o.EB_VALUEKEY.ToText();
                        while (r.Read())
                        {
                            string EB_PK = r[0].ToString().ToText();
                            // Column 0 is read as the primary key. The weight is column 1 when the
                            // query returns at least two columns, otherwise the "1" prepared
                            // above.
                            string EB_WEIGHTS = r.FieldCount < 2 ? weights : r[1].ToString().ToText();
                            if (TD.EB_TAGTYPE == "0")  //归并
                            {
                                // Type "0" writes the value key straight into a column of another
                                // table. It does so only when EB_INTOTABLE, EB_INTOFIELD and
                                // EB_INTOKEY are all non-empty; otherwise the row is skipped
                                // without notice.
                                if (!string.IsNullOrEmpty(TD.EB_INTOTABLE) && !string.IsNullOrEmpty(TD.EB_INTOFIELD) && !string.IsNullOrEmpty(TD.EB_INTOKEY))
                                {
 
                                    transli.Add(new TransParams("update " + TD.EB_INTOTABLE + " set " + TD.EB_INTOFIELD + " = " + EB_VALUEKEY + " where " + TD.EB_INTOKEY + " = " + EB_PK, null, false, "", CommandType.Text));
                                }
                            }
                            else if (TD.EB_TAGTYPE == "1") //快照
                            {
                                transli.Add(new TransParams("insert into EB_TAG_SNAPSHOT(EB_PK,EB_WEIGHTS,EB_TAG_KEY,EB_VALUE_KEY,EB_LASTMODIFY_DATETIME)values(" + EB_PK + "," + EB_WEIGHTS + "," + EB_TAGKEY + "," + EB_VALUEKEY + "," + SqlParse.SqlParse.GetToday() + ")", null, false, "", CommandType.Text));
                            }
                            else if (TD.EB_TAGTYPE == "3")  //标签库
                            {
                                // Deleting before inserting keeps one EB_TAG_CUSTOM row per
                                // primary key and value, so running the tag again adds no
                                // duplicates. FreeTag uses the same pair of statements.
                                transli.Add(new TransParams("delete from EB_TAG_CUSTOM where EB_PK = " + EB_PK + " and EB_TAG_DESCI = " + EB_VALUEKEY, null, false, "", CommandType.Text));
                                transli.Add(new TransParams("insert into EB_TAG_CUSTOM(EB_PK,EB_TAG_DESCI)values(" + EB_PK + "," + EB_VALUEKEY + ")", null, false, "", CommandType.Text));
                            }
                            else if (TD.EB_TAGTYPE == "4") //动态标签
                            {
                                transli.Add(new TransParams("insert into EB_TAG_DYNAMIC(EB_PK,EB_WEIGHTS,EB_TAG_KEY,EB_VALUE_KEY,EB_LASTMODIFY_DATETIME)values(" + EB_PK + "," + EB_WEIGHTS + "," + EB_TAGKEY + "," + EB_VALUEKEY + "," + SqlParse.SqlParse.GetToday() + ")", null, false, "", CommandType.Text));
                            }
                        }
                    }
                });
            }
            else
            {
                // Each group's key is used as the value key, and the group's members are the rows
                // carrying that value.
                TD.IG.ForEach(delegate(IGrouping<string,Dictionary<string,object>> o){
                    var obj = o.FirstOrDefault();
                    if (obj != null)
                    {
                        // Column names come from the group's first row only: its first key as the
                        // dictionary enumerates it is read as the primary key, its second as the
                        // weight, and every row is indexed by those names. A row with fewer than
                        // two entries gives a null secondKey, and the whole group is skipped.
                        var firstKey = obj.FirstOrDefault().Key;
                        var secondKey = obj.Skip(1).FirstOrDefault().Key;
                        string EB_TAGKEY = TD.EB_TAGKEY.ToText();
                        string EB_VALUEKEY = o.Key.ToText();
                        if (firstKey != null && secondKey != null)
                        {
                            // The type branches below match the ones in the reader loop above;
                            // only the source of the primary key and weight differs.
                            foreach (var data in o)
                            {
                                string EB_PK = data[firstKey].ToString().ToText();
                                string EB_WEIGHTS = data[secondKey].ToString().ToText();
                                if (TD.EB_TAGTYPE == "0")  //归并
                                {
                                    if (!string.IsNullOrEmpty(TD.EB_INTOTABLE) && !string.IsNullOrEmpty(TD.EB_INTOFIELD) && !string.IsNullOrEmpty(TD.EB_INTOKEY))
                                    {

                                        transli.Add(new TransParams("update " + TD.EB_INTOTABLE + " set " + TD.EB_INTOFIELD + " = " + EB_VALUEKEY + " where " + TD.EB_INTOKEY + " = " + EB_PK, null, false, "", CommandType.Text));
                                    }
                                }
                                else if (TD.EB_TAGTYPE == "1") //快照
                                {
                                    transli.Add(new TransParams("insert into EB_TAG_SNAPSHOT(EB_PK,EB_WEIGHTS,EB_TAG_KEY,EB_VALUE_KEY,EB_LASTMODIFY_DATETIME)values(" + EB_PK + "," + EB_WEIGHTS + "," + EB_TAGKEY + "," + EB_VALUEKEY + "," + SqlParse.SqlParse.GetToday() + ")", null, false, "", CommandType.Text));
                                }
                                else if (TD.EB_TAGTYPE == "3")  //标签库
                                {
                                    transli.Add(new TransParams("delete from EB_TAG_CUSTOM where EB_PK = " + EB_PK + " and EB_TAG_DESCI = " + EB_VALUEKEY, null, false, "", CommandType.Text));
                                    transli.Add(new TransParams("insert into EB_TAG_CUSTOM(EB_PK,EB_TAG_DESCI)values(" + EB_PK + "," + EB_VALUEKEY + ")", null, false, "", CommandType.Text));
                                }
                                else if (TD.EB_TAGTYPE == "4") //动态标签
                                {
                                    transli.Add(new TransParams("insert into EB_TAG_DYNAMIC(EB_PK,EB_WEIGHTS,EB_TAG_KEY,EB_VALUE_KEY,EB_LASTMODIFY_DATETIME)values(" + EB_PK + "," + EB_WEIGHTS + "," + EB_TAGKEY + "," + EB_VALUEKEY + "," + SqlParse.SqlParse.GetToday() + ")", null, false, "", CommandType.Text));
                                }
                            }
                        }
                    }
                
                });
            }
            // Queued last, so it runs after all result writes. RunTag passes EB_CAL_ONCE to
            // common.NightJobCycle when choosing due tags. Every type reaches this update,
            // including a type with no branch above.
            transli.Add(new TransParams("update EB_TAG_DIMENSION set EB_CAL_ONCE = 1 where EB_TAGKEY = " + TD.EB_TAGKEY.ToText(), null, false, "", CommandType.Text));
            ds.TransRunQuery(transli, CommandType.Text);
        }

        /// <summary>
        /// 添加自定义标签数据
        /// </summary>
        /// <param name="vipcode"></param>
        /// <param name="TagValue"></param>
        public static void FreeTag(string vipcode, string TagValue)
        {
            // The member code and the trimmed tag text go through ToText before being concatenated
            // into the statements below.
            string text = vipcode.ToText();
            string EB_TAG_DESCI = TagValue.Trim().ToText();
            DataAccess ds = DBHelper.dataaccess;
            List<TransParams> transli = new List<TransParams>();

            // The locker is keyed on the tag text, so two concurrent calls for the same tag cannot
            // both find it missing from EB_TAG_CUSTOM_DIC and both insert it. Calls for different
            // tags do not wait for each other.
            lock (common.GetLocker("EB_TAG_CUSTOM_" + EB_TAG_DESCI))
            {
                string exist_obj = ds.GetStringValue("select 1 from EB_TAG_CUSTOM_DIC where EB_TAG_CUSTOM_DESCI = " + EB_TAG_DESCI, null, CommandType.Text);
                // An empty string from GetStringValue is read as no row. In that case the tag text
                // is added to the dictionary table in the same transaction as the member's row.
                if (exist_obj == "")
                {
                    transli.Add(new TransParams("insert into EB_TAG_CUSTOM_DIC(EB_TAG_CUSTOM_DESCI)values(" + EB_TAG_DESCI + ")", null, false, "", CommandType.Text));
                }
                // Deleting the member and tag pair first means repeated calls with the same
                // arguments leave a single row.
                transli.Add(new TransParams("delete from EB_TAG_CUSTOM where EB_PK = " + text + " and EB_TAG_DESCI = " + EB_TAG_DESCI, null, false, "", CommandType.Text));
                transli.Add(new TransParams("insert into EB_TAG_CUSTOM(EB_PK,EB_TAG_DESCI)values(" + text + "," + EB_TAG_DESCI + ")", null, false, "", CommandType.Text));
                ds.TransRunQuery(transli, CommandType.Text);
            }
        }

        /// <summary>
        /// 测试打标签
        /// </summary>
        private static void demo()
        {
            using (DataAccess ds = new DataAccess(null,null,null,false))
            {
                // Shows the shape RunTag expects back from its function: rows grouped by the value
                // column, with the member code first and a constant 1 second, which InsertTagValue
                // reads as primary key and weight. Returning null for a tag makes RunTag use the
                // tag's own statements.
                RunTag(ds, TAG =>  //ds运行标签语句
                {
                    //如果以下三种标签 定义在XF_VIP表的对应字段中
                    if (TAG.EB_TAGKEY == "1")  //性别标签
                    {
                        List<Dictionary<string, object>> result = ds.GetDynamicList("select xf_vipcode,1,xf_sex from xf_vip");
                        return result.GroupBy(o => o["xf_sex"].ToString()).ToList();
                    }
                    else if (TAG.EB_TAGKEY == "2")  //vip等级标签
                    {
                        List<Dictionary<string, object>> result = ds.GetDynamicList("select xf_vipcode,1,xf_groupid1 from xf_vip");
                        return result.GroupBy(o => o["xf_groupid1"].ToString()).ToList();
                    }
                    else if (TAG.EB_TAGKEY == "3") //vip类型标签
                    {
                        List<Dictionary<string, object>> result = ds.GetDynamicList("select xf_vipcode,1,xf_groupid2 from xf_vip");
                        return result.GroupBy(o => o["xf_groupid2"].ToString()).ToList();
                    }
                    //其他从bi分析的标签不需要在此处理, 当返回为null时, 根据标签语句在BI分析中自动获取
                    return null;
                });
            }
        }
        /// <summary>
        /// 运行标签
        /// </summary>
        /// <param name="fun">返回列表ds.GetDynamicList("select xf_vipcode,1,xf_sex from xf_vip"), 如果返回值为null 则使用标签语句获取特殊标签语句在此返回</param>
        public static void RunTag(Func<TagDimension, List<IGrouping<string, Dictionary<string, object>>>> fun = null)
        {

            // Opens its own DataAccess for the run and disposes it once every due tag has been
            // processed.
            using (DataAccess ds = new DataAccess(null,null,null,false))
            {
                RunTag(ds, fun);
            }
        }

        /// <summary>
        /// 运行标签
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="fun"></param>
        public static void RunTag(DataAccess ds, Func<TagDimension, List<IGrouping<string, Dictionary<string, object>>>> fun = null)
        {
            // Type "2" rows are left out. Create_Snapshot inserts its tags with that type, so they
            // are never recomputed here.
            var tagTable = ds.GetTable("select * from EB_TAG_DIMENSION where EB_TAGTYPE <> '2'");
            // All value rows are loaded once and matched to their tag in memory below, instead of
            // being queried per tag.
            var li = tagTable.ToList<TagDimension>();
            var valueTable = ds.GetTable("select * from EB_TAG_DIMENSION_VALUE");
            var val_li = valueTable.ToList<TagDimensionValue>();

            //计算标签
            var planli = li.Where(o => common.NightJobCycle(o.EB_TAG_CYCLE, o.EB_TAG_CYCLE_VECTOR, o.EB_CAL_ONCE)).ToList();
            // Tags are handled one after another, each with its own InsertTagValue call and
            // transaction. An exception from one tag leaves the loop with the earlier tags already
            // written.
            planli.ForEach(delegate(TagDimension o){
                o.TDvalues = val_li.Where(r => r.EB_TAGKEY == o.EB_TAGKEY).ToList();
                if (fun != null)
                {
                    // A function result replaces IG outright, including with null.
                    o.IG = fun(o);
                }
                // When neither the function nor value rows supply data, the view may still be
                // used. If its text contains EB_GROUP in all upper or all lower case, the view
                // runs as-is and is grouped by its EB_GROUP column, each distinct value becoming a
                // value key. With no value rows and no such marker, InsertTagValue only queues the
                // clear-out and EB_CAL_ONCE statements.
                if (o.IG == null)
                {
                    if (o.TDvalues.Count == 0)
                    {
                        if (o.EB_TAGVIEW.Contains("EB_GROUP") || o.EB_TAGVIEW.Contains("eb_group"))
                        {
                            List<Dictionary<string, object>> result = ds.GetDynamicList(o.EB_TAGVIEW);
                            o.IG = result.GroupBy(g => g["EB_GROUP"].ToString()).ToList();

                        }
                    }
                }
                Tagging.InsertTagValue(ds, o);
            });
        }
        /// <summary>
        /// 获取标签返回结果
        /// </summary>
        /// <param name="EB_VALUEKEY">改用EB_VALUEKEY! A291_1 get A292_1_A293_1</param>
        /// <returns></returns>
        public static List<string> GetTagResult(DataAccess ds, string EB_VALUEKEY)
        {
            // Throws when the value key yields no tag text. Otherwise it runs the text and returns
            // column 0 of each row as a string, in row order; the list may be empty.
            string sql = GetTagSubSql(ds, EB_VALUEKEY);
            if (string.IsNullOrEmpty(sql))
            {
                throw new Exception("标签语句不存在！");
            }
            DataTable dt = ds.GetTable(sql);
            List<string> result = new List<string>(dt.Rows.Count);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                result.Add(dt.Rows[i][0].ToString());
            }
            return result;
 
        }

        /// <summary>
        /// 获取实时计算标签in语句
        /// A291_1 AND A292_1_A293_1
        /// </summary>
        /// <param name="EB_VALUEKEY">改用EB_VALUEKEY! </param>
        /// <returns></returns>
        public static string GetInSql_Realtime(DataAccess ds, string EB_VALUEKEY)
        {
            string sql = GetTagSubSql(ds, EB_VALUEKEY);
            if (string.IsNullOrEmpty(sql))
            {
                throw new Exception("标签语句不存在！");
            }

            // The where 1 = 2 wrapper returns no rows but still carries the column list, so the
            // first column's name is read without fetching data. If that name is xf_vipcode, the
            // result is "(select xf_vipcode from (<tag sql>) t)", ready to follow an in.
            DataTable dt = ds.GetTable("select * from (" + sql + ") t where 1 = 2");
            string result = "(select " + dt.Columns[0].ColumnName + " from (" + sql + ") t)";
            return result;
        }

        /// <summary>
        /// 获取快照标签in语句
        /// </summary>
        /// <param name="EB_VALUEKEY">改用EB_VALUEKEY! </param>
        /// <returns></returns>
        public static string GetInSql_Snapshot(DataAccess ds, string EB_VALUEKEY)
        {
            // Reads stored rows instead of running the tag, so it reflects only the last time the
            // snapshot was written. For keys made by Create_Snapshot the value key equals the tag
            // key.
            string result = "(select EB_PK from EB_TAG_SNAPSHOT where EB_VALUE_KEY = " + EB_VALUEKEY.ToText() + ")";
            return result;
        }

        /// <summary>
        /// 获取标签具体语句
        /// </summary>
        /// <param name="EB_VALUEKEY"></param>
        /// <returns></returns>
        public static string GetTagSubSql(DataAccess ds, string EB_VALUEKEY)
        {
            // ConcatString joins the dimension's view, a space and the value's clause in SQL. Both
            // callers test the result with string.IsNullOrEmpty and throw when no text comes back.
            string value = ds.GetStringValue("select " + SqlParse.SqlParse.ConcatString("b.eb_tagview", "' '", "a.eb_valueclause") + " from eb_tag_dimension_value a inner join eb_tag_dimension b on a.eb_tagkey = b.eb_tagkey where a.eb_valuekey = " + EB_VALUEKEY.ToText());
            return value;
        }

        /// <summary>
        /// 删除标签快照内容
        /// </summary>
        /// <param name="EB_PK"></param>
        /// <param name="EB_TAGKEY"></param>
        /// <param name="EB_VALUEKEY"></param>
        public static void DeleteTagResult(DataAccess ds, string EB_TAGKEY, string EB_VALUEKEY = null, string EB_PK = null)
        {
            // The scope narrows with the optional arguments. Tag, value and key delete one
            // member's row; tag and value delete that value; anything else deletes the whole tag.
            // EB_PK given without EB_VALUEKEY also falls to the whole-tag delete.
            if (EB_PK != null && EB_VALUEKEY != null)
            {
                ds.RunQuery("delete from EB_TAG_SNAPSHOT where EB_TAG_KEY = " + EB_TAGKEY.ToText() + " and EB_VALUE_KEY = " + EB_VALUEKEY.ToText() + " and EB_PK = " + EB_PK.ToText());
            }
            else if(EB_VALUEKEY != null)
            {
                ds.RunQuery("delete from EB_TAG_SNAPSHOT where EB_TAG_KEY = " + EB_TAGKEY.ToText() + " and EB_VALUE_KEY = " + EB_VALUEKEY.ToText());
            }
            else
            {
                ds.RunQuery("delete from EB_TAG_SNAPSHOT where EB_TAG_KEY = " + EB_TAGKEY.ToText());
            }
        }

        /// <summary>
        /// 创建快照标签
        /// </summary>
        /// <param name="PKlist"></param>
        /// <returns></returns>
        public static string Create_Snapshot(List<string> PKlist, string EB_TAGDESC)
        {
            DataAccess ds = DBHelper.dataaccess;
            // The key is the current time to the second followed by the millisecond without
            // padding, so it is 15 to 17 characters long. A millisecond of 7 adds "7"; 250 adds
            // "250".
            var EB_TAG_KEY = DateTime.Now.ToString("yyyyMMddHHmmss") + DateTime.Now.Millisecond;
            var transli = new List<TransParams>();
            // Inserted with type 2 and EB_CAL_ONCE 1. The same key serves as tag key and value
            // key, so the returned string can go straight to GetInSql_Snapshot or DeleteTagResult.
            // RunTag and ChartExport skip type 2.
            transli.Add(new TransParams("insert into EB_TAG_DIMENSION(EB_TAGTYPE,EB_TAGKEY,EB_TAGDESC,EB_CAL_ONCE)values(2," + EB_TAG_KEY.ToText() + "," + EB_TAGDESC.ToText() + ",1)", null, false, "", CommandType.Text));
            transli.Add(new TransParams("insert into EB_TAG_DIMENSION_VALUE(EB_TAGKEY,EB_VALUEKEY,EB_VALUEDESC)values(" + EB_TAG_KEY.ToText() + "," + EB_TAG_KEY.ToText() + "," + EB_TAGDESC.ToText() + ")", null, false, "", CommandType.Text));
            // Adds one snapshot row per list entry, with weight 1. Duplicates in PKlist give
            // duplicate rows, and an empty list still creates the tag and value definitions.
            PKlist.ForEach(delegate(string o)
            {
                transli.Add(new TransParams("insert into EB_TAG_SNAPSHOT(EB_PK,EB_WEIGHTS,EB_TAG_KEY,EB_VALUE_KEY,EB_LASTMODIFY_DATETIME)values(" + o.ToText() + ",1," + EB_TAG_KEY.ToText() + "," + EB_TAG_KEY.ToText() + "," + SqlParse.SqlParse.GetToday() + ")", null, false, "", CommandType.Text));
            });
            ds.TransRunQuery(transli, CommandType.Text);
            return EB_TAG_KEY;
        }


        //标签导出
        public static tag_imp_obj ChartExport(List<string> EB_TAGKEY)
        {
            using (DataAccess ds = new DataAccess(null, null, null, false))
            {
                // Type 2 tags, such as those from Create_Snapshot, are excluded from both lists;
                // the value query applies the same condition through its join. ToInSql turns the
                // key list into the in-list.
                var tag_li = ds.GetTable("select * from EB_TAG_DIMENSION where EB_TAGTYPE <> '2' and EB_TAGKEY in " + EB_TAGKEY.ToInSql()).ToList<EB_TAG_DIMENSION_BASE>();
                var tagvalue_li = ds.GetTable("select a.* from EB_TAG_DIMENSION_VALUE a inner join EB_TAG_DIMENSION b on a.EB_TAGKEY = b.EB_TAGKEY where b.EB_TAGTYPE <> '2' and a.EB_TAGKEY in " + EB_TAGKEY.ToInSql()).ToList<EB_TAG_DIMENSION_VALUE_BASE>();

                return new tag_imp_obj()
                {
                    tag = tag_li,
                    tagvalue = tagvalue_li
                };
            }
        }        

        //标签导入
        public static void TagImport(tag_imp_obj TagData)
        {
            using (DataAccess ds = new DataAccess(null, null, null, false))
            {
                //标签删除的情况
                var trs_li = new List<TransParams>();
                // Each imported tag replaces any existing definition with the same key. Its
                // dimension row and all its value rows are deleted, then the dimension is
                // re-inserted with parameters.
                TagData.tag.ForEach(delegate(EB_TAG_DIMENSION_BASE o)
                {
                    trs_li.Add(new TransParams("delete from EB_TAG_DIMENSION where EB_TAGKEY = " + o.EB_TAGKEY.ToText(), null, false, "", CommandType.Text));
                    trs_li.Add(new TransParams("delete from EB_TAG_DIMENSION_VALUE where EB_TAGKEY = " + o.EB_TAGKEY.ToText(), null, false, "", CommandType.Text));
                    List<dsParams> pall = new List<dsParams>();
                    // Parameters are added in the same order as the column list, which the
                    // positional ? placeholders rely on; a new column needs an entry at the
                    // matching position.
                    pall.Add(new dsParams("EB_CAL_ONCE", o.EB_CAL_ONCE));
                    pall.Add(new dsParams("EB_CREATEBY", o.EB_CREATEBY));
                    pall.Add(new dsParams("EB_INTOFIELD", o.EB_INTOFIELD));
                    pall.Add(new dsParams("EB_INTOKEY", o.EB_INTOKEY));
                    pall.Add(new dsParams("EB_INTOTABLE", o.EB_INTOTABLE));
                    pall.Add(new dsParams("EB_LASTMODIFYBY", o.EB_LASTMODIFYBY));
                    pall.Add(new dsParams("EB_TAG_CYCLE", o.EB_TAG_CYCLE));
                    pall.Add(new dsParams("EB_TAG_CYCLE_VECTOR", o.EB_TAG_CYCLE_VECTOR));
                    pall.Add(new dsParams("EB_TAGDESC", o.EB_TAGDESC));
                    pall.Add(new dsParams("EB_TAGKEY", o.EB_TAGKEY));
                    pall.Add(new dsParams("EB_TAGTYPE", o.EB_TAGTYPE));
                    pall.Add(new dsParams("EB_TAGVIEW", o.EB_TAGVIEW));
                    pall.Add(new dsParams("EB_TAGVIEW_PK", o.EB_TAGVIEW_PK));
                    trs_li.Add(new TransParams("insert into EB_TAG_DIMENSION(EB_CAL_ONCE,EB_CREATEBY,EB_INTOFIELD,EB_INTOKEY,EB_INTOTABLE,EB_LASTMODIFYBY,EB_TAG_CYCLE,EB_TAG_CYCLE_VECTOR,EB_TAGDESC,EB_TAGKEY,EB_TAGTYPE,EB_TAGVIEW,EB_TAGVIEW_PK)values(?,?,?,?,?,?,?,?,?,?,?,?,?)", pall, false, "", CommandType.Text));
                });
                // Only keys present in TagData.tag had their old values deleted. A value whose tag
                // key is not in that list is added next to the rows already stored.
                TagData.tagvalue.ForEach(delegate(EB_TAG_DIMENSION_VALUE_BASE o)
                {
                    List<dsParams> pall = new List<dsParams>();
                    pall.Add(new dsParams("EB_CREATEBY", o.EB_CREATEBY));
                    pall.Add(new dsParams("EB_LASTMODIFYBY", o.EB_LASTMODIFYBY));
                    pall.Add(new dsParams("EB_TAGKEY", o.EB_TAGKEY));
                    pall.Add(new dsParams("EB_TAGTYPE", o.EB_TAGTYPE));
                    pall.Add(new dsParams("EB_VALUECLAUSE", o.EB_VALUECLAUSE));
                    pall.Add(new dsParams("EB_VALUEDESC", o.EB_VALUEDESC));
                    pall.Add(new dsParams("EB_VALUEKEY", o.EB_VALUEKEY));
                    trs_li.Add(new TransParams("insert into EB_TAG_DIMENSION_VALUE(EB_CREATEBY,EB_LASTMODIFYBY,EB_TAGKEY,EB_TAGTYPE,EB_VALUECLAUSE,EB_VALUEDESC,EB_VALUEKEY)values(?,?,?,?,?,?,?)", pall, false, "", CommandType.Text));

                });
                // All deletes and inserts for the import run in one TransRunQuery call.
                ds.TransRunQuery(trs_li, CommandType.Text);
            }
        }

        //动作进度报告
        public event ActionProgress ProgressEvent;
        /// <summary>
        /// The arguments are the number of members handled so far, the total rows for the action,
        /// and a label of the action description with the action type in parentheses.
        /// </summary>
        public delegate void ActionProgress(int current, int max, string ActionDesci);
        
        /// <summary>
        /// 动作时效报告
        /// </summary>
        private void _actionSchedule(DataAccess ds, string basesql, Action<string, Dictionary<string, object>> func, List<Dictionary<string, object>> action_li)
        {
            // Drops actions that common.NightJobCycle does not report as due, using each row's
            // cycle, cycle vector and EB_ACTION_ONCE; the last two are converted with
            // Convert.ToInt32.
            action_li = action_li.Where(o => common.NightJobCycle(o["EB_CYCLE"].ToString(), Convert.ToInt32(o["EB_CYCLE_VECTOR"]), Convert.ToInt32(o["EB_ACTION_ONCE"]))).ToList();
            action_li.ForEach(delegate(Dictionary<string, object> o)
            {
                // An EB_DATA_SOURCE_TYPE of "0" uses the action's own SQL wrapped in parentheses.
                // Any other value uses the snapshot value key in EB_DATA_SNAPSHOT through
                // GetInSql_Snapshot. Either way inSql is a parenthesized subquery.
                string inSql = "";
                //选择遵从DB
                if (o["EB_DATA_SOURCE_TYPE"].ToString() == "0")
                {
                    //from TD sql!
                    inSql = "(" + o["EB_DATA_SQL"].ToString() + ")";
                }
                //选择快照
                else
                {
                    inSql = GetInSql_Snapshot(ds, o["EB_DATA_SNAPSHOT"].ToString());
                }

                // basesql is followed directly by the subquery, so it must end where a
                // parenthesized select can stand, such as after "in". XF_VIPCODE is checked on the
                // first row only, and an empty result skips the check.
                List<Dictionary<string, object>> data_li = ds.GetDynamicList(basesql + inSql);
                var firstdic = data_li.FirstOrDefault();
                if (firstdic != null)
                {
                    //必须存在XF_VIPCODE字段
                    if (!firstdic.Keys.Contains("XF_VIPCODE"))
                    {
                        throw new Exception("查询列表SQL必须包含XF_VIPCODE字段！");
                    }
                }


                // Detail rows for the action are grouped by EB_ACTION_TYPE; each group is one
                // action type with its own attribute pairs.
                List<IGrouping<string, Dictionary<string, object>>> EB_ATTR = ds.GetDynamicList("select * from EB_BI_ACTION_DETAIL where EB_ACTION_ID = " + o["EB_ACTION_ID"].ToString().ToText()).GroupBy(g => g["EB_ACTION_TYPE"].ToString()).ToList();
                EB_ATTR.ForEach(delegate(IGrouping<string, Dictionary<string, object>> r) //r 动作类型组
                {
                    Dictionary<string, object> args = new Dictionary<string, object>();
                    foreach (var item in r) //遍历动作类型组 (动作参数)
                    {
                        // EB_ATTRIBUTE_FIELD values must be unique within a type group, since
                        // Dictionary.Add throws on a repeated key.
                        args.Add(item["EB_ATTRIBUTE_FIELD"].ToString(), item["EB_ATTRIBUTE_VALUE"].ToString());
                    }
                    if (r.Key == "WECHAT") //微信群发
                    {
                        // The send is skipped if this action already has a successful WECHAT
                        // ledger entry newer than now plus -1 / 1.5 days. That expression is a
                        // double, -0.667 days, so the window is about 16 hours. For WECHAT the
                        // ledger key is the action ID between bars, so the whole send is one
                        // entry, not one per member.
                        var exist_obj = ds.GetStringValue("select EB_ACTION_ID from EB_BI_ACTION_LEDGER where EB_ACTION_DATE > " + DateTime.Now.AddDays(-1 / 1.5).ToString().ToDateTime() + " and EB_ACTION_TYPE = " + r.Key.ToText() + " and EB_ACTION_ID = " + o["EB_ACTION_ID"].ToString().ToText() + " and EB_ACTION_PK = " + ("|" + o["EB_ACTION_ID"].ToString() + "|").ToText() + " and EB_ACTION_STATUS = '1'");
                        if (exist_obj == "")
                        {
                            //筛选合格vipli
                            var vipcode_li = data_li.Select(k => k["XF_VIPCODE"].ToString()).ToList();
                            //筛选微信openidli
                            List<string> openid_li = ds.GetDynamicList("select XF_VIPCODE,EB_MEDIAID from XF_VIPMEDIALIST where XF_TYPE = 'WX' and XF_MEDIABUSINESSID in (select EB_APPID from eb_wechat_services WHERE EB_ID = " + args["WECHAT_SERVICE"].ToString().ToText() + ") ").Where(k => vipcode_li.Contains(k["XF_VIPCODE"].ToString())).Select(k => k["EB_MEDIAID"].ToString()).ToList();
                            // Only members with a WX media row for the app of the chosen
                            // WECHAT_SERVICE get an openid. Media rows for all members are fetched
                            // and then filtered in memory against the query's member codes. With
                            // no openid, nothing is sent or logged.
                            if (openid_li.Count > 0)
                            {
                                //至少两个人才能发
                                if (openid_li.Count == 1)
                                {
                                    // With one recipient the list becomes two copies of the same
                                    // openid, so a failure text reports 2 members.
                                    openid_li.Add(openid_li[0]);
                                }
                                var transli = new List<dsParams>();
                                transli.Add(new dsParams("EB_ACTION_ID", o["EB_ACTION_ID"].ToString()));
                                transli.Add(new dsParams("EB_ACTION_PK", "|" + o["EB_ACTION_ID"].ToString() + "|"));
                                transli.Add(new dsParams("EB_ACTION_TYPE", r.Key));
                                transli.Add(new dsParams("EB_ACTION_BODY", args["WECHAT_CONTENT"].ToString()));
                                string Logremark = "";
                                // The ledger row is written in finally, so an exception or a
                                // non-zero errcode is still recorded, with status "0". Only
                                // errcode "0" gives status "1", which the check above looks for.
                                try
                                {
                                    WechatServices.Wechat.PushResponse resp = WSCommon.BulkMsgSendByOpenID(args["WECHAT_TYPE"].ToString(), openid_li, args["WECHAT_CONTENT"].ToString(), args["WECHAT_SERVICE"].ToString());
                                    Logremark = resp.ObjectToJsonString();
                                    if (resp.errcode == "0")
                                    {
                                        transli.Add(new dsParams("EB_ACTION_STATUS", "1"));
                                        transli.Add(new dsParams("EB_ACTION_REMARK", Logremark));
                                    }
                                    else
                                    {
                                        transli.Add(new dsParams("EB_ACTION_STATUS", "0"));
                                        transli.Add(new dsParams("EB_ACTION_REMARK", new { ErrorMsgText = "共向" + openid_li.Count + "个会员发送微信群发消息", ErrorMsgJson = Logremark }.ObjectToJsonString()));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    transli.Add(new dsParams("EB_ACTION_STATUS", "0"));
                                    transli.Add(new dsParams("EB_ACTION_REMARK", ex.Message + "(" + ex.StackTrace + ")"));
                                }
                                finally
                                {
                                    ds.RunQuery("insert into EB_BI_ACTION_LEDGER(EB_ACTION_ID,EB_ACTION_PK,EB_ACTION_TYPE,EB_ACTION_BODY,EB_ACTION_STATUS,EB_ACTION_REMARK)values(?,?,?,?,?,?)", transli);
                                }

                                
                            }
                        }
                    }
                    else if (r.Key == "WECHAT_HB") //微信红包
                    {

                    }
                    else //循环普通动作
                    {
                        // i counts only members actually processed, not those skipped by the
                        // ledger check.
                        int i = 0;
                        data_li.ForEach(delegate(Dictionary<string, object> d)
                        {
                            // Uses the same 16-hour window as WECHAT, but keyed by member code, so
                            // each member gets the action at most once per success in that window.
                            // Entries with status "0" do not match, so failed members are tried
                            // again on the next run.
                            var exist_obj = ds.GetStringValue("select EB_ACTION_ID from EB_BI_ACTION_LEDGER where EB_ACTION_DATE > " + DateTime.Now.AddDays(-1 / 1.5).ToString().ToDateTime() + " and EB_ACTION_TYPE = " + r.Key.ToText() + " and EB_ACTION_ID = " + o["EB_ACTION_ID"].ToString().ToText() + " and EB_ACTION_PK = " + d["XF_VIPCODE"].ToString().ToText() + " and EB_ACTION_STATUS = '1'");
                            if (exist_obj == "")
                            {
                                // The per-member payload is the action's attributes serialized and
                                // read back, with every column of the member's row added. A column
                                // name equal to an attribute field makes Dictionary.Add throw;
                                // this happens before the try, so nothing is logged for it.
                                Dictionary<string, object> action_item_data = args.ObjectToJsonString().JsonToObject<Dictionary<string, object>>();
                                foreach (KeyValuePair<string, object> item in d)
                                {
                                    action_item_data.Add(item.Key, item.Value);
                                }

                                var transli = new List<dsParams>();
                                transli.Add(new dsParams("EB_ACTION_ID", o["EB_ACTION_ID"].ToString()));
                                transli.Add(new dsParams("EB_ACTION_PK", d["XF_VIPCODE"].ToString()));
                                transli.Add(new dsParams("EB_ACTION_TYPE", r.Key));
                                transli.Add(new dsParams("EB_ACTION_BODY", action_item_data.ObjectToJsonString()));

                                try
                                {
                                    // func is the caller's handler for this action type. Any
                                    // exception it throws is caught and logged as status "0" with
                                    // its message, and the loop goes on to the next member.
                                    func(r.Key, action_item_data);
                                    transli.Add(new dsParams("EB_ACTION_STATUS", "1"));
                                    transli.Add(new dsParams("EB_ACTION_REMARK", "Succeed"));
                                }
                                catch (Exception ex)
                                {
                                    transli.Add(new dsParams("EB_ACTION_STATUS", "0"));
                                    transli.Add(new dsParams("EB_ACTION_REMARK", ex.Message));
                                }
                                finally
                                {
                                    ds.RunQuery("insert into EB_BI_ACTION_LEDGER(EB_ACTION_ID,EB_ACTION_PK,EB_ACTION_TYPE,EB_ACTION_BODY,EB_ACTION_STATUS,EB_ACTION_REMARK)values(?,?,?,?,?,?)", transli);

                                    // Progress fires when i is 0, 50, 100 and so on, before i is
                                    // incremented. The first report is (0, total), after the first
                                    // processed member.
                                    if (i % 50 == 0) //每50个发送消息给监听器
                                    {
                                        //委托通知 业务进度
                                        if (ProgressEvent != null)
                                        {
                                            ProgressEvent(i, data_li.Count, o["EB_ACTION_DESCI"].ToString() + "(" + r.Key + ")");
                                        }
                                    }
                                    i++;
                                }
                                
                            }
                        });
                    }
                    // Runs after each type group, including groups that sent nothing. It sets
                    // EB_ACTION_ONCE to 1, which the cycle filter above reads on later runs.
                    ds.RunQuery("update EB_BI_ACTION set EB_ACTION_ONCE = 1 where EB_ACTION_ID = " + o["EB_ACTION_ID"].ToString().ToText());
                });
            });
        }

        /// <summary>
        /// Loads the actions whose date range contains today, both ends inclusive, optionally
        /// narrowed to one action ID, and runs them.
        /// </summary>
        public void ActionSchedule(DataAccess ds, string basesql, Action<string, Dictionary<string, object>> func, string EB_ACTION_ID = null)
        {
            string EB_ACTION_ID_sql = "";
            if (string.IsNullOrEmpty(EB_ACTION_ID))
            {
                EB_ACTION_ID_sql = "select * from EB_BI_ACTION where EB_START_DATE <= " + SqlParse.SqlParse.GetToday() + " and " + SqlParse.SqlParse.GetToday() + " <= EB_END_DATE";
            }
            else
            {
                EB_ACTION_ID_sql = "select * from EB_BI_ACTION where EB_START_DATE <= " + SqlParse.SqlParse.GetToday() + " and " + SqlParse.SqlParse.GetToday() + " <= EB_END_DATE and EB_ACTION_ID = " + EB_ACTION_ID.ToText();
            }
            List<Dictionary<string, object>> action_li = ds.GetDynamicList(EB_ACTION_ID_sql);
            _actionSchedule(ds, basesql, func, action_li);
        }

        /// <summary>
        /// 动作时效报告
        /// </summary>
        public void ActionSchedule2(DataAccess ds, string basesql, Action<string, Dictionary<string, object>> func, string EB_ACTION_ID = null)
        {
            // Differs from ActionSchedule only in the end bound: today must be strictly before
            // EB_END_DATE moved by SqlParse.AddDate with 1, instead of at or before EB_END_DATE.
            string EB_ACTION_ID_sql = "select * from EB_BI_ACTION where EB_START_DATE <= " + SqlParse.SqlParse.GetToday() + " and " + SqlParse.SqlParse.GetToday() + " < " + SqlParse.SqlParse.AddDate("EB_END_DATE", 1);
            //如果指定动作ID
            if (!string.IsNullOrEmpty(EB_ACTION_ID))
            {
                EB_ACTION_ID_sql = EB_ACTION_ID_sql + " and EB_ACTION_ID = " + EB_ACTION_ID.ToText();
            }
            List<Dictionary<string, object>> action_li = ds.GetDynamicList(EB_ACTION_ID_sql);
            _actionSchedule(ds, basesql, func, action_li);
        }



        private static void TestBatchAction()
        {
            
        }

        /// <summary>
        /// 发邮件发短信 (demo)
        /// </summary>
        /// <param name="args"></param>
        public static string sendsms(EB_BI_SIMPLEDATA args)
        {
            // Returns the cycle and code fields joined with no separator; nothing is sent.
            string r = args.EB_CYCLE + args.EB_SIMPLEDATA_CODE;
            return r;
        }

        public static void MomeryTag()
        {
            // Passes common.GetCache a loader that reads all EB_TAG_USER rows with a short-lived
            // DataAccess, under the key "EB_TAG_USER" with 60000 as the third argument. The
            // returned list is not used here.
            common.GetCache<List<Dictionary<string, object>>>(() =>
            {
                using (DataAccess ds = new DataAccess(null, null, null, false))
                {
                    return ds.GetDynamicList("select * from EB_TAG_USER");
                }
            }, "EB_TAG_USER", 60000);
        }

    }
}
