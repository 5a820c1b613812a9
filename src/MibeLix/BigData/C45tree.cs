/*
 * Trains an Accord.NET C4.5 decision tree from a DataTable, then uses it to label rows given as
 * dictionaries and to rank features by how often random changes to them flip the prediction. init
 * must run first. It stores the codebook, the feature variables in column order and the trained
 * tree, and ConvertInput, both Forecast overloads and RunOOB all read them. A row is turned into a
 * numeric vector by ConvertInput, classified by TreeObj.Decide, and the class code is translated
 * back to its text label.
 */
namespace MibeLix.BigData
{
    using Accord.MachineLearning.DecisionTrees;
    using Accord.MachineLearning.DecisionTrees.Learning;
    using Accord.MachineLearning.DecisionTrees.Rules;
    using Accord.Math;
    using Accord.Statistics.Filters;
    using EB_CORE;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    public class C45tree
    {
        //儲存字串轉為數值的對應表, 之後要預測的時候, 先使用此表轉換.
        private Accord.Statistics.Filters.Codification DiscreteBook { get; set; }
        //要被預測的欄位名稱
        public string ForecastFeature { get; set; }

        //特徵欄位資訊
        private List<DecisionVariable> DV_LI { get; set; }

        public DecisionTree TreeObj { get; set; }
        /// <summary>
        /// 袋外誤差結果
        /// </summary>
        public List<OOBValue> OOB_LI { get; set; }

        //初始化決策樹, 傳入的樣本中 ForecastFeature 所指定的欄位, 必須為文字型態.
        //這樣在計算樹中的熵時, 才知道要把相異字串分為不同的類別
        public void init(DataTable Sample, string ForecastFeature_)
        {
            // Only the stored name is upper-cased; lines below compare it with column names
            // unchanged, so the label column must already be named in upper case or it is kept as
            // a feature.
            ForecastFeature = ForecastFeature_.ToUpper();
            var DiscreteTable = common.ObjDeepClone<List<Dictionary<string, object>>>(Sample);
            //收集特徵名稱
            var featurename = new List<string>();
            // Feature order here sets the column order of the training matrix, and it must match
            // the order of DV_LI built below, because ConvertInput builds prediction vectors by
            // walking DV_LI.
            for (var i = 0; i < Sample.Columns.Count; i++)
            {
                if (Sample.Columns[i].ColumnName != ForecastFeature)
                {
                    featurename.Add(Sample.Columns[i].ColumnName);
                }
            }

            //初始化轉換器
            var book = new Codification(Sample);
            // The book is kept so that later inputs and predicted class codes go through the same
            // value-to-code mapping used in training.
            DiscreteBook = book; //紀錄轉換過程
            //找出特徵欄位名稱
            var name = book.Columns.Where(o => o.ColumnName != ForecastFeature).Select(r => r.ColumnName).ToArray();

            //實施轉換
            var dset = book.Apply(Sample);

            //找出結果欄位
            var outputs = dset.ToArray<int>(ForecastFeature);
            // Codified text columns come out as their integer codes, turned into doubles.
            var features = dset.ToArray<double>(featurename.ToArray());


            //得到數值/文字 轉換表
            var features_with_codes = DecisionVariable.FromCodebook(book, name);


            var attributes = features_with_codes.ToList();

            var dv_li = new List<DecisionVariable>(); //儲存特徵資訊
            //遍歷特徵欄位
            for (var i = 0; i < Sample.Columns.Count; i++)
            {
                if (Sample.Columns[i].ColumnName == ForecastFeature)
                {
                    continue;
                }
                // Text columns reuse the discrete variable from the codebook; any other column
                // becomes continuous with the sample's range, e.g. values 3, 7, 12 give a range of
                // 3 to 12.
                if (Sample.Columns[i].DataType == typeof(string))
                {
                    var x = attributes.Where(r => r.Name == Sample.Columns[i].ColumnName).FirstOrDefault();
                    if (x != null)
                    {
                        dv_li.Add(x);
                    }
                }
                else
                {
                    //找出最小值
                    var min = Sample.AsEnumerable().Min(r => Convert.ToDouble(r[Sample.Columns[i].ColumnName]));
                    //找出最大值
                    var max = Sample.AsEnumerable().Max(r => Convert.ToDouble(r[Sample.Columns[i].ColumnName]));
                    var n_dv = new DecisionVariable(Sample.Columns[i].ColumnName, DecisionVariableKind.Continuous);
                    n_dv.Range = new Accord.DoubleRange(min, max);
                    dv_li.Add(n_dv);
                }
            }
            // Training and every later prediction depend on this order and on each variable's
            // Nature.
            DV_LI = dv_li;
            //使用C4.5 公式 實作決策樹
            var tree = new DecisionTree(dv_li, book.Columns[ForecastFeature].Values.Length);
            //不需要剪枝的話  使用此方法來實作訓練
            var teacher = new C45Learning(tree);
            //實作訓練, 取得訓練後的決策樹.
            teacher.Learn(features, outputs);
            this.TreeObj = tree;
            //計算訓練資料的錯誤率
            var y = tree.Decide(features);
            // Mean zero-one loss is the share of training rows misclassified, e.g. 3 wrong of 60
            // gives 0.05.
            var error = new Accord.Math.Optimization.Losses.ZeroOneLoss(outputs) { Mean = true };
            double ans = error.Loss(tree.Decide(features));
            //取得決策規則  可能有兩組以上的決策
            var decisions = tree.ToRules();
            var PreSQL = decisions.ToString();
        }

        /// <summary>
        /// 進行袋外誤差實作
        /// </summary>
        /// <param name="StdNoiceCount">標準噪音數值 , 預設是 100</param>
        /// <param name="dt"></param>
        public void RunOOB(DataTable dt, int StdNoiceCount = 100)
        {
            //調整噪音數值
            if (dt.Rows.Count > StdNoiceCount)
            {
                //若樣本數量是標準噪音的10倍以上, 一則將噪音數值提升至樣本的10分之1
                var v = dt.Rows.Count / 10;
                // Worked counts with the default 100: 2500 rows give 2500/10 = 250 draws, 500 rows
                // give 50, so 100 is kept, and 80 rows give 80 draws.
                if (v > StdNoiceCount)
                {
                    StdNoiceCount = v;
                }
            }
            else
            {
                //若樣本數量少於標準噪音數值, 則直接以樣本數量為噪音.
                StdNoiceCount = dt.Rows.Count;
            }

            var oob_li = new List<OOBValue>();
            var oob_dic_li = new List<Dictionary<string, object>>();
            var rnd = new Random();
            for (int i = 0; i < StdNoiceCount; i++)
            {
                // Rows are drawn with replacement, so the same row can appear more than once.
                var idx = rnd.Next(dt.Rows.Count);
                var sample = common.ObjDeepClone<Dictionary<string, object>>(dt.Rows[idx]);
                oob_dic_li.Add(sample);
            }

            this.DV_LI.ForEach(o =>
            {
                var OOB = new OOBValue { FeatureName = o.Name }; //此特徵的OOB 
                var minint = Convert.ToInt32(o.Range.Min);
                var maxint = Convert.ToInt32(o.Range.Max);
                // Each feature gets a fresh copy of the same draws, so only that one feature
                // differs from the original rows.
                var clone_oob_dic_li = common.ObjDeepClone(oob_dic_li);
                var errcount = 0;
                clone_oob_dic_li.ForEach(clone_sample =>
                {
                    if (o.Nature == DecisionVariableKind.Discrete)
                    {
                        // Picks any other known value of this column; if the column has a single
                        // value, the sample keeps it unchanged.
                        var pair_li = DiscreteBook.Columns[o.Name].Mapping.Where(r => r.Key != clone_sample[o.Name].ToString()).ToList(); //把正確值之外的內容都儲存起來
                        if (pair_li.Count > 0)
                        {
                            clone_sample[o.Name] = pair_li[rnd.Next(pair_li.Count)].Key; //任意從錯誤區間取得替代值來替換標準答案的值
                        }
                    }
                    else
                    {
                        // Random.Next excludes its upper bound and yields integers, so a range of
                        // 3.0 to 12.0 gives 3 to 11; equal bounds give that bound.
                        clone_sample[o.Name] = Convert.ToDouble(rnd.Next(minint, maxint));
                    }
                    //使用預測結果模型來判斷是否將值正確判斷錯誤
                    if (Forecast(clone_sample) != clone_sample[ForecastFeature].ToString())
                    {
                        errcount++;
                    }
                });
                // A higher count means the tree's prediction leans more on this feature.
                OOB.Value = Convert.ToDouble(errcount);
                oob_li.Add(OOB);
            });

            var sum = oob_li.Sum(n => n.Value);
            oob_li.ForEach(m =>
            {
                // Ratio is the feature's share of all errors, rounded to two places, e.g. counts
                // 30, 10, 10 give 0.6, 0.2, 0.2; a zero total gives 0.
                m.Ratio = sum == 0 ? 0 : Math.Round(m.Value / sum, 2);
            });
            OOB_LI = oob_li.OrderByDescending(r => r.Value).ToList();
        }

        /// <summary>
        /// 將輸入項目轉換為學習特徵欄位的數值
        /// </summary>
        /// <param name="dic"></param>
        /// <returns></returns>
        public double[] ConvertInput(Dictionary<string, object> dic)
        {
            var inputs = new List<double>();

            // Walking DV_LI keeps the vector in the same column order the tree was trained on.
            this.DV_LI.ForEach(o =>
            {
                //判斷變數類型是否為離散函數
                if (o.Nature == DecisionVariableKind.Discrete)
                {
                    // A value missing from the mapping yields the default pair instead of an
                    // error, and its default value is used as the code.
                    var pair = DiscreteBook.Columns[o.Name].Mapping.Where(r => r.Key == dic[o.Name].ToString()).FirstOrDefault();
                    inputs.Add(Convert.ToDouble(pair.Value));
                }
                else
                {
                    inputs.Add(Convert.ToDouble(dic[o.Name]));
                }
            });
            return inputs.ToArray();
        }
        /// <summary>
        /// 取得指定資料項的所在區段
        /// </summary>
        /// <param name="dic"></param>
        /// <returns></returns>
        public string Forecast(Dictionary<string, object> dic)
        {
            var inputs = ConvertInput(dic);
            // Decide returns an integer class code, which Translate maps back to the label text
            // the codebook learned.
            return DiscreteBook.Translate(ForecastFeature, TreeObj.Decide(inputs));
        }

        public List<Dictionary<string, object>> Forecast(List<Dictionary<string, object>> dic_li, string PK)
        {
            var new_li = new List<Dictionary<string, object>>();
            dic_li.ForEach(o =>
            {
                var new_dic = new Dictionary<string, object>();
                // Each output row holds only the key column and the predicted label, which is
                // stored under ForecastFeature.
                new_dic.Add(PK, o[PK]);
                new_dic.Add(ForecastFeature, Forecast(o));
                new_li.Add(new_dic);
            });
            return new_li;
        }
    }
}
