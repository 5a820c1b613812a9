/*
 * Builds a co-occurrence score table between object codes, keeps it in the static `currentbd` and
 * persists it as JSON in `EB_BIGDATA.EB_DATA`, then answers recommendation queries from it.
 * `BaseInit` runs `init` once; `init` either loads the stored JSON or rebuilds the table. A
 * rebuild groups related rows by related code and day bucket (`RELATED_GROUP`) and reduces each
 * group to one best score per object (`GetObjList`). It then credits every pair of different
 * objects in a group with the lower of their two scores (`AddScore`). `GetResult` and
 * `Base_Result` merge the lists of the requested codes, and `GetPromo` adds promotion scores to
 * such a result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
 
 
using EB_CORE.Transform;
using MibeLix.BigData;
using MibeLix.SqlParse;
namespace MibeLix.BigData
{
    public  class AI
    {

        /// <summary>
        /// Static cache shared by every `AI` instance; it stays null until `BaseInit` runs `init`,
        /// and once set it is never rebuilt unless it is reset to null.
        /// </summary>
        public static BDcache currentbd =null;
        /// <summary>
        /// Origin for the day buckets in `RELATED_GROUP`; `init` overwrites it only on the rebuild
        /// path.
        /// </summary>
        static DateTime start = new DateTime(1970, 1, 1);
        /// <summary>
        /// Bucket width in days for `RELATED_GROUP`; 0 puts all rows of one related code into a
        /// single bucket.
        /// </summary>
        static int division = 0;
      
        /// <summary>
        /// Only the first row of `EB_BIGDATA` is used; every SQL statement and setting it runs
        /// comes from that row's columns.
        /// </summary>
        static void init()
        {

            BDcache bdcache = new BDcache();
            Dictionary<string, List<subitem>> dic = new Dictionary<string, List<subitem>>();
            using (DataAccess dataAccess = new DataAccess())
            {

                DataTable dt = dataAccess.GetTable("select * from EB_BIGDATA");

                if (dt.Rows.Count > 0)
                {

                    string jsonobj = dt.Rows[0]["EB_DATA"].ToString();

                    bdcache.EB_SEARCH_SQL = dt.Rows[0]["EB_SEARCH_SQL"].ToString();

                    // An empty `EB_DATA` triggers a full rebuild from SQL; otherwise the stored
                    // JSON is deserialized and the bucket settings are left untouched.
                    if (string.IsNullOrEmpty(jsonobj))
                    {
                        // `division` and `start` must be set before the grouping below, because
                        // `RELATED_GROUP` reads them as statics.
                        division = Convert.ToInt32(dt.Rows[0]["EB_DIVISION_DAYS"]);



                        DataTable objdt = dataAccess.GetTable(dt.Rows[0]["EB_OBJECT_SQL"].ToString());

                        start = Convert.ToDateTime(dt.Rows[0]["EB_START_DAY"]);

                        for (int i = 0; i < objdt.Rows.Count; i++)
                        {
                            // The first column of each `EB_OBJECT_SQL` row becomes a key;
                            // `Dictionary.Add` throws on a duplicate code, so that query must
                            // return distinct values.
                            dic.Add(objdt.Rows[i][0].ToString(), new List<subitem>());
                        }


                        List<Dictionary<string, object>> list = dataAccess.GetDynamicList(dt.Rows[0]["EB_RELATED_SQL"].ToString());

                        // Rows are grouped in parallel by related code plus day bucket, and each
                        // group keeps one `subitem` per object code; the merging below is
                        // sequential, so `dic` is never touched by two threads.
                        var ls = list.AsParallel().GroupBy(o => RELATED_GROUP(o)).Select(r => new groupitems()
                        {
                            key = r.Key,
                            items = GetObjList(r)
       
                        }).ToList();
                        ls.ForEach(o =>
                        {
                            foreach (var r in o.items)
                            {
                                // `GetObjList` made item codes unique within a group, so this
                                // skips only `r` itself.
                                var data = o.items.Where(k => k.itemcode != r.itemcode);
                                // Objects missing from the `EB_OBJECT_SQL` keys get no list of
                                // their own, but they can still be added as targets inside other
                                // objects' lists.
                                if (dic.Keys.Contains(r.itemcode))
                                {
                                    List<subitem> objs = dic[r.itemcode];
                                    foreach (var sub in data)
                                    {
                                        // For each pair, the lower of the two scores accumulates
                                        // and `counter` counts how many groups paired them; with
                                        // scores 4 and 7 in two groups, the target ends at score 8
                                        // and counter 2.
                                        var target = objs.Where(x => x.itemcode == sub.itemcode).FirstOrDefault();
             
                                        if (target != null)
                                        {
                                            target.score += AI.AddScore(r.score, sub.score);
                                            target.counter += 1;
                                        }
                                        else
                                        {
                                            objs.Add(new subitem() { itemcode = sub.itemcode, score = AI.AddScore(r.score, sub.score), counter = 1 });
                                        }

                                    }
                                }

                            }

                        });




                        bdcache.data = dic;




                        // Storing the JSON makes later `init` calls take the deserialize branch;
                        // the placeholder is `?`, bound from the single parameter.
                        dataAccess.RunQuery("update EB_BIGDATA set EB_DATA = ?", new List<dsParams>() { new dsParams("EB_DATA", Transform.ObjectToJsonString(dic)) });


                    }
                    else
                    {
                        bdcache.data = Transform.JsonToObject<Dictionary<string, List<subitem>>>(jsonobj);
                    }

                }

                // `currentbd` is assigned even when `EB_BIGDATA` has no rows, so `BaseInit` will
                // not try again after that.
                currentbd = bdcache;

            }

        }

        /// <summary>
        /// Collapses one bucket's rows to one entry per `EB_OBJECT_CODE` with the highest `SCORE`;
        /// `decimal.Parse` throws on a non-numeric score, and `counter` stays 0.
        /// </summary>
        public static List<subitem> GetObjList(IEnumerable<Dictionary<string, object>> data)
        {
            return data.GroupBy(o => o["EB_OBJECT_CODE"].ToString()).Select(r =>
                   new subitem()
                   {
                       itemcode = r.Key,

                       score = r.Max(k => decimal.Parse(k["SCORE"].ToString()))

                   }).ToList()
            ;
        }

        /// <summary>
        /// With division 7, a row dated 15 days after `start` gets bucket 15/7 = 2 (integer
        /// division), giving key `code|2`; `EB_DATE` must box a `DateTime` or the cast throws.
        /// </summary>
        public static string RELATED_GROUP(Dictionary<string, object> dic)
        {

            var days = division == 0 ? 0 : ((DateTime)dic["EB_DATE"] - start).Days / division;

            return dic["EB_RELATED_CODE"].ToString() + "|" + days.ToString();

        }

        /// <summary>
        /// Runs `sql` with `Code` bound as parameter `EB_OBJECT_CODE` and returns the first column
        /// of every row as text.
        /// </summary>
        string[] GetSearchCode(string sql, string Code)
        {

            using (DataAccess dataAccess = new DataAccess())
            {

                DataTable dt = dataAccess.GetTable(sql, new List<dsParams>() { new dsParams("EB_OBJECT_CODE", Code) });

                return dt.AsEnumerable().Select(o => o[0].ToString()).ToArray();
 
            }
        }





        /// <summary>
        /// Returns the smaller score, so a pair is worth only as much as its weaker member:
        /// `AddScore(3, 5)` gives 3.
        /// </summary>
        public static decimal AddScore(decimal score1, decimal score2)
        {
            return score1 < score2 ? score1 : score2;
        }

        /// <summary>
        /// The customer's codes come from the cached `EB_SEARCH_SQL`, so `BaseInit` must run first
        /// to fill `currentbd`.
        /// </summary>
        public List<subitem> GetResult(string EB_CUSTOMER_CODE)
        {
            //1.先把表查询出来 BigData.Item
            BaseInit();
            string[] codes = GetSearchCode(currentbd.EB_SEARCH_SQL, EB_CUSTOMER_CODE);

            return Base_Result(currentbd, codes);
        }


        public List<subitem> GetResult(string[] codes)
        {
            BaseInit();
            return Base_Result(currentbd, codes);
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public static void BaseInit()
        {
            if (currentbd == null)
            {
                init();
            }
        }

        /// <summary>
        /// 算法方式
        /// </summary>
        /// <param name="dic"></param>
        /// <param name="codes"></param>
        /// <returns></returns>
        public List<subitem> Base_Result(BDcache cache, string[] codes)
        {

            List<subitem> totalsub = new List<subitem>();

            // Only keys that are in `codes` contribute, and entries pointing back to any requested
            // code are dropped; `totalsub` is locked because `ForAll` appends from several
            // threads.
            cache.data.AsParallel().Where(o => codes.Contains(o.Key)).ForAll(o =>
            {
                var items = o.Value.Where(r => !codes.Contains(r.itemcode)).ToList();
                lock (totalsub)
                {
                    totalsub.AddRange(items);
                }
            });



            // Sums across source codes: with codes A and B, where A lists C(score 2, counter 1)
            // and B lists C(3, 2), the result holds C with score 5 and counter 3; the parallel
            // gathering order can vary, so the order of tied scores is not fixed.
            List<subitem> result = totalsub.GroupBy(g => g.itemcode).Select(i => new subitem()
            {
                itemcode = i.Key,
                counter = i.Sum(s => s.counter),
                score = i.Sum(s => s.score)

            }).OrderByDescending(b => b.score).ToList();

            return result;

        }

        /// <summary>
        /// Changes `result` in place and returns nothing: matched items gain score, and unmatched
        /// promotion items are appended at the end without re-sorting.
        /// </summary>
        public void GetPromo(List<subitem> result)
        {

            // The table has no columns and one empty row; each promotion's compiled condition is
            // evaluated against that row.
            DataTable userdt = new DataTable();
            userdt.Rows.Add(userdt.NewRow());

            // Only promotions whose `EB_START`–`EB_END` range covers the value returned by
            // `SqlParse.GetToday` are loaded.
            DataTable dt = DBHelper.dataaccess.GetTable("select * from EB_BIGDATA_PROMO where EB_START <= " + SqlParse.SqlParse.GetToday() + " and EB_END >= " + SqlParse.SqlParse.GetToday());


            List<promo> promos = new List<promo>();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Each `EB_USER_CONDITION` JSON is turned into an expression by
                // `ORMCommon.makeexp` and compiled, and every code in `EB_ITEM_CODES` receives
                // that row's `EB_SCORE`.
                promos.Add(new promo() { Fun = ORMCommon.makeexp(common.JsonToObj<List<EB_CORE.MemoryCondition>>(dt.Rows[i]["EB_USER_CONDITION"].ToString())).Compile(), items = GetPromoItems(dt.Rows[i]["EB_ITEM_CODES"].ToString(), dt.Rows[i]["EB_SCORE"].ToString()) });
            }

            var query = promos.Where(o => o.Fun.Invoke(userdt.Rows[0])).ToList();

            List<subitem> mid_items = new List<subitem>();
            query.ForEach(o =>
            {
                mid_items.AddRange(o.items);
            });

            // When several matching promotions list the same item, only the highest promotion
            // score is kept.
            var mid_items_query = mid_items.GroupBy(o => o.itemcode).Select(r => new subitem() { itemcode = r.Key, score = r.Max(s => s.score) }).ToList();

            mid_items_query.ForEach(o =>
            {
                var match = result.Where(p => p.itemcode == o.itemcode).FirstOrDefault();
                if (match != null)
                {
                    // The promotion score is weighted by the pair count: counter 3 with promotion
                    // score 2 adds 6.
                    match.score += match.counter * o.score;
                }
                else
                {

                    result.Add(new subitem()
                    {
                        itemcode = o.itemcode,
                        score = o.score,
                        counter = 1

                    });
                }

            });



            //计算出要加的分
        }

        /// <summary>
        /// An empty `codes` string splits into a single empty element, so the method returns an
        /// empty list; `score` is parsed first and must be numeric anyway.
        /// </summary>
        List<subitem> GetPromoItems(string codes, string score)
        {

            List<subitem> items = new List<subitem>();
            decimal scores = decimal.Parse(score);
            string[] codearry = codes.Split('|');
            if (codearry[0] != "")
            {
                foreach (var o in codearry)
                {

                    items.Add(new subitem() { itemcode = o, score = scores });

                }
            }

            return items;

        }



    }

    /// <summary>
    /// 大数据项
    /// </summary>
    public class subitem
    {
 
        /// <summary>
        /// Object code that a score refers to; it is the grouping key in every aggregation.
        /// </summary>
        private string _itemcode;

        public string itemcode
        {
            get { return _itemcode; }
            set { _itemcode = value; }
        }

        /// <summary>
        /// Accumulated score: the sum of pairwise minimums in `init`, summed again across codes in
        /// `Base_Result`.
        /// </summary>
        private decimal _score;

        public decimal score
        {
            get { return _score; }
            set { _score = value; }
        }

        /// <summary>
        /// Number of pair contributions behind `score`; `GetPromo` multiplies promotion scores by
        /// it.
        /// </summary>
        private int _counter;

        public int counter
        {
            get { return _counter; }
            set { _counter = value; }
        }




    }

 
}
