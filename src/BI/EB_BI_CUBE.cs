/*
 * Serves query results from a cube's stored rows and resolves its link data into rows of a linked
 * source. Rows come from EB_DATA when EB_ISMEMORY is set, and otherwise from the EB_BI_CUBE table
 * as JSON; they are filtered, grouped, paged and sorted by DynamicOLAP.GetMemoryResult. Grouped
 * multi-level dimensions have their row values replaced by descriptions and extra columns from
 * EB_MUT_DIMENSION_DATA. The link methods read EB_LINK_DATA (non-memory cubes keep it in
 * HttpRuntime.Cache under a per-session key for ten minutes) and rewrite the caller's conditions
 * from descriptions or level values into dimension keys. They then gather the distinct ids in each
 * matching row's "<fk>_LINK" column, and either page them into an IN query on the link SQL or hand
 * them to Tagging as a snapshot.
 */
using EB_CORE;
using EB_CORE.Transform;
using MibeLix.SqlParse;
using MibeLix.Validation;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Caching;

namespace MibeLix
{
   /// <summary>
   /// 立方体
   /// </summary>
   public class EB_BI_CUBE
    {
        #region 属性
        /// <summary>
        /// 立方体ID
        /// </summary>
        public string EB_CUBE_ID { get; set; }

        /// <summary>
        /// 来源SQL（数据初始化）
        /// </summary>
        public string EB_SQL { get; set; }

        /// <summary>
        /// 立方体描述
        /// </summary>
        public string EB_DESC { get; set; }

        /// <summary>
        /// 是否存内存（如果是维度表）
        /// </summary>
        public Boolean EB_ISMEMORY { get; set; }

        /// <summary>
        /// 是否简单的  简单的话只从Excel读取数据
        /// </summary>
        public Boolean EB_ISSIMPLE { get; set; }

        /// <summary>
        /// 主键名
        /// </summary>
        public string EB_PK { get; set; }

        /// <summary>
        /// 打标签SQL
        /// </summary>
        public string EB_TAG_SQL { get; set; }

        /// <summary>
        /// 部署周期
        /// </summary>
        public string EB_CYCLE { get; set; }

        /// <summary>
        /// 周期向量
        /// </summary>
        public int EB_CYCLE_VECTOR { get; set; }

        /// <summary>
        /// 是否计算一次
        /// </summary>
        public int EB_CAL_ONCE { get; set; }

        /// <summary>
        /// 是否有访问的数据
        /// </summary>
        public Boolean EB_HASLINK_DATA { get; set; }

        /// <summary>
        /// 对应的数据
        /// </summary>
        public List<Dictionary<string, object>> EB_DATA { get; set; }

        /// <summary>
        /// 标签集合
        /// </summary>
        public List<BI_Tag> Tags { get; set; }

        /// <summary>
        /// 维度集合
        /// </summary>
        public List<BI_Dimension> Dimension { get; set; }

        /// <summary>
        /// 度量集合
        /// </summary>
        public List<BI_Measure> Measure { get; set; }

        /// <summary>
        /// 表链接
        /// </summary>
        public List<EB_BI_LINK> LinkConfig { get; set; }

        /// <summary>
        /// 链接的数据
        /// </summary>
        public List<Dictionary<string, object>> EB_LINK_DATA { get; set; }
        #endregion

        /// <summary>
        /// All arguments are optional and go straight to DynamicOLAP.GetMemoryResult; only the row
        /// source and the per-row dimension expansion are decided here.
        /// </summary>
        public List<Dictionary<string, object>> GetCubeResult(List<EB_CORE.MemoryCondition> Fillter = null, MemoryGroup Groupping = null
            , MemoryPaging Paging = null, List<MemorySorting> Sorting = null)
        {
            // EB_DATA is only used for memory cubes; for the others it is replaced below.
            var result = this.EB_DATA;//用于查询的数据
            if (!this.EB_ISMEMORY)
            {
                using (DataAccess access = new DataAccess())
                {
                    // A non-memory cube reads and deserializes its EB_DATA column from the
                    // database on every call, so nothing is kept between queries.
                    result = Transform.JsonToObject<List<Dictionary<string, object>>>(access.GetStringValue("select EB_DATA from EB_BI_CUBE where EB_CUBE_ID = " + SqlParse.SqlParse.ToText(this.EB_CUBE_ID)));
                }
            }
            // Only multi-level dimensions whose id is a grouping key are picked; with no Groupping
            // the list is empty and the plain call at the end is used.
            var dimli = this.Dimension.Where(o => Groupping != null && Groupping.Keys.Contains(o.EB_DIMENSION_ID) && o.EB_MUTI_LEVEL).ToList();

            if (dimli.Count > 0)
            {
                // The extra lambda receives a row dictionary as o and edits it in place, so the
                // expansion depends on each row still holding the dimension column under its id.
                return DynamicOLAP.GetMemoryResult(result, Fillter, Groupping, Paging, Sorting, o =>
                 {
                     dimli.ForEach(r =>
                     {
                         if (r.EB_MUTI_LEVEL)
                         {
                             // The first entry supplies the column set used when a row's value has
                             // no matching entry; it is read before the match, so the list needs
                             // at least one entry.
                             var first = r.EB_MUT_DIMENSION_DATA.FirstOrDefault();
                             Dictionary<string, object> item = null;
                             // EB_SPECIAL dimensions store the description in the row, so they
                             // match on EB_DESCI instead of EB_PK; both sides are compared as
                             // strings, and non-string values become null.
                             if (r.EB_SPECIAL)
                             {
                                 item = r.EB_MUT_DIMENSION_DATA.Where(m => (m["EB_DESCI"] as string) == (o[r.EB_DIMENSION_ID] as string)).FirstOrDefault();
                             }
                             else
                             {
                                 item = r.EB_MUT_DIMENSION_DATA.Where(m => (m["EB_PK"] as string) == (o[r.EB_DIMENSION_ID] as string)).FirstOrDefault();
                             }

                             if (item != null)
                             {
                                 // A matched entry rewrites the row: EB_PK is dropped, EB_DESCI
                                 // replaces the dimension value, and every other column is
                                 // appended. Example: row AREA="01" with entry {EB_PK:"01",
                                 // EB_DESCI:"North", REGION:"R1"} becomes AREA="North",
                                 // REGION="R1".
                                 foreach (var m in item)
                                 {
                                     if (m.Key == "EB_PK")
                                     {

                                     }
                                     else if (m.Key == "EB_DESCI")
                                     {
                                         o[r.EB_DIMENSION_ID] = m.Value;
                                     }
                                     else
                                     {
                                         // Dictionary.Add requires that the row does not already
                                         // hold a column with this name.
                                         o.Add(m.Key, m.Value);
                                     }
                                 }
                             }
                             else
                             {
                                 // With no match, the dimension value stays as it is, and each
                                 // extra column of the first entry is added with the same fixed
                                 // placeholder text. The grouped rows therefore keep one shape.
                                 foreach (var m in first)
                                 {
                                     if (m.Key == "EB_PK")
                                     {

                                     }
                                     else if (m.Key == "EB_DESCI")
                                     {
                                     }
                                     else
                                     {
                                         o.Add(m.Key, "其他");
                                     }
                                 }
                             }

                         }
                     });
                 });
            }
            else
            {
                // No grouped multi-level dimension, so rows pass through without expansion.
                return DynamicOLAP.GetMemoryResult(result, Fillter, Groupping, Paging, Sorting);
            }
        }


        /// <summary>
        /// 通过条件获取到数据
        /// </summary>
        /// <param name="Field"></param>
        /// <param name="value"></param>
        /// <param name="mg"></param>
        /// <returns></returns>
        public List<Dictionary<string, object>> GetCubeResult_filter(string Field, string value, MemoryGroup mg, Boolean isRemoveField = false)
        {
            // A single string equality condition on Field; it is applied in memory after grouping,
            // not handed to GetMemoryResult.
            var mcli = new List<MemoryCondition>() {
               new MemoryCondition()
               {
                   Field = Field,
                   Logic = MLogic.And,
                   Operator = MOperator.Equal,
                   Type = MType.String,
                   value = value
               }
             };
            // Only the grouping is passed, so the full grouped result is built before this filter
            // runs.
            var li = this.GetCubeResult(Groupping: mg);
            if (li.Count > 0)
            {
                // Only the first row's keys are checked; the filter runs when Field or its "D_"
                // prefixed form is present, and otherwise the grouped rows come back unfiltered.
                if (li[0].Keys.Contains(Field) || li[0].Keys.Contains("D_" + Field))
                {
                    li = li.Where(ORMCommon.DynamicExp(mcli).Compile()).ToList();
                    if (isRemoveField)
                    {
                        li.ForEach(o => o.Remove(Field));
                    }
                }
            }
            return li;
        }

        /// <summary>
        /// 获取第一个链接数据源
        /// </summary>
        /// <param name="mcli"></param>
        /// <param name="Paging"></param>
        /// <returns></returns>
        public List<Dictionary<string, object>> GetLinkData(List<MemoryCondition> mcli, MemoryPaging Paging)
        {
            // Only the first LinkConfig entry is used, and its EB_FK picks the link column; with
            // no entries the result is null instead of a list.
            var config = this.LinkConfig.FirstOrDefault();
            if (config != null)
            {
                return GetLinkData(mcli, config.EB_FK, Paging);
            }
            else
            {
                return null;
            }

        }

        /// <summary>
        /// 获取链接的数据
        /// </summary>
        /// <param name="mcli"></param>
        /// <param name="fk"></param>
        /// <param name="Paging"></param>
        /// <returns></returns>
        public List<Dictionary<string, object>> GetLinkData(List<MemoryCondition> mcli, string fk, MemoryPaging Paging)
        {
            // Rows come from the link SQL, limited to the ids that the matching cube rows list in
            // "<fk>_LINK". Paging is applied to these ids, and RecordCount and PageCount are
            // written back into the Paging argument.
            using (DataAccess access = new DataAccess())
            {
                var return_li = new List<Dictionary<string, object>>();
                if (!this.EB_ISMEMORY)
                {
                    List<Dictionary<string, object>> li = null;
                    // The session value is only a cache key; the data is reloaded when the session
                    // has no key yet or the cached entry under it has expired.
                    if (HttpContext.Current.Session["EB_LINK_DATA_" + this.EB_CUBE_ID] == null || HttpRuntime.Cache[HttpContext.Current.Session["EB_LINK_DATA_" + this.EB_CUBE_ID].ToString()] == null)
                    {
                        Dictionary<string, object> item = access.GetDynamicList("select EB_LINK_DATA from EB_BI_CUBE where EB_CUBE_ID = " + SqlParse.SqlParse.ToText(this.EB_CUBE_ID)).FirstOrDefault();
                        if (item != null)
                        {
                            li = Transform.JsonToObject<List<Dictionary<string, object>>>(item["EB_LINK_DATA"].ToString());
                            // A fresh key from the current time text plus milliseconds gives each
                            // reload its own cache entry; the old one is left to expire.
                            HttpContext.Current.Session["EB_LINK_DATA_" + this.EB_CUBE_ID] = DateTime.Now.ToString() + DateTime.Now.Millisecond.ToString();
                        }
                        else
                        {
                            throw new Exception("该立方体未有链接数据的切割");
                        }
                    }
                    var tempKey = HttpContext.Current.Session["EB_LINK_DATA_" + this.EB_CUBE_ID] as string;
                    if (HttpRuntime.Cache[tempKey] == null)
                    {
                        // Absolute ten-minute expiry without sliding, so a busy session still
                        // reloads the link data every ten minutes.
                        HttpRuntime.Cache.Insert(HttpContext.Current.Session["EB_LINK_DATA_" + this.EB_CUBE_ID].ToString(), li, null, DateTime.Now.AddMinutes(10), Cache.NoSlidingExpiration);
                    }
                    return_li = HttpRuntime.Cache[tempKey] as List<Dictionary<string, object>>;

                }
                else
                {
                    return_li = this.EB_LINK_DATA;
                }

                if (return_li == null)
                {
                    throw new Exception("该立方体未有链接数据的切割");
                }
                // Each condition object in mcli is changed in place, so the caller's list holds
                // the rewritten Field, Operator and value after this call.
                mcli.ForEach(m =>
                {
                    var value = m.value.ToString();
                    // A condition matches a dimension by id, ignoring case, or by a multi-level
                    // dimension whose first entry has the upper-cased field name as a key.
                    var d = this.Dimension.Where(o => o.EB_DIMENSION_ID.ToUpper() == m.Field.ToUpper()
                        || (o.EB_MUT_DIMENSION_DATA != null && o.EB_MUTI_LEVEL && o.EB_MUT_DIMENSION_DATA.FirstOrDefault().Keys.Contains(m.Field.ToUpper()))).FirstOrDefault();
                    if (d != null)
                    {
                        if (d.EB_MUT_DIMENSION_DATA != null)
                        {

                            var first = d.EB_MUT_DIMENSION_DATA.FirstOrDefault();
                            // When entries carry EB_PK, a description value is turned into its
                            // key, e.g. "North" becomes "01"; an unknown description keeps the
                            // original value.
                            if (first.Keys.Contains("EB_PK"))
                            {
                                var item = d.EB_MUT_DIMENSION_DATA.Where(s => s["EB_DESCI"].ToString() == m.value.ToString()).FirstOrDefault();
                                if (item != null)
                                {
                                    value = item["EB_PK"].ToString();
                                }
                            }
                            if (d.EB_MUTI_LEVEL)
                            {
                                // A condition on a level column, not on the dimension itself, is
                                // turned into an InString test on the dimension. Example:
                                // REGION="R1", with entries 01 and 02 in R1, becomes AREA InString
                                // over the keys 01 and 02, grouped so each key appears once.
                                if (first.Keys.Contains(m.Field))
                                {
                                    //多级维度的位置字段需要重新解析
                                    m.Operator = MOperator.InString;
                                    value = d.EB_MUT_DIMENSION_DATA.Where(s => s[m.Field].ToString() == m.value.ToString()).GroupBy(g => (g.ContainsKey("EB_PK") ? g["EB_PK"] : g["EB_DESCI"]).ToString()).Select(r => r.Key).ToList().ToMCInString();
                                    m.Field = d.EB_DIMENSION_ID;
                                }
                                
                            }
                            // The value is assigned for every condition on a dimension with entry
                            // data, including the plain case where it is unchanged.
                            m.value = value;
                        }
                    }

                });
                var result_li = new List<string>();
                // Rows must match all rewritten conditions. The "<fk>_LINK" cell is passed through
                // JSON so that whatever type deserialization gave it becomes a List<string>.
                return_li.Where(ORMCommon.DynamicExp(mcli).Compile()).ToList().ForEach(o =>
                {

                    var temp = Transform.JsonToObject<List<string>>(o[fk + "_LINK"].ObjectToJsonString());

                    result_li.AddRange(temp);
                });

                // Ids shared by several cube rows are kept once before counting and paging.
                result_li = result_li.Distinct().ToList();
                int c = result_li.Count();
                Paging.RecordCount = c;
                // Ceiling division with a zero-based PageIndex and a positive PageSize required.
                // Example: 1201 ids and PageSize 500 give PageCount 3, and PageIndex 2 skips 1000
                // and takes the last 201.
                Paging.PageCount = (c + Paging.PageSize - 1) / Paging.PageSize;
                result_li = result_li.Skip(Paging.PageSize * Paging.PageIndex).Take(Paging.PageSize).ToList();

                EB_BI_LINK link = LinkConfig.Where(o => o.EB_FK == fk).FirstOrDefault();
                Validation.Validation.CheckExp(link == null, "该外链键不存在");
                if (result_li.Count > 0)
                {

                    var ss = new StringBuilder();
                    // The clause is appended to EB_LINK_SQL, so that SQL must accept a trailing "
                    // and (...)"; the leading 1 = 0 lets every chunk start with "or".
                    ss.Append(" and (1 = 0 ");
                    var count = 0;

                    for (int i = 0; i < result_li.Count; i++)
                    {
                        if (count == 0)
                        {
                            // Each chunk opens with an empty literal so every id can be written
                            // with a leading comma.
                            ss.Append(" or " + fk + " in (''");
                        }
                        // Single quotes are doubled inside each id; a null id yields an empty
                        // literal.
                        ss.Append(",'" + (result_li[i] == null ? null : result_li[i].Replace("'", "''")) + "'");
                        // A chunk closes after 500 ids or at the last id. Example: ids a, b, c
                        // give " and (1 = 0  or FK in ('','a','b','c'))", and 501 ids give two IN
                        // lists of 500 and 1.
                        if (count < 499 && i != result_li.Count - 1)
                        {
                            count++;
                        }
                        else
                        {
                            ss.Append(")");
                            count = 0;
                        }


                    }
                    ss.Append(")");
                    var li = access.GetDynamicList(link.EB_LINK_SQL + ss.ToString());
                    return li;
                }
                else if (c == 0)
                {
                    //没有匹配的外链数据
                    return new List<Dictionary<string, object>>();
                }
                else
                {
                    // Ids exist but the requested page is past the end; the message carries
                    // PageCount.
                    throw new Exception("请求页数超过了最大页数" + Paging.PageCount);
                }
            }
        }


        /// <summary>
        /// 通过链接数据快照的功能
        /// </summary>
        /// <param name="mcli">对当前立方体做的查询调用</param>
        /// <param name="fk">链接字段</param>
        /// <param name="EB_TAGDESC">这个快照的标题</param>
        /// <returns>这个快照的key</returns>
        public string GetLinkData_Snapshot(List<MemoryCondition> mcli, string fk, string EB_TAGDESC)
        {
            // The link data is loaded and cached the same way as in GetLinkData, but there is no
            // paging or link SQL: all matching ids are stored as a snapshot and its key is
            // returned.
            using (DataAccess access = new DataAccess())
            {
                var return_li = new List<Dictionary<string, object>>();
                if (!this.EB_ISMEMORY)
                {
                    List<Dictionary<string, object>> li = null;
                    if (HttpContext.Current.Session["EB_LINK_DATA_" + this.EB_CUBE_ID] == null || HttpRuntime.Cache[HttpContext.Current.Session["EB_LINK_DATA_" + this.EB_CUBE_ID].ToString()] == null)
                    {
                        Dictionary<string, object> item = access.GetDynamicList("select EB_LINK_DATA from EB_BI_CUBE where EB_CUBE_ID = " + SqlParse.SqlParse.ToText(this.EB_CUBE_ID)).FirstOrDefault();
                        if (item != null)
                        {
                            li = Transform.JsonToObject<List<Dictionary<string, object>>>(item["EB_LINK_DATA"].ToString());
                            HttpContext.Current.Session["EB_LINK_DATA_" + this.EB_CUBE_ID] = DateTime.Now.ToString() + DateTime.Now.Millisecond.ToString();
                        }
                        else
                        {
                            throw new Exception("该立方体未有链接数据的切割");
                        }
                    }
                    var tempKey = HttpContext.Current.Session["EB_LINK_DATA_" + this.EB_CUBE_ID] as string;
                    if (HttpRuntime.Cache[tempKey] == null)
                    {
                        HttpRuntime.Cache.Insert(HttpContext.Current.Session["EB_LINK_DATA_" + this.EB_CUBE_ID].ToString(), li, null, DateTime.Now.AddMinutes(10), Cache.NoSlidingExpiration);
                    }
                    return_li = HttpRuntime.Cache[tempKey] as List<Dictionary<string, object>>;

                }
                else
                {
                    return_li = this.EB_LINK_DATA;
                }
                if (return_li == null)
                {
                    throw new Exception("该立方体未有链接数据的切割");
                }
                // Unlike GetLinkData, only multi-level dimensions are checked, field names must
                // match exactly, and descriptions are not converted to keys.
                var mut_dim = this.Dimension.Where(o => o.EB_MUTI_LEVEL).ToList();
                mcli.ForEach(m =>
                {
                    mut_dim.ForEach(o =>
                    {
                        // Each multi-level dimension needs at least one entry, because its first
                        // entry decides whether it has the condition's field.
                        var d = o.EB_MUT_DIMENSION_DATA.FirstOrDefault();
                        // A condition whose field is rewritten to one dimension id is checked
                        // again against the remaining dimensions with its new field and value.
                        if (d.Keys.Contains(m.Field))

                        {
                            m.Operator = MOperator.InString;
                            // The keys are not grouped here, so several entries with the same key
                            // give repeated values in the InString list.
                            m.value = SqlParse.SqlParse.ToMCInString(o.EB_MUT_DIMENSION_DATA.Where(s => s[m.Field].ToString() == m.value.ToString()).Select(r => (r.ContainsKey("EB_PK") ? r["EB_PK"] : r["EB_DESCI"]).ToString()).ToList());
                            m.Field = o.EB_DIMENSION_ID;
                        }
                    });
                });
                var result_li = new List<string>();
                return_li.Where(ORMCommon.DynamicExp(mcli).Compile()).ToList().ForEach(o =>
                {

                    var temp = Transform.JsonToObject<List<string>>(o[fk + "_LINK"].ObjectToJsonString());

                    result_li.AddRange(temp);
                });
                // The snapshot receives every distinct id without any paging.
                result_li = result_li.Distinct().ToList();
                var snapshotKey = Tagging.Create_Snapshot(result_li, EB_TAGDESC);
                return snapshotKey;
            }
        }

        #region 构造
        /// <summary>
        /// Every list property stays null until set; Dimension and LinkConfig must be assigned
        /// before the query methods, and EB_DATA or EB_LINK_DATA as well for memory cubes.
        /// </summary>
        public EB_BI_CUBE()
        {

        }
        #endregion
    }
}
