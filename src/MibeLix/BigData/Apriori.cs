/*
 * Mines association rules with Apriori from rows that pair a batch key with an item code, and
 * stores them as EventSet rules. The constructor sets the column keys and thresholds and can split
 * '|'-joined item codes into one row per item. run groups rows into per-batch item lists and
 * counts single items. It then calls GetDeepFrequent, which uses CombieRule to grow the frequent
 * sets level by level into TotalFrequent, and GetSubSet, which turns each frequent set into rules.
 * Load restores a trained instance from the EB_AI_APRIORI table, after which Forecast looks up
 * rules whose antecedent matches a given item list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MibeLix.SqlParse;
using EB_CORE.Transform;

namespace MibeLix.BigData
{
    /// <summary>
    /// 关联分析(apriori)
    /// </summary>
    public class Apriori
    {
        /// <summary>
        /// Rows read through the uppercased Batch_Key and Item_Code, so each dictionary must answer
        /// to those uppercase keys.
        /// </summary>
        List<Dictionary<String, Object>> _Sample;
        /// <summary>
        /// 样本(使用dictionary型态的EB_Item_Code)
        /// </summary>
        public List<Dictionary<String, Object>> Sample
        {
            get { return _Sample; }
            set { _Sample = value; }
        }

        String _Batch_Key;
        public String Batch_Key
        {
            get { return _Batch_Key; }
            set { _Batch_Key = value; }
        }

        String _Item_Code;
        public String Item_Code
        {
            get { return _Item_Code; }
            set { _Item_Code = value; }
        }

        /// <summary>
        /// A fraction of all batches, from 0 to 1, compared with &gt;= against each set's support.
        /// </summary>
        Double _MinSupport;
        /// <summary>
        /// 最小的支持度
        /// </summary>
        public Double MinSupport
        {
            get { return _MinSupport; }
            set { _MinSupport = value; }
        }

        /// <summary>
        /// Compared with &gt;= against each rule's confidence in run.
        /// </summary>
        Double _MinConfidence;
        /// <summary>
        /// 最小的可靠度
        /// </summary>
        public Double MinConfidence
        {
            get { return _MinConfidence; }
            set { _MinConfidence = value; }
        }

        /// <summary>
        /// One list per batch, holding that batch's distinct item codes; support counts are taken
        /// against it.
        /// </summary>
        List<List<String>> _EventList;
        /// <summary>
        /// 事件的集合
        /// </summary>
        public List<List<String>> EventList
        {
            get { return _EventList; }
            set { _EventList = value; }
        }

        /// <summary>
        /// Set to an empty list only in the constructor; GetDeepFrequent appends every level to it,
        /// and run reads all levels from it.
        /// </summary>
        List<FrequentSet> _TotalFrequent;
        /// <summary>
        /// 频繁集组合大集(存于barn当用于cache,持续计算所需)
        /// </summary>
        public List<FrequentSet> TotalFrequent
        {
            get { return _TotalFrequent; }
            set { _TotalFrequent = value; }
        }

        /// <summary>
        /// The number of distinct batches, used as the denominator of support and in lift.
        /// </summary>
        Double _TotalEvent;
        public Double TotalEvent
        {
            get { return _TotalEvent; }
            set { _TotalEvent = value; }
        }

        List<EventSet> _Result;
        /// <summary>
        /// 执行结果
        /// </summary>
        public List<EventSet> Result
        {
            get { return _Result; }
            set { _Result = value; }
        }

        /// <summary>
        /// apriori静态-建构式
        /// </summary>
        /// <param name="EB_APRIORI_ID">由EB_AI_APRIORI而来的ID</param>
        public static Apriori Load(String EB_APRIORI_ID)
        {
            // The ID is quoted through SqlParse.ToText and appended to the query, and only the
            // first row returned is used.
            var dataaccess = DBHelper.dataaccess;
            var dic = dataaccess.GetDynamicList("select * from EB_AI_APRIORI where EB_APRIORI_ID = " + SqlParse.SqlParse.ToText(EB_APRIORI_ID), null).FirstOrDefault();
            if (dic != null)
            {
                // An empty stored result means run was never saved for this ID, so the instance is
                // refused.
                if (String.IsNullOrEmpty(dic["EB_APRIORI_RESULT"] as String))
                    throw new Exception("ID:" + EB_APRIORI_ID + " 的关联分析尚未学习");
                else
                {
                    // Sample stays null here, so a loaded instance can serve Forecast but cannot
                    // run; Result, TotalFrequent, EventList and TotalEvent come back from their
                    // JSON columns.
                    return new Apriori(null, (String)dic["EB_BATCH_KEY"], (String)dic["EB_EVENT_CODE"], Convert.ToDouble(dic["EB_MINSUPPORT"]), Convert.ToDouble(dic["EB_MINCONFIDENCE"]))
                    {
                        Result = Transform.JsonToObject<List<EventSet>>(dic["EB_APRIORI_RESULT"].ToString()),
                        TotalFrequent = Transform.JsonToObject<List<FrequentSet>>(dic["EB_TOTAL_FREQUENT"].ToString()),
                        EventList = Transform.JsonToObject<List<List<String>>>(dic["EB_EVENT_LIST"].ToString()),
                        TotalEvent = Convert.ToDouble(dic["EB_EVENT_COUNT"])
                    };
                }
            }
            else
                throw new Exception("ID:" + EB_APRIORI_ID + " 的关联分析结果不存在");
        }

        /// <summary>
        /// 使用同一个实例依实际商品营收预估可推荐商品
        /// </summary>
        /// <param name="ItemList">商品编码清单</param>
        /// <param name="TakeRows">取出前e笔</param>
        public List<EventSet> Forecast(List<String> ItemList, int TakeRows = 1)
        {
            // Matches by set, ignoring order: ItemList ["B","A"] matches a rule whose EventA is
            // ["A","B"], but not one whose EventA is ["A"]. Ties in confidence keep Result's
            // order.
            return Result.Where(o => o.EventA.Count == ItemList.Count && o.EventA.All(r => ItemList.Contains(r))).OrderByDescending(o => o.confidence).Take(TakeRows).ToList();
        }

        /// <summary>
        /// 关联分析实例
        /// </summary>
        /// <param name="_Sample">样本</param>
        /// <param name="_Batch_Key">对照批次ID的字段key</param>
        /// <param name="_Item_Code">对照商品编码的字段key</param>
        /// <param name="_MinSupport">最小的支持度</param>
        /// <param name="_MinConfidence">最小的可靠度</param>
        /// <param name="SampleMode">样本资料格式(EBDataSet[在MibeLix.EBDataSet.dll预设建构Sample,会对itemcode做split('|')插入Dictionary]/Default)</param>
        public Apriori(List<Dictionary<String, Object>> _Sample, String _Batch_Key, String _Item_Code, Double _MinSupport, Double _MinConfidence, String SampleMode = "Default")
        {
            // The keys are uppercased before use, so sample lookups use the uppercase form.
            Batch_Key = _Batch_Key.ToUpper();
            Item_Code = _Item_Code.ToUpper();
            MinSupport = _MinSupport;
            MinConfidence = _MinConfidence;
            TotalFrequent = new List<FrequentSet>();
            // Default mode keeps the caller's list as is; any other mode builds new rows with one
            // item each.
            if (SampleMode == "Default")
                Sample = _Sample;
            else
            {
                var dic = new List<Dictionary<string, object>>();
                _Sample.ForEach(o =>
                {//o=Item_Code
                    // A code such as "A|B||C" yields the rows A, B and C under the same batch
                    // value, and the empty piece is skipped.
                    var aryITEM_CODE = o[Item_Code].ToString().Split('|');
                    String ic;
                    Dictionary<string, object> tmpDic;
                    for (int i = 0; i < aryITEM_CODE.Length; i++)
                    {
                        ic = aryITEM_CODE[i];
                        if (!String.IsNullOrEmpty(ic))
                        {
                            tmpDic = new Dictionary<string, object>();
                            tmpDic.Add(Batch_Key, o[Batch_Key].ToString());
                            tmpDic.Add(Item_Code, ic);
                            dic.Add(tmpDic);
                        }
                    }
                });
                this.Sample = dic;
            }
        }

        /// <summary>
        /// 执行apriori的算法
        /// </summary>
        public List<EventSet> run()
        {
            // Rows are grouped by batch, and each batch keeps its distinct items, so an item
            // repeated in a batch counts once.
            this.EventList = this.Sample.GroupBy(o => (String)o[this.Batch_Key])
                .Select(r => r.GroupBy(n => (String)n[this.Item_Code]).Select(s => s.Key).ToList()).ToList();//分组成每个购物清单

            this.TotalEvent = Convert.ToDouble(this.EventList.Count);
            // Each item's count is the number of distinct batches holding it; for example, 3 of 4
            // batches gives support 0.75.
            var L1Frequent = this.Sample.GroupBy(o => (String)o[this.Item_Code])
                .Select(r =>
                {
                    var setCount = r.GroupBy(n => (String)n[this.Batch_Key]).Select(s => s.Key).Count();
                    return new FrequentSet()//第一轮所有单体的出现率
                    {
                        ItemNameSet = new List<String>() { r.Key },
                        SetCount = setCount,
                        support = Convert.ToDouble(setCount) / this.TotalEvent,
                    };
                }).ToList();

            // Only single items that reach MinSupport seed the level search. The return value is
            // ignored, because every level is read back from TotalFrequent.
            GetDeepFrequent(L1Frequent.Where(o => o.support >= this.MinSupport).ToList());//产生频繁集组合(已过滤支持度)

            List<EventSet> rules = new List<EventSet>();
            //每层的频繁集都产生关联，前项取该频繁集的全部真子集
            this.TotalFrequent.AsParallel().ForAll(o => GetSubSet(this.TotalFrequent.Where(r => r.ItemNameSet.Count < o.ItemNameSet.Count && r.ItemNameSet.All(n => o.ItemNameSet.Contains(n))).ToList(), o, rules));//计算可靠度
            // GetSubSet emits the same rule more than once, so rules are keyed by the joined full
            // set and antecedent and one is kept per key. Result's order follows the completion
            // order of the parallel work.
            this.Result = rules.Where(o => o.confidence >= this.MinConfidence).GroupBy(o => string.Join("|", o.Frequent) + ">" + string.Join("|", o.EventA)).Select(g => g.First()).ToList();//过滤可靠度，去掉重复的关联

            return this.Result;
        }

        /// <summary>
        /// 不断产生频繁项目集(带入第一轮)
        /// </summary>
        /// <param name="Frequent">频繁组合</param>
        public List<FrequentSet> GetDeepFrequent(List<FrequentSet> Frequent)
        {//1.通过两两排列后差集数=1可合并为下一频繁项目集合,新频繁集合自然带入下一轮,直到无法合并
            // Each call receives one level of sets that all have the same size k. It records them
            // and builds the level of size k+1.
            List<FrequentSet> NewFrequent = new List<FrequentSet>();
            this.TotalFrequent.AddRange(Frequent);
            for (int i = 0; i < Frequent.Count; i++)
            {
                if (i < Frequent.Count - 1)
                {
                    for (int j = i + 1; j < Frequent.Count; j++)
                    {
                        var currentset = common.ObjDeepClone(Frequent[i].ItemNameSet);
                        // Two k-sets differ by exactly one item when they share k-1 items; for
                        // example, {A,B} and {A,C} give {B} and merge into {A,B,C}.
                        if (currentset.Except(Frequent[j].ItemNameSet).ToList().Count == 1)//与当前频繁项目比较差集是否=1
                        {
                            currentset = currentset.Union(Frequent[j].ItemNameSet).ToList();
                            // Sets in NewFrequent have the same size as currentset, so containment
                            // here means the same set already exists, and that set is skipped.
                            if (!NewFrequent.Exists(o => o.ItemNameSet.All(n => currentset.Contains(n))))
                                if (CombieRule(currentset, Frequent))
                                {
                                    // The count is the number of batches that hold every item of
                                    // the candidate.
                                    var setCount = this.EventList.Where(o => currentset.All(t => o.Any(b => b == t))).Count();
                                    NewFrequent.Add(new FrequentSet()
                                    {
                                        ItemNameSet = currentset,
                                        SetCount = setCount,
                                        support = Convert.ToDouble(setCount) / this.TotalEvent,
                                        ChildrenFrequent = new List<FrequentSet>() { Frequent[i], Frequent[j] }
                                    });
                                }
                        }
                    }
                }
            }

            // The candidates are filtered by support only after all of them are built. Recursion
            // stops when a level keeps nothing, and that call returns the previous level.
            NewFrequent = NewFrequent.Where(o => o.support >= this.MinSupport).ToList();
            if (NewFrequent.Count() > 0)
                return GetDeepFrequent(NewFrequent);
            else
                return Frequent;
        }
        /// <summary>
        /// 进行合并规则，除了当前频繁集，其他所有频繁集的商品都比对
        /// </summary>
        /// <param name="TrySet">当前频繁集</param>
        /// <param name="Frequent">所有频繁集清单</param>
        /// <returns>没有TrySet的子集在所有频繁集</returns>
        public static Boolean CombieRule(List<String> TrySet, List<FrequentSet> Frequent)
        {
            // Builds every subset of TrySet with one item removed, from bitmasks with Count-1 bits
            // set; for {A,B,C}, the masks 3, 5 and 6 give {A,B}, {A,C} and {B,C}.
            var keyList = Enumerable.Range(0, 1 << TrySet.Count)//计算出所有满足情况的2的次方结果集
                .Where(n => Convert.ToString(n, 2).Count(c => c == '1') == TrySet.Count - 1)
                .Select(o => Enumerable.Range(0, TrySet.Count).Where(r => (o & (1 << r)) != 0).Select(n => TrySet[n]).ToList()//求得对应的商品 
                ).ToList();
            // Frequent holds one level, so its sets that lie inside TrySet are the frequent
            // one-smaller subsets.
            var FrequentList = Frequent.Where(o => o.ItemNameSet.All(n => TrySet.Contains(n))).ToList().Select(r => r.ItemNameSet).ToList();//获取所有包含TrySet的商品并抽出商品列
            // Only the counts are compared. A candidate passes when every one-smaller subset
            // appears in the level, which relies on Frequent holding no duplicate sets.
            if (keyList.Count() == FrequentList.Count())//所有频繁集子集都包含在TrySet的集合数即为正确
                return true;
            else
                return false;
        }
        /// <summary>
        /// 产生子关联(带入最顶层的频繁组合)
        /// </summary>
        /// <param name="Frequent">某频繁组合组合</param>
        /// <param name="EventList">使用此频繁组合悬殊出来所有的参与事件</param>
        /// <param name="RootFrequent">最原始的频繁组合</param>
        public void GetSubSet(List<FrequentSet> Frequent, FrequentSet RootFrequent, List<EventSet> EventList)
        {
            if (Frequent != null)
                Frequent.ForEach(o =>
                {
                    // Each subset o is an antecedent A of the root set. Confidence is
                    // count(root)/count(A); for example, 4 batches with {A,B} and 5 with {A} give
                    // 0.8.
                    var frequentCount = Convert.ToDouble(RootFrequent.SetCount);
                    var eventACount = Convert.ToDouble(o.SetCount);
                    var EventB_li = RootFrequent.ItemNameSet.Except(o.ItemNameSet).ToList();//出去频繁集的item剩下的项目产生关联

                    // The consequent B is the root minus A, looked up as the TotalFrequent set of
                    // the same size whose items are all in B. Its SetCount feeds lift, so B must
                    // be present.
                    var EventB = this.TotalFrequent.Where(r => r.ItemNameSet.Count == EventB_li.Count && r.ItemNameSet.All(n => EventB_li.Contains(n))).FirstOrDefault();//取出事件B的对象

                    // Called from parallel work in run, so additions to the shared list are
                    // serialized. Lift is count(root)×TotalEvent/(count(A)×count(B)); for example,
                    // 4×10/(5×8) = 1.0.
                    lock (EventList)
                        EventList.Add(new EventSet()
                        {
                            Frequent = RootFrequent.ItemNameSet,//频繁项目
                            EventA = o.ItemNameSet,
                            EventB = EventB_li,
                            EventA_Count = eventACount,
                            Frequent_Count = frequentCount,
                            confidence = frequentCount / eventACount,
                            support = RootFrequent.support,
                            lift = frequentCount * this.TotalEvent / (eventACount * EventB.SetCount)
                        });
                    // The children are the two sets merged to form o, which are also subsets of
                    // the root. Recursing re-emits rules already produced, and run removes these
                    // repeats; single-item sets have null children and stop the recursion.
                    if (o.ChildrenFrequent != null)//有父关联继续寻找
                        this.GetSubSet(o.ChildrenFrequent, RootFrequent, EventList);
                });
        }
    }


    /// <summary>
    /// 关联采样的频繁结合
    /// </summary>
    public class FrequentSet
    {
        /// <summary>
        /// The items of the set; for merged sets, the first parent's order followed by the added
        /// item.
        /// </summary>
        List<String> _ItemNameSet;
        /// <summary>
        /// 所有项目名称
        /// </summary>
        public List<String> ItemNameSet
        {
            get { return _ItemNameSet; }
            set { _ItemNameSet = value; }
        }

        Double _support;
        /// <summary>
        /// 支持度
        /// </summary>
        public Double support
        {
            get { return _support; }
            set { _support = value; }
        }

        Double _confidence;
        /// <summary>
        /// 可靠度(成功率)
        /// </summary>
        public Double confidence
        {
            get { return _confidence; }
            set { _confidence = value; }
        }

        /// <summary>
        /// The number of batches that hold every item of the set.
        /// </summary>
        int _SetCount;
        /// <summary>
        /// 筆数
        /// </summary>
        public int SetCount
        {
            get { return _SetCount; }
            set { _SetCount = value; }
        }

        /// <summary>
        /// The two one-smaller sets merged to form this one, or null for single-item sets.
        /// </summary>
        List<FrequentSet> _ChildrenFrequent;
        /// <summary>
        /// 子频繁集
        /// </summary>
        public List<FrequentSet> ChildrenFrequent
        {
            get { return _ChildrenFrequent; }
            set { _ChildrenFrequent = value; }
        }
    }
    /// <summary>
    /// 关联分析的事件
    /// </summary>
    public class EventSet
    {
        List<String> _EventA;
        /// <summary>
        /// 事件A
        /// </summary>
        public List<String> EventA
        {
            get { return _EventA; }
            set { _EventA = value; }
        }

        List<String> _EventB;
        /// <summary>
        /// 事件B
        /// </summary>
        public List<String> EventB
        {
            get { return _EventB; }
            set { _EventB = value; }
        }

        /// <summary>
        /// The full frequent set the rule was split from; EventA and EventB together make it up.
        /// </summary>
        List<String> _Frequent;
        public List<String> Frequent
        {
            get { return _Frequent; }
            set { _Frequent = value; }
        }

        /// <summary>
        /// The number of batches holding EventA, the confidence denominator.
        /// </summary>
        Double _EventA_Count;
        public Double EventA_Count
        {
            get { return _EventA_Count; }
            set { _EventA_Count = value; }
        }

        /// <summary>
        /// The number of batches holding the full set.
        /// </summary>
        Double _Frequent_Count;
        public Double Frequent_Count
        {
            get { return _Frequent_Count; }
            set { _Frequent_Count = value; }
        }

        /// <summary>
        /// 信赖度(可靠度)
        /// </summary>
        Double _confidence;
        public Double confidence
        {
            get { return _confidence; }
            set { _confidence = value; }
        }

        /// <summary>
        /// Copied from the full set's support, not from EventA's.
        /// </summary>
        Double _support;
        public Double support
        {
            get { return _support; }
            set { _support = value; }
        }

        /// <summary>
        /// Values above 1 mean A and B occur together more often than their separate counts would
        /// predict.
        /// </summary>
        Double _lift;
        public Double lift
        {
            get { return _lift; }
            set { _lift = value; }
        }
    }
}
