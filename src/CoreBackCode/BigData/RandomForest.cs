/*
 * Trains and applies a forest of multiway decision trees over rows held as string-keyed
 * dictionaries, either classifying a string target or regressing a numeric one (ForecastType 0 or
 * 1). The constructor holds out a random share of rows as out-of-bag data and derives features
 * from the first row: string columns branch on each distinct value, and numeric columns branch on
 * intervals found by Discretization. BuildTree grows each tree on a fresh random subsample, with
 * NodeDivisionC45 and CreateNode calling each other until a branch stops. It then scores trees and
 * features against the held-out rows and keeps the best trees. Load restores a trained forest from
 * the database, after which Forecast and ProbabilityForecast gather votes from every kept tree.
 */
using MibeLix.SqlParse;
using EB_CORE.Transform;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using EB_CORE;
namespace MibeLix.BigData
{
    /// <summary>
    /// 随机森林算法
    /// 1.随机决策树的生成
    /// 2.从样本集中用Bootstap采样选出n个样本
    /// 3.从所有属性中随机选择k个属性，从k个属性中选择最佳分割的属性作为节点创建分类树
    /// 4.重复2，3步骤  m次，生成n颗决策树
    /// 5.做分类预测时，n个模型投票产生一个预测值（效果最多的），获得最后结果
    /// </summary>
    public class RandomForest
    {
        #region 属性
        /// <summary>
        /// 特征占比
        /// </summary>
        public double CandidateCount { get; set; }
        /// <summary>
        /// 需要生成的树的数量
        /// </summary>
        public int TreeCount { get; set; }
        /// <summary>
        /// 迭代包外数据
        /// </summary>
        public List<Dictionary<string, object>> OutOfBag { get; set; }
        /// <summary>
        /// 迭代用的抽样袋外数据的袋外率
        /// </summary>
        public double OutBagPercent = 0.2;
        //每个线程一个随机数生成器，种子取自同一个生成器，连续创建也不会重复
        static readonly Random seed = new Random();
        /// <summary>
        /// System.Random is not safe to share across threads, and the parallel ForAll loops in
        /// BuildTree draw numbers concurrently, so each thread lazily gets its own generator. The
        /// lock serialises reads from the shared seed generator so that two threads starting
        /// together still get different seeds.
        /// </summary>
        static readonly System.Threading.ThreadLocal<Random> random = new System.Threading.ThreadLocal<Random>(() =>
        {
            lock (seed)
            {
                return new Random(seed.Next());
            }
        });
        /// <summary>
        /// 抽样后从抽取样本中采样的数据集
        /// </summary>
        List<Dictionary<string, object>> Sample { get; set; }
        /// <summary>
        /// 所有特征
        /// </summary>
        public List<Feature> Features { get; set; }

        /// <summary>
        /// 预测特征
        /// </summary>
        public string ForecastFeature { get; set; }
        /// <summary>
        /// 预测特征类型，0分类，1回归
        /// </summary>
        public int ForecastType { get; set; }
        /// <summary>
        /// 生成的树信息
        /// </summary>
        public List<tree> tree_li { get; set; }
        /// <summary>
        /// 袋外数据处理后
        /// </summary>
        public List<OOBValue> oobvalue_li { get; set; }
        /// <summary>
        /// 准确率／置信度
        /// </summary>
        public double Accuracy { get; set; }
        /// <summary>
        /// SQL 集
        /// </summary>
        public List<Dictionary<string, object>> SqlInfoList { get; set; }
        #endregion

        #region 公共方法
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="_Sample"></param>
        /// <param name="_ForecastFeature">预测特征</param>
        /// <param name="_ForecastType">预测类型</param>
        /// <param name="_TreeCount">需要创建的数量</param>
        public RandomForest(List<Dictionary<string, object>> _Sample, string _ForecastFeature, int _ForecastType, int _TreeCount = 10)
        {
            #region 样本数据处理
            // Roughly OutBagPercent of the rows (20% by default) are removed at random and kept
            // apart for out-of-bag scoring, and the rest become the training sample. Because
            // OutBagPercent is a field initialiser, it already holds its value when this runs.
            var item = DataExtraction(_Sample);     //抽取
            OutOfBag = item.ExtractedData;          //超出数据
            Sample = item.RemainingData;            //补集 训练集

            ForecastFeature = _ForecastFeature;       //预测特征
            ForecastType = _ForecastType;      //预测类型
            TreeCount = _TreeCount;                  //需要生成的数量
            // The number of trees to grow is set equal to the number to keep, so BuildTree's
            // Take(TreeCount) keeps every tree unless CandidateCount is changed afterwards.
            CandidateCount = _TreeCount;             //特征数量比率，减少部分特征
            // ForecastFeature must be assigned before this call, because GroupFeatures skips the
            // column whose key equals it, so the target never becomes a splitting feature.
            Features = GroupFeatures(Sample);       //特征分组
            #endregion
        }

        public RandomForest()
        { }

        /// <summary>
        /// 加载随机森林对象
        /// </summary>
        /// <param name="EB_RF_ID"></param>
        /// <returns></returns>
        public static RandomForest Load(string EB_RF_ID)
        {
            // FirstOrDefault yields null when no row has this id, which leads to the "does not
            // exist" exception below. The SQL list is read either way.
            var RF = DBHelper.dataaccess.GetDynamicList(@"select * from EB_AI_RF where EB_RF_ID = " + SqlParse.SqlParse.ToText(EB_RF_ID)).FirstOrDefault();

            var EB_AI_RF_SQL_li = DBHelper.dataaccess.GetDynamicList(@"select EB_RF_SQL_ID,EB_RF_SQL_DESC,EB_FIELDS from EB_AI_RF_SQL where EB_RF_ID = " + SqlParse.SqlParse.ToText(EB_RF_ID));

            if (RF != null)
            {
                // A row whose tree data is empty has been registered but never trained, so it
                // cannot predict.
                if (string.IsNullOrEmpty(RF["EB_RF_DATA"] as string))
                {
                    throw new Exception("ID:" + EB_RF_ID + " 的随机森林尚未学习");
                }

                // Only what prediction and reporting need is restored: features, trees, feature
                // importances, accuracy, target name and type, and the stored sample. OutOfBag,
                // TreeCount and CandidateCount stay at their defaults.
                RandomForest result = new RandomForest()
                {

                    Accuracy = Convert.ToDouble(RF["EB_ACCURACY"]),
                    Features = Transform.JsonToObject<List<Feature>>(RF["EB_FEATURES"].ToString()),
                    Sample = Transform.JsonToObject<List<Dictionary<string, object>>>(RF["EB_SAMPLE_DATA"].ToString()),
                    oobvalue_li = Transform.JsonToObject<List<OOBValue>>(RF["EB_OOBVALUE"].ToString()),
                    tree_li = Transform.JsonToObject<List<tree>>(RF["EB_RF_DATA"].ToString()),
                    ForecastFeature = RF["EB_FORECASTFEATURE"].ToString(),
                    ForecastType = Convert.ToInt32(RF["EB_FORECASTFEATURE_TYPE"]),
                    SqlInfoList = EB_AI_RF_SQL_li
                };
                return result;
            }
            else
            {
                throw new Exception("ID:" + EB_RF_ID + " 的随机森林结果不存在");
            }


        }


        /// <summary>
        /// 读取对象基础信息
        /// </summary>
        /// <returns></returns>
        public RandomForest GetForest()
        {
            // Trees exist only after BuildTree or Load, so calling this before either throws.
            if (tree_li == null)
            {
                throw new Exception("当前森林为空，请重新创建森林！");
            }

            // The copy carries settings and results but not Sample, OutOfBag or SqlInfoList. Its
            // list properties point at the same list objects as this instance, so changing one of
            // those lists changes both.
            RandomForest rf = new RandomForest();


            rf.Accuracy = Accuracy;
            rf.CandidateCount = CandidateCount;
            rf.TreeCount = TreeCount;
            rf.Features = Features;
            rf.ForecastFeature = ForecastFeature;
            rf.ForecastType = ForecastType;
            rf.tree_li = tree_li;
            rf.oobvalue_li = oobvalue_li;
            return rf;
        }

        /// <summary>
        /// 构造树
        /// </summary>
        public void BuildTree()
        {
            var treeli = new List<tree>();

            // CandidateCount is a double, so the loop creates ceil(CandidateCount) trees. For
            // example, 10.0 gives ids "0" to "9".
            for (int i = 0; i < CandidateCount; i++)
            {
                tree itemtree = new tree();
                itemtree.treeid = i.ToString();
                treeli.Add(itemtree);
            }
            // Each tree is grown independently and in parallel on its own random subset of Sample.
            // This is sampling without replacement: about 80% of Sample with the default
            // OutBagPercent. Every tree may use every feature.
            System.Linq.ParallelEnumerable.ForAll(treeli.AsParallel(), o =>
            {
                var item = DataExtraction(Sample); //重新随机抽样
                o.nodes = NodeDivisionC45(item.RemainingData, Features);
            });



            var dy_li = new List<object>(); //包外数据
            //计算每个特征的包外数据
            System.Linq.ParallelEnumerable.ForAll(Features.AsParallel(), f =>
            {
                // A JSON round trip gives each feature its own copy of the out-of-bag rows, so
                // that the noise added for one feature does not leak into OutOfBag or into another
                // feature's copy.
                var randomlist = Transform.JsonToObject<List<Dictionary<string, object>>>(Transform.ObjectToJsonString(OutOfBag)); // 深度拷贝OutOfBag
                if (f.FeatureValues.Count > 1)
                {
                    if (f.FeatureType == 0)
                    {
                        // For a string feature, each row's value is replaced by a randomly chosen
                        // different value of that feature. This is possible because the branch
                        // only runs when there are at least two values.
                        randomlist.ForEach(o =>
                        {
                            //删除当前随机删除的值
                            var otherValues = f.FeatureValues.Where(r => (r.ValueDesci) != o[f.FeatureName].ToString()).ToList();
                            var rnd = random.Value;
                            //列添加随机的值
                            o[f.FeatureName] = otherValues[rnd.Next(0, otherValues.Count)].ValueDesci;

                        });
                    }
                    else
                    {

                        randomlist.ForEach(o =>
                        {
                            var rnd = random.Value;
                            // For a numeric feature, each value v is shifted up by a random whole
                            // number from 1 to |v| rounded. For example, v = 5 gains 1 to 5, while
                            // v = 0 or 0.4 always gains exactly 1, since Next(1, 1) returns 1.
                            o[f.FeatureName] = Convert.ToDouble(o[f.FeatureName]) + rnd.Next(1, Math.Abs(Convert.ToInt32(o[f.FeatureName])) + 1);
                        });
                    }
                }
                lock (dy_li)
                {
                    // Each entry pairs a feature name with its noisy copy of the out-of-bag rows.
                    // Features whose value list has one element still get an entry, holding an
                    // unchanged copy.
                    dy_li.Add(new { FeatureName = f.FeatureName, NoiceBag = randomlist });
                }
            });

            //判断每颗决策树生成后袋外数据预测的准确度
            var oob_li = new List<Dictionary<string, object>>();
            // Each tree's error on the clean out-of-bag rows is its baseline. The change in error
            // on each feature's noisy copy measures how much that tree relies on that feature.
            System.Linq.ParallelEnumerable.ForAll(treeli.AsParallel(), t =>
            {

                var value = ErrOOB(t, OutOfBag);

                t.accuracy = value; //测试准确度保存到每颗树
                //记录 当前每个列 当前树返回准确度
                var ov = new Dictionary<string, object>();
                dy_li.ForEach(o =>
                {
                    // The importance for one tree and feature is the absolute change in error. For
                    // example, 4 misclassified rows on clean data and 9 on the noisy copy give 5.
                    ov.Add(((dynamic)o).FeatureName, Math.Abs(ErrOOB(t, ((dynamic)o).NoiceBag) - value));

                });
                lock (oob_li)
                {
                    oob_li.Add(ov);
                }

            });


            //提取特征带来的百分点
            var ov_li = new List<OOBValue>();
            // Every per-tree dictionary holds one entry per feature, because dy_li holds one entry
            // per feature, so a feature's total importance is the sum across trees.
            Features.ForEach(f =>
            {
                ov_li.Add(new OOBValue()
                {
                    FeatureName = f.FeatureName,

                    Value = oob_li.Sum(o => Convert.ToDouble(o[f.FeatureName])) //求特征和
                });
            });
            // Ratio is each feature's share of the summed importance as a percentage with two
            // decimals. For example, values 3 and 1 give 75 and 25. When every value is 0, every
            // ratio is 0 instead of dividing by zero.
            var SumFeatureOOB = ov_li.Sum(o => o.Value); //求所有特征和
            //计算特征和百分比
            ov_li.ForEach(o =>

              o.Ratio = Math.Abs(Math.Round(SumFeatureOOB == 0 ? 0 : ((o.Value / SumFeatureOOB) * 100), 2))
            );

            // The tree's accuracy field holds an error (miscount or absolute error), so sorting
            // ascending keeps the TreeCount trees with the lowest error.
            tree_li = treeli.OrderBy(o => o.accuracy).Take(TreeCount).ToList(); //提取前N颗树
            oobvalue_li = ov_li.OrderByDescending(o => o.Value).ToList();       //排序


            //计算置信度
            if (ForecastType == 0)
            {
                // For classification, confidence is the mean per-tree share of correctly predicted
                // out-of-bag rows, as a percentage. For example, 5 errors on 50 rows gives 90.
                Accuracy = Math.Round(tree_li.Average(o => (OutOfBag.Count - o.accuracy) / OutOfBag.Count) * 100, 2);
            }
            else
            {
                // For regression, the figure is the mean absolute error per out-of-bag row,
                // averaged over the kept trees and rounded to two decimals, so here lower is
                // better.
                Accuracy = Math.Round(tree_li.Average(o => (o.accuracy / OutOfBag.Count)), 2);
            }
        }

        /// <summary>
        /// 根据包外数据判断结果
        /// </summary>
        /// <param name="t">树</param>
        /// <param name="Data">样本</param>
        /// <returns></returns>
        public double ErrOOB(tree t, List<Dictionary<string, object>> Data)
        {
            double value = 0;
            // The result is the tree's total error over Data, counted as misclassified rows for
            // classification and as summed absolute deviation for regression.
            Data.ForEach(o =>
            {
                var fv = t.Forecast(o);
                if (ForecastType == 0)
                {
                    if (fv == null)
                    {
                        value++;
                    }
                    else
                    {
                        // Values are compared as strings, so a prediction and an actual value
                        // match only when their text forms are identical.
                        if (fv.ToString() != o[this.ForecastFeature].ToString())
                        {
                            value++;
                        }
                    }

                }
                else
                {
                    //回归预测
                    if (fv == null)
                    {
                        // A tree that cannot place the row is scored as if it predicted 0. For
                        // example, an actual value of -7 adds 7.
                        value += Math.Abs(Convert.ToDouble(o[this.ForecastFeature]));
                    }
                    else
                    {
                        value += Math.Abs(Convert.ToDouble(fv) - Convert.ToDouble(o[ForecastFeature]));
                    }
                }
            });
            return value;
        }

        /// <summary>
        /// 预测结果
        /// </summary>
        /// <param name="obj"></param>
        /// <returns>预测值</returns>
        public object Forecast(Dictionary<string, object> obj)
        {
            // Type checking happens before missing features are filled in, so only the values
            // supplied by the caller are checked.
            CheckSample(obj);
            var Result_li = new List<dynamic>();

            Features.ForEach(o =>
            {
                // Features the caller left out are filled with random values so that every tree
                // can follow some branch. The filling is done directly in the caller's dictionary.
                if (o.F_MType == MType.num)
                {
                    if (Enumerable.Contains(obj.Keys, o.FeatureName) == false)
                    {
                        var rnd = random.Value;
                        // The random fill is a whole number from FeatureMin rounded up to, but not
                        // including, FeatureMax rounded. For example, a range of 2.0 to 6.0 gives
                        // 2, 3, 4 or 5. Supplied numeric values are converted to double so that
                        // they compare like the training data.
                        var value = rnd.Next(Convert.ToInt32(o.FeatureMin), Convert.ToInt32(o.FeatureMax));
                        obj.Add(o.FeatureName, Convert.ToDouble(value));
                    }
                    else
                    {
                        obj[o.FeatureName] = Convert.ToDouble(obj[o.FeatureName]);
                    }

                }
                else
                {
                    //忽略不参与预测的列
                    if (Enumerable.Contains(obj.Keys, o.FeatureName) == false)
                    {
                        var rnd = random.Value;
                        var value = rnd.Next(o.FeatureValues.Count);
                        // A missing string feature gets one of its known values, chosen uniformly.
                        obj.Add(o.FeatureName, o.FeatureValues[value].ValueDesci);
                    }

                }
            });

            // Every kept tree votes. A tree whose branches match none of the row's values returns
            // null.
            tree_li.ForEach(o =>
            {
                Result_li.Add(o.Forecast(obj));
            });
            //未能判断的树（返回null）不参与投票与平均
            Result_li.RemoveAll(o => o == null);

            if (ForecastType == 0)
            {
                // The majority value wins. On a tie, the value whose first vote came earliest
                // wins, because GroupBy keeps first-appearance order and OrderByDescending is
                // stable. If there are no votes, the result is null.
                return Result_li.GroupBy(o => o as string).Select(r => new { key = r.Key, count = r.Count() }).OrderByDescending(k => k.count).FirstOrDefault()?.key;
            }
            else
            {
                if (Result_li.Count == 0)
                {
                    return null;
                }
                // Regression returns the plain mean of the non-null tree predictions.
                return Result_li.Average(o => (double)o);
            }


        }

        /// <summary>
        /// 预测结果，支持概率结果，暂不支持回归预测
        /// </summary>
        /// <param name="obj"></param>
        /// <returns>预测值</returns>
        public List<ProbabilityResult> ProbabilityForecast(Dictionary<string, object> obj)
        {
            // Unlike Forecast, this method does not fill in missing features, so trees that cannot
            // place the row simply drop out of the vote.
            CheckSample(obj);
            if (ForecastType == 0)
            {

                var Result_li = new List<object>();
                tree_li.ForEach(o =>
                {
                    Result_li.Add(o.Forecast(obj));
                });
                Result_li.RemoveAll(o => o == null);

                // Each distinct prediction's share of the non-null votes, as a percentage with two
                // decimals. For example, 7 votes for "A" and 3 for "B" give 70 and 30. If every
                // tree returns null, the list is empty.
                return Result_li.GroupBy(o => o as string).Select(r => new ProbabilityResult { Value = r.Key, Probability = Math.Round((r.Count() / (double)(Result_li.Count)) * 100, 2) }).OrderByDescending(k => k.Probability).ToList();
            }
            else
            {
                throw new Exception("回归预测不支持概率结果");
            }
        }


        #endregion

        #region 内部方法

        #region 过程


        /// <summary>
        /// 属性分割
        /// </summary>
        /// <param name="Sample"></param>
        /// <param name="Feature"></param>
        /// <param name="TargetFeature"></param>
        public void NodeDivisionCart(List<Dictionary<string, object>> Sample, Feature Feature, string TargetFeature)
        {

            Feature.FeatureValues.ForEach(o =>
            {
                var SampleTrue = Sample.Where(r => ((string)r[Feature.FeatureName]) == o.ValueDesci).ToList();
                var SampleFalse = Sample.Where(r => ((string)r[Feature.FeatureName]) != o.ValueDesci).ToList();

                var dvTrue = SampleTrue.GroupBy(r => (string)r[TargetFeature]).Select(r => new DivisionSet { FeatureValue = r.Key, ValueCount = r.Count() }).ToList();
                var dvFalse = SampleFalse.GroupBy(r => (string)r[TargetFeature]).Select(r => new DivisionSet { FeatureValue = r.Key, ValueCount = r.Count() }).ToList();

            });
        }
        /// <summary>
        /// 创建新节点
        /// </summary>
        /// <param name="FeatrueName">选择特征元素名称</param>
        /// <param name="CurrentSample">当前样本</param>
        /// <param name="md_li">当前路径条件</param>
        /// <param name="CurrentFeatures">剩余特征数</param>
        /// <returns></returns>
        public treenode CreateNode(string FeatrueName, List<Dictionary<string, object>> CurrentSample, List<EB_CORE.MemoryCondition> md_li, List<Feature> CurrentFeatures)
        {
            // Condition is the branch test that led to this node. Prediction later follows nodes
            // whose conditions match the row.
            var node = new treenode()
            {
                Condition = md_li,
                FeatureName = FeatrueName,
            };
            if (ForecastType == 0)
            {

                //分类树
                var Result = CurrentSample.
                    Select(o => o[ForecastFeature].ToString()).
                    GroupBy(r => r).
                    Select(r => new { key = r.Key, count = r.Count() }).
                    OrderByDescending(k => k.count).ToList();

                // The node predicts the majority target value of its rows. The caller only passes
                // non-empty samples, so FirstOrDefault is never null here.
                node.ForecastValue = Result.FirstOrDefault().key;

                // A node stops splitting when its rows share one target value, or when no features
                // remain on this path. Otherwise it splits again on the remaining features.
                if (Result.Count == 1)
                {
                    node.IsLeaf = true;
                }
                else
                {
                    if (CurrentFeatures.Count == 0)                 //判断必须没有其他特征了
                    {
                        node.IsLeaf = true;
                    }
                    else
                    {
                        node.IsLeaf = false;
                        node.ChildrenNodes = NodeDivisionC45(CurrentSample, CurrentFeatures);

                    }
                }

            }
            else
            {
                //回归树
                if (CurrentSample.Count == 1)
                {
                    // A single row cannot be split further, so its own target value becomes the
                    // prediction.
                    node.IsLeaf = true;
                    node.ForecastValue = Convert.ToDouble(CurrentSample[0][ForecastFeature].ToString());
                }
                else
                {
                    // Every internal regression node keeps its rows' mean as a fallback
                    // prediction. It becomes a leaf only when no features remain.
                    node.ForecastValue = CurrentSample.Average(o => Convert.ToDouble(o[ForecastFeature].ToString()));

                    if (CurrentFeatures.Count == 0)                 //判断必须没有其他特征了
                    {
                        node.IsLeaf = true;
                    }
                    else
                    {
                        node.IsLeaf = false;
                        node.ChildrenNodes = NodeDivisionC45(CurrentSample, CurrentFeatures);

                    }
                }
            }
            return node;
        }


        /// <summary>
        /// 属性分割(C45)
        /// </summary>
        /// <param name="CurrentSample">当前样本</param>
        /// <param name="CurrentFeatures">剩余特征</param>
        public List<treenode> NodeDivisionC45(List<Dictionary<string, object>> CurrentSample, List<Feature> CurrentFeatures)
        {
            var nodes = new List<treenode>();

            //当前特征可能性属性
            var dic = new Dictionary<string, double>();
            // Each remaining feature is scored on the current rows: gain ratio for classification
            // (higher is better) and summed within-branch spread for regression (lower is better).
            CurrentFeatures.ForEach(o =>
            {
                double t = 0d;
                if (this.ForecastType == 0)
                {
                    //选择特征
                    t = this.InfoGain(CurrentSample, o);
                }
                else
                {
                    t = this.C45_LSE(CurrentSample, o, ForecastFeature);
                }
                dic.Add(o.FeatureName, t);
            });

            var best = new KeyValuePair<string, double>();
            // Feature names come from dictionary keys, so they are unique and dic.Add cannot
            // collide. Ties go to the feature listed first because the sorts are stable. A NaN
            // score sorts below every number under double's ordering.
            if (ForecastType == 0)
            {
                best = dic.OrderByDescending(o => o.Value).FirstOrDefault();
            }
            else
            {
                best = dic.OrderBy(o => o.Value).FirstOrDefault();
            }

            // 当前选择特征
            var CurFeature = CurrentFeatures.Where(o => o.FeatureName == best.Key).FirstOrDefault();

            //剩余特征
            var FixFeatures = CurrentFeatures.Where(o => o.FeatureName != best.Key).ToList();

            //通过所选择值划分样
            CurFeature.FeatureValues.ForEach(o =>
            {
                // One child is made per branch value whose condition matches at least one row.
                // Branches with no rows get no node, so prediction for such a value yields null
                // from this tree.
                var newSample = CurrentSample.Where(k => ORMCommon.DynamicExp(o.md_li).Compile()(k)).ToList();

                if (newSample.Count > 0)
                {
                    nodes.Add(CreateNode(CurFeature.FeatureName, newSample, o.md_li, FixFeatures));

                }
            });

            return nodes;
        }
        #endregion



        /// <summary>
        /// 属性分割(CART）分类判断
        /// </summary>
        /// <param name="leftdv"></param>
        /// <param name="rightdv"></param>
        /// <param name="total">总计 D</param>
        /// <returns></returns>
        public static double GINI(List<DivisionSet> leftdv, List<DivisionSet> rightdv, int total)
        {
            double result;
            // The result is the weighted Gini impurity of a two-way split: each side's share of
            // total times one minus the sum of squared class proportions. For example, left counts
            // {3,1} and right {2} with total 6 give 4/6 × 0.375 + 2/6 × 0 = 0.25.
            var leftsum = leftdv.Sum(o => o.ValueCount); //D1
            double leftsub = 0;
            leftdv.ForEach(o =>
            {
                leftsub += Math.Pow((double)o.ValueCount / leftsum, 2);
            });

            var rightsum = rightdv.Sum(o => o.ValueCount);
            double rightsub = 0;
            rightdv.ForEach(o =>
            {
                rightsub += Math.Pow((double)o.ValueCount / rightsum, 2);
            });

            result = (double)leftsum / total * (1 - leftsub) + ((double)rightsum / total) * (1 - rightsub);
            return result;
        }

        /// <summary>
        /// 属性分割(CART）回归判断 最小均方误差
        /// </summary>
        /// <param name="LeftSample"></param>
        /// <param name="RightSample"></param>
        /// <param name="total"></param>
        /// <param name="TargetFeature"></param>
        /// <returns></returns>
        public static double CART_LSE(List<Dictionary<string, object>> LeftSample, List<Dictionary<string, object>> RightSample, int total, string TargetFeature)
        {
            // Average throws on an empty list, so both sides must contain rows.
            var leftmean = LeftSample.Average(o => Convert.ToDouble(o[TargetFeature]));

            double leftsub = 0;
            LeftSample.ForEach(o =>
            {
                leftsub += Math.Pow(Convert.ToDouble(o[TargetFeature]), 2);
            });


            var rightmean = RightSample.Average(o => Convert.ToDouble(o[TargetFeature]));
            double rightsub = 0;
            RightSample.ForEach(o =>
            {
                rightsub += Math.Pow(Convert.ToDouble(o[TargetFeature]), 2);
            });

            // sqrt(Σy² − n·mean²) is the square root of a side's sum of squared deviations, and
            // the two sides are added. For example, left values {1,3} give sqrt(10 − 2·4) = sqrt
            // 2.
            var result = Math.Sqrt(leftsub - LeftSample.Count * Math.Pow(leftmean, 2)) + Math.Sqrt(rightsub - RightSample.Count * Math.Pow(rightmean, 2));
            return result;
        }

        /// <summary>
        /// (C45)信息增益传入 FeartureSet
        /// </summary>
        /// <param name="Sample"></param>
        /// <param name="fv">当前特征</param>
        /// <returns></returns>
        public double InfoGain(List<Dictionary<string, object>> Sample, Feature fv)
        {
            // This computes the C4.5 gain ratio: the target entropy minus the size-weighted
            // entropy of each branch, divided by the split information of the branch sizes. For
            // example, targets A,A,B,B split cleanly in two give (1 − 0) / 1 = 1.
            var entropy = Entropy(Sample, ForecastFeature);

            double SubEntropy = 0;

            List<FeatureSet> GroupSubset = GetFeatureSet(Sample, fv);


            GroupSubset.ForEach(o =>
            {
                SubEntropy += ((double)o.SampleList.Count() / Sample.Count()) * Entropy(o.SampleList, ForecastFeature);
            });
            var gain = entropy - SubEntropy;
            // If every row falls into one branch, the split information is 0 and the ratio becomes
            // 0/0, which is NaN.
            var info = gain / Entropy(Sample, GroupSubset);

            return info;
        }

        /// <summary>
        /// 回归树，C45回归部分
        /// </summary>
        /// <param name="Sample">父节点样本</param>
        /// <param name="fv">当前特征</param>
        /// <param name="TargetFeature">目标值</param>
        /// <returns></returns>
        public double C45_LSE(List<Dictionary<string, object>> Sample, Feature fv, string TargetFeature)
        {
            // Branches come from GetFeatureSet, which drops empty ones, so Average always has
            // rows. The score is the sum over branches of the square root of each branch's sum of
            // squared deviations from its mean.
            var GroupSubset = GetFeatureSet(Sample, fv);
            double subtotal = 0;
            GroupSubset.ForEach(o =>
            {

                //方差
                var mean = o.SampleList.Average(r => Convert.ToDouble(r[TargetFeature]));
                double sublse = 0;
                o.SampleList.ForEach(r =>
                {
                    sublse += Math.Pow(Convert.ToDouble(r[TargetFeature]), 2);
                });

                //方差和
                var lse = Math.Sqrt(sublse - (o.SampleList.Count() * Math.Pow(mean, 2)));
                subtotal += lse;

            });

            return subtotal;
        }

        /// <summary>
        /// 属性分组分支
        /// </summary>
        /// <param name="Sample"></param>
        /// <param name="fv"></param>
        /// <returns></returns>
        public List<FeatureSet> GetFeatureSet(List<Dictionary<string, object>> Sample, Feature fv)
        {
            var group_li = new List<FeatureSet>();
            fv.FeatureValues.ForEach(o =>
            {
                // Rows are kept when they satisfy every condition in the value's md_li. The
                // predicate is built and compiled inside the filter, so this happens again for
                // every row tested.
                var Xv = Sample.Where(r => ORMCommon.DynamicExp(o.md_li).Compile()(r)).ToList();
                if (Xv.Count != 0)
                {
                    group_li.Add(new FeatureSet()
                    {
                        FeatureValue = o.ValueDesci,
                        SampleList = Xv
                    });
                }
            });
            return group_li;
        }

        /// <summary>
        /// 熵定义 E(s) = -[P(S/1)log2(S/1) + P(S/2)log2(S/2)+...+P(S/n)log2(S/n)]
        /// </summary>
        /// <param name="Sample"></param>
        /// <param name="TargetFeature">目标特征,只支持分类</param>
        /// <returns></returns>
        public double Entropy(List<Dictionary<string, object>> Sample, string TargetFeature)
        {

            // The target is cast to string, so this overload only works for string-valued targets.
            // For example, 3 "A" and 1 "B" give about 0.811 bits. An empty sample gives 0.
            var dv = Sample.GroupBy(o => (string)o[TargetFeature]).Select(r => new DivisionSet { FeatureValue = r.Key, ValueCount = r.Count() }).ToList();
            double shang = 0;
            dv.ForEach(o =>
            {
                var shang_ql = (double)o.ValueCount / Sample.Count();
                shang += shang_ql * Math.Log(shang_ql, 2);
            });
            var result = -shang;
            return result;
        }

        /// <summary>
        /// 熵计算
        /// </summary>
        /// <param name="Sample"></param>
        /// <param name="li"></param>
        /// <returns></returns>
        public double Entropy(List<Dictionary<string, object>> Sample, List<FeatureSet> li)
        {

            double shang = 0;
            li.ForEach(o =>
            {
                // Proportions are taken against the whole sample, so if some rows match no branch,
                // the shares add up to less than 1.
                var shang_ql = (double)o.SampleList.Count() / Sample.Count();
                shang += shang_ql * Math.Log(shang_ql, 2);
            });
            var result = -shang;
            return result;
        }

        /// <summary>
        /// 特征分组
        /// </summary>
        /// <param name="Sample"></param>
        /// <returns></returns>
        public List<Feature> GroupFeatures(List<Dictionary<string, object>> Sample)
        {
            var Features = new List<Feature>();
            // Feature names and types are taken from the first row alone, so every row is expected
            // to have the same keys with values of the same type. An empty sample yields no
            // features.
            var item = Sample.FirstOrDefault();
            if (item != null)
            {
                foreach (var key in item.Keys)
                {
                    if (key == this.ForecastFeature)
                    {
                        continue;
                    }
                    var fv = new Feature();
                    fv.FeatureName = key;   //特征名称
                    fv.F_MType = DynamicOLAP.GetTypeString(item[key].GetType().ToString());//数据类型
                    // String columns branch on each distinct value, each with an equality
                    // condition. Columns of any type other than string, double, int or decimal are
                    // still added, but only their name and F_MType are set.
                    if (item[key].GetType() == typeof(string))
                    {
                        fv.FeatureType = 0;
                        fv.FeatureValues = Sample.GroupBy(o => (string)o[key]).Select(r =>
                        {
                            var fvo = new FeatureValue();
                            var md_li = new List<MemoryCondition>();
                            md_li.Add(new MemoryCondition()
                            {
                                Field = key,
                                value = r.Key,
                                Operator = MOperator.Equal,
                                Type = MType.str
                            });
                            fvo.ValueDesci = r.Key;
                            fvo.md_li = md_li;
                            return fvo;
                        }).ToList();
                    }
                    else if ((item[key].GetType() == typeof(double)) || (item[key].GetType() == typeof(Int32)) || (item[key].GetType() == typeof(Decimal)))
                    {
                        // The minimum and maximum are kept so that Forecast can invent a value in
                        // range when a sample omits this feature.
                        fv.FeatureMin = Sample.Min(o => Convert.ToDouble(o[key]));
                        fv.FeatureMax = Sample.Max(o => Convert.ToDouble(o[key]));
                        fv.FeatureType = 1;         //值为数值,进行分段
                        var fv_li = new List<FeatureValue>();
                        // IsFinal false allows one extra level of splitting on each side of the
                        // first cut, so a numeric feature gets at most three cut points and four
                        // intervals.
                        var cutPoints = Discretization(Sample, key, false);
                        if (cutPoints == null)
                        {
                            // With no useful cut point, a single branch whose condition "greater
                            // than double.MinValue" matches every ordinary number sends all rows
                            // down one path.
                            var fvo = new FeatureValue();
                            var md_li = new List<MemoryCondition>();
                            md_li.Add(new MemoryCondition()
                            {
                                Field = key,
                                value = double.MinValue,
                                Operator = MOperator.Greater,
                                Type = MType.num
                            });
                            fvo.ValueDesci = "0|0";
                            fvo.md_li = md_li;
                            fv_li.Add(fvo);
                        }
                        else
                        {
                            // With cut points [3, 7], the intervals are "|3" for values below 3,
                            // "3|7" for values from 3 up to but not including 7, and "7|" below
                            // for values of 7 or more. Each row therefore lands in exactly one
                            // interval.
                            double last = double.MinValue; //记录当前的前一个数值
                            cutPoints.ForEach(o =>
                            {
                                var fvo = new FeatureValue();
                                var md_li = new List<MemoryCondition>();
                                md_li.Add(new MemoryCondition()
                                {
                                    Field = key,
                                    value = o,
                                    Operator = MOperator.Less,
                                    Type = MType.num
                                });
                                if (last != double.MinValue)
                                {
                                    md_li.Add(new MemoryCondition()
                                    {
                                        Field = key,
                                        value = last,
                                        Operator = MOperator.GreaterOrEqual,
                                        Type = MType.num
                                    });
                                    fvo.ValueDesci = last + "|" + o;

                                }
                                else
                                {
                                    fvo.ValueDesci = "|" + o;
                                }
                                fvo.md_li = md_li;
                                fv_li.Add(fvo);
                                last = o;
                            });

                            //最后一个分割点之后的区间
                            var lastfvo = new FeatureValue();
                            // After the loop, last holds the largest cut point, so this open-ended
                            // interval catches everything at or above it.
                            var last_md_li = new List<MemoryCondition>();
                            last_md_li.Add(new MemoryCondition()
                            {
                                Field = key,
                                value = last,
                                Operator = MOperator.GreaterOrEqual,
                                Type = MType.num
                            });
                            lastfvo.ValueDesci = last + "|";
                            lastfvo.md_li = last_md_li;
                            fv_li.Add(lastfvo);
                        }
                        fv.FeatureValues = fv_li;

                    }
                    Features.Add(fv);
                }
            }
            return Features;
        }


        /// <summary>
        /// 数据抽取
        /// </summary>
        /// <param name="CurrentSample"></param>
        /// <returns></returns>
        public SplitData DataExtraction(List<Dictionary<string, object>> CurrentSample)
        {
            // ToList copies the list but not the rows, so CurrentSample itself is untouched while
            // both returned lists share the same row dictionaries.
            var RemainingData = CurrentSample.ToList();
            var ExtractedData = new List<Dictionary<string, object>>();

            // The held-out size is rounded by Convert.ToInt32, which rounds halves to even. For
            // example, 12 rows × 0.2 = 2.4 gives 2, and 25 × 0.2 gives 5. Rows are drawn without
            // replacement, so no row appears twice.
            var Size = Convert.ToInt32(RemainingData.Count * OutBagPercent);
            for (int i = 0; i < Size; i++)
            {
                var rnd = random.Value;
                //索引
                var index = rnd.Next(RemainingData.Count);
                //添加到数据存储集
                ExtractedData.Add(RemainingData[index]);
                //从数据库剔除
                RemainingData.RemoveAt(index);

            }
            return new SplitData() { RemainingData = RemainingData, ExtractedData = ExtractedData };
        }

        /// <summary>
        /// 预测前验证关键列类型与样本是否匹配
        /// </summary>
        /// <param name="obj"></param>
        public void CheckSample(Dictionary<string, object> obj)
        {
            string errstr = "";
            foreach (var item in obj)
            {
                // Keys that are not features, including the target, are not checked.
                Feature feature = Features.Where(o => o.FeatureName == item.Key).FirstOrDefault();
                if (feature != null)
                {
                    var name = DynamicOLAP.GetTypeString(item.Value.GetType().ToString());
                    if (name != feature.F_MType)
                    {
                        errstr += " 特征 （" + feature.FeatureName + "） 模型中为：" + feature.F_MType.ToString() + " 待测样本为：" + name.ToString();
                    }
                }
            }

            // All mismatches are collected first, so a single exception lists every mismatched
            // feature.
            if (errstr != "")
            {
                throw new Exception("模型特征类型与待测样本类型不一致， " + errstr);
            }
        }

        /// <summary>
        /// 数值属性离散化
        /// </summary>
        /// <param name="Sample"></param>
        /// <param name="FeatureName"></param>
        public List<double> Discretization(List<Dictionary<string, object>> Sample, string FeatureName, bool IsFinal = true)
        {
            var cut_li = new List<double>();
            //至少大于一条进行分割
            if (Sample.Count <= 1)
            {
                // A split needs at least two rows. Null means "no cut points", and callers treat
                // it that way.
                return null;
            }

            var D_li = new List<DiscretizationObj>();


            //分类算法遍历所有样本（计算每个分割的信息增益）防止重复，需要排序
            if (ForecastType == 0)
            {
                var CurrentEntropy = Entropy(Sample, ForecastFeature);
                var LastValue = ""; // 记录当前的前一个目标值
                var LastDouble = double.MinValue; //记录当前的前一个数值
                // Rows are sorted by value, with ties broken by target, so equal targets sit
                // together. A cut is tried only at a row whose value and target both differ from
                // the previous row's. The first row never qualifies, so the left side is never
                // empty.
                Sample.OrderBy(o => Convert.ToDouble(o[FeatureName])).ThenBy(o => o[ForecastFeature].ToString()).ToList().ForEach(o =>
                {
                    var FValue = o[ForecastFeature].ToString();
                    var DValue = Convert.ToDouble(o[FeatureName]);
                    if (LastValue == "")
                    {
                        LastValue = FValue;
                    }
                    if (LastDouble == double.MinValue)
                    {
                        LastDouble = DValue;
                    }

                    if (LastDouble != DValue && LastValue != FValue)
                    {
                        // The candidate splits the rows into values below this row's value and
                        // values at or above it. It is scored by information gain, and the highest
                        // gain wins.
                        var CutSet1 = Sample.Where(r => Convert.ToDouble(r[FeatureName]) < Convert.ToDouble(o[FeatureName])).ToList();  //通过分割点产生的子集
                        var CutSet2 = Sample.Where(r => Convert.ToDouble(r[FeatureName]) >= Convert.ToDouble(o[FeatureName])).ToList();
                        //子集熵
                        var sub1 = ((double)CutSet1.Count() / Sample.Count()) * Entropy(CutSet1, ForecastFeature);
                        var sub2 = ((double)CutSet2.Count() / Sample.Count()) * Entropy(CutSet2, ForecastFeature);

                        var gain = CurrentEntropy - (sub1 + sub2);  //信息增益

                        D_li.Add(new DiscretizationObj()
                        {
                            Value = gain,
                            CutPoint = DValue
                        });
                    }

                    LastValue = FValue;
                    LastDouble = DValue;
                });
            }
            else
            {
                // Regression uses the same candidate rule, but scores a cut by the summed
                // square-root spread of the two sides, and the lowest score wins.
                var OrderSample = Sample.OrderBy(o => Convert.ToDouble(o[FeatureName])).ThenBy(o => Convert.ToDouble(o[ForecastFeature])).ToList();
                double lastTarget = double.MinValue;//记录前一个,目标值
                double lastCut = double.MinValue;//记录前一个,分类属性
                for (int i = 0; i < OrderSample.Count; i++)
                {
                    var target = Convert.ToDouble(OrderSample[i][ForecastFeature]);
                    var cut = Convert.ToDouble(OrderSample[i][FeatureName]);

                    if (lastTarget == double.MinValue)
                    {
                        lastTarget = target;
                    }
                    if (lastCut == double.MinValue)
                    {
                        lastCut = cut;
                    }
                    if (lastCut == double.MinValue)
                    {
                        continue;
                    }
                    if ((lastCut != cut) && (lastTarget != target))
                    {
                        // A candidate row's value differs from the previous row's, so rows with
                        // smaller values exist and CutSet1 is never empty for the Average below.
                        var CutSet1 = Sample.Where(r => Convert.ToDouble(r[FeatureName]) < Convert.ToDouble(OrderSample[i][FeatureName])).ToList();  //通过分割点产生的子集
                        var CutSet2 = Sample.Where(r => Convert.ToDouble(r[FeatureName]) >= Convert.ToDouble(OrderSample[i][FeatureName])).ToList();

                        var subtotal = 0d;


                        //Threshold优化（方差）
                        var left_avg = CutSet1.Average(r => Convert.ToDouble(r[ForecastFeature]));
                        var left_sublse = 0d;
                        CutSet1.ForEach(r =>
                        {
                            left_sublse += Math.Pow(Convert.ToDouble(r[ForecastFeature]), 2);
                        });
                        var lse_left = Math.Sqrt(left_sublse - (CutSet1.Count() * Math.Pow(left_avg, 2)));

                        subtotal += lse_left;


                        //平均值
                        var right_avg = CutSet2.Average(r => Convert.ToDouble(r[ForecastFeature]));
                        var right_sublse = 0d;
                        CutSet2.ForEach(r =>
                        {
                            right_sublse += Math.Pow(Convert.ToDouble(r[ForecastFeature]), 2);
                        });
                        var lse_right = Math.Sqrt(right_sublse - (CutSet2.Count() * Math.Pow(right_avg, 2)));

                        subtotal += lse_right;


                        D_li.Add(new DiscretizationObj()
                        {

                            Value = subtotal,
                            CutPoint = Convert.ToDouble(OrderSample[i][FeatureName])
                        });

                    }
                    lastTarget = target;
                    lastCut = cut;
                }
            }
            // For example, values 1,2,3,4 with targets A,A,B,B offer a single candidate at 3, with
            // gain 1. Recursing on {1,2} and {3,4} finds no rows where the target changes, so the
            // result is [3].
            var item = ForecastType == 0 ? D_li.OrderByDescending(o => o.Value).FirstOrDefault() : D_li.OrderBy(o => o.Value).FirstOrDefault();
            if (item != null)
            {
                var cutsample1 = Sample.Where(r => Convert.ToDouble(r[FeatureName]) < item.CutPoint).ToList();
                var cutsample2 = Sample.Where(r => Convert.ToDouble(r[FeatureName]) >= item.CutPoint).ToList();
                cut_li.Add(item.CutPoint);

                // Cuts from the left half lie below the first cut and cuts from the right half lie
                // above it, so the combined list has no duplicates. Final sorting puts them in
                // order for GroupFeatures.
                if (!IsFinal)
                {
                    var leftCuts = Discretization(cutsample1, FeatureName, true);
                    var rightCuts = Discretization(cutsample2, FeatureName, true);
                    if (leftCuts != null)
                    {
                        cut_li.AddRange(leftCuts);
                    }
                    if (rightCuts != null)
                    {
                        cut_li.AddRange(rightCuts);
                    }
                }
            }
            if (cut_li.Count == 0)
            {
                return null;
            }
            return cut_li.OrderBy(o => o).ToList();
        }

        #endregion
    }
}
