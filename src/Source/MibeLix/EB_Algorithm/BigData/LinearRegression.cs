/*
 * Fits ordinary least squares models over rows of name/value pairs, one model per target column,
 * and predicts with them. InitSample turns each string column into 0/1 indicator columns named
 * "column|value". LearnRegression builds a numeric table, removes the targets and the key column,
 * records the remaining column order in Features, and fits Accord's OrdinaryLeastSquares. Forecast
 * reshapes a new row the same way and orders its values by Features, so Features and
 * EB_REGRESSION_DATA must come from the same learning run. A saved model can be reloaded from the
 * EB_AI_REGRESSION tables, and SV_TO_DIC and CheckForecast rebuild input rows from source data
 * through a caller-supplied loader.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using Accord.Math;
using Accord.Statistics.Models.Regression.Linear;

namespace MibeLix.BigData
{
    /// <summary>
    /// Holds both the training rows and the learned models. ForecastFeature must be set before
    /// InitSample runs, because InitSample reads it to leave target columns unencoded.
    /// </summary>
    public class LinearRegression
    {

        /// <summary>
        /// Training rows. When set by the list constructor they are already indicator-encoded.
        /// LearnRegression trains on them, and CheckForecast matches them to source views through
        /// EB_SAMPLE_PK.
        /// </summary>
        List<Dictionary<string, object>> Sample { get; set; }
        /// <summary>
        /// 建模源数据
        /// </summary>
        public List<SampleView> Org_Sample { get; set; }
        /// <summary>
        /// 学习特征
        /// </summary>
        public List<string> Features { get; set; }
        /// <summary>
        /// 预测特征
        /// </summary>
        public List<string> ForecastFeature { get; set; }
        /// <summary>
        /// 回归矩阵
        /// </summary>
        public List<ForecastObject> EB_REGRESSION_DATA { get; set; }
        /// <summary>
        /// 特征信息
        /// </summary>
        public List<Feature> Org_Feature_Info { get; set; }
        /// <summary>
        /// 字段属性字典
        /// </summary>
        public List<Dictionary<string, object>> FieldDesci = new List<Dictionary<string, object>>();
        /// <summary>
        /// Default rows per sample group, one group per EB_AI_REGRESSION_SQL record. SV_TO_DIC uses
        /// the first row of a group when the view holds no entry for that group.
        /// </summary>
        public List<SampleSet> EB_DEFAULT_DATA { get; set; }
        Dictionary<string, object> ColSeq { get; set; }
        /// <summary>
        /// Key column name. LearnRegression keeps it out of the features and SV_TO_DIC skips it
        /// when merging groups. Only the loading constructor sets it.
        /// </summary>
        public string EB_SAMPLE_PK { get; set; }



        /// <summary>
        /// Encodes the rows at once. The list overload of InitSample adds and removes keys on the
        /// very dictionaries it receives, so the caller's row dictionaries are changed too.
        /// </summary>
        public LinearRegression(List<Dictionary<string, object>> _Sample, List<string> _ForecastFeature)
        {
            Sample = _Sample;
            ForecastFeature = _ForecastFeature;
            // This must follow the ForecastFeature assignment, since InitSample calls
            // ForecastFeature.Contains on every key of the first row.
            Sample = InitSample(Sample);
        }

        /// <summary>
        /// Rebuilds a saved model from one EB_AI_REGRESSION row and its EB_AI_REGRESSION_SQL rows.
        /// Each JSON column is parsed only when it holds a non-empty string, so an empty column
        /// leaves its property null, while FieldDesci keeps its empty list. If no row matches,
        /// every property keeps its initial value.
        /// </summary>
        public LinearRegression(string EB_REGRESSION_ID, DataAccess ds)
        {
            // The id is passed through SqlParse.ToText before it is joined into the query text,
            // and only the first matching row is read.
            Dictionary<string, object> dic = ds.GetDynamicList("select * from EB_AI_REGRESSION where EB_REGRESSION_ID = " + SqlParse.SqlParse.ToText(EB_REGRESSION_ID)).FirstOrDefault();
            if (dic != null)
            {
                if (!string.IsNullOrEmpty(dic["EB_REGRESSION_DATA"] as string))
                {
                    EB_REGRESSION_DATA = EB_CORE.Transform.Transform.JsonToObject<List<ForecastObject>>((string)dic["EB_REGRESSION_DATA"]);
                }
                if (!string.IsNullOrEmpty(dic["EB_FEATURES"] as string))
                {
                    Features = EB_CORE.Transform.Transform.JsonToObject<List<string>>((string)dic["EB_FEATURES"]);
                }
                if (!string.IsNullOrEmpty(dic["EB_ORG_SAMPLE_DATA"] as string))
                {
                    Org_Sample = EB_CORE.Transform.Transform.JsonToObject<List<SampleView>>((string)dic["EB_ORG_SAMPLE_DATA"]);
                }
                if (!string.IsNullOrEmpty(dic["EB_SAMPLE_DATA"] as string))
                {
                    Sample = EB_CORE.Transform.Transform.JsonToObject<List<Dictionary<string, object>>>((string)dic["EB_SAMPLE_DATA"]);
                }
                if (!string.IsNullOrEmpty(dic["EB_FORECASTFEATURE"] as string))
                {
                    ForecastFeature = EB_CORE.Transform.Transform.JsonToObject<List<string>>((string)dic["EB_FORECASTFEATURE"]);
                }
                if (!string.IsNullOrEmpty(dic["EB_ORG_FEATURE_INFO"] as string))
                {
                    Org_Feature_Info = EB_CORE.Transform.Transform.JsonToObject<List<Feature>>((string)dic["EB_ORG_FEATURE_INFO"]);
                }
                if (!string.IsNullOrEmpty(dic["EB_FIELD_DESCI"] as string))
                {
                    FieldDesci = EB_CORE.Transform.Transform.JsonToObject<List<Dictionary<string, object>>>((string)dic["EB_FIELD_DESCI"]);
                }
                // Each SQL record becomes a SampleSet: EB_REGRESSION_SQL_ID gives the group id,
                // EB_SQL_DESC the description, and the EB_FIELDS JSON the default rows.
                List<Dictionary<string, object>> dic_li = ds.GetDynamicList("select * from EB_AI_REGRESSION_SQL where EB_REGRESSION_ID = " + SqlParse.SqlParse.ToText(EB_REGRESSION_ID));
                EB_DEFAULT_DATA = new List<SampleSet>();
                dic_li.ForEach(o =>
                {
                    EB_DEFAULT_DATA.Add(new SampleSet()
                    {
                        SampleGroup_id = o["EB_REGRESSION_SQL_ID"].ToString(),
                        SampleGroup_desc = o["EB_SQL_DESC"].ToString(),
                        SampleList = EB_CORE.Transform.Transform.JsonToObject<List<Dictionary<string, object>>>(o["EB_FIELDS"].ToString())
                    });
                });
                EB_SAMPLE_PK = dic["EB_SAMPLE_PK"].ToString();
            }
        }

        /// <summary>
        /// 通过键获取源数据
        /// </summary>
        /// <param name="PK"></param>
        /// <returns></returns>
        public SampleView GetOrgDataByPK(string PK)
        {
            // Returns the first view whose PK matches exactly. A missing key throws an exception
            // instead of returning null.
            SampleView sv = Org_Sample.Where(o => o.PK == PK).FirstOrDefault();
            if (sv != null)
            {
                return sv;
            }
            else
            {
                throw new Exception("找不到键为" + PK + "的源数据");
            }
        }

        /// <summary>
        /// 通过键获取源样本
        /// </summary>
        /// <param name="PK_Field"></param>
        /// <param name="PK_Value"></param>
        /// <returns></returns>
        public Dictionary<string, object> GetOrgSampleByPK(string PK_Field, string PK_Value)
        {
            // Compares the string form of each row's key value, so a numeric key 5 matches "5".
            // Every row checked before the first match must contain PK_Field.
            Dictionary<string, object> dic = Sample.Where(o => o[PK_Field].ToString() == PK_Value).FirstOrDefault();
            if (dic != null)
            {
                return dic;
            }
            else
            {
                throw new Exception("找不到键值匹配为 " + PK_Field + ":" + PK_Value + " 的源样本");
            }
        }


        /// <summary>
        /// 学习多批回归因子
        /// </summary>
        public void LearnRegression()
        {
            // The JSON round trip turns the row dictionaries into a DataTable, and every value
            // must convert to double for the ToArray calls below.
            var dt = EB_CORE.Transform.Transform.JsonToObject<DataTable>(EB_CORE.Transform.Transform.ObjectToJsonString(Sample));
            EB_REGRESSION_DATA = new List<ForecastObject>();
            ForecastFeature.ForEach(o =>
            {


                // The target column is copied into outputs before it is removed, so each
                // ForecastObject keeps its own y vector.
                EB_REGRESSION_DATA.Add(new ForecastObject()
                {
                    ForecastFeature = o,
                    outputs = dt.Columns[o].ToArray<double>()
                }
                );
                //输入数据删除待预测列
                dt.Columns.Remove(o);
            }
            );
            //主键不是特征（按源数据预测时同样剔除主键）
            if (!string.IsNullOrEmpty(EB_SAMPLE_PK) && dt.Columns.Contains(EB_SAMPLE_PK))
            {
                dt.Columns.Remove(EB_SAMPLE_PK);
            }
            // The order of Features equals the column order left in dt, which is also the column
            // order of inputs and the order of the learned Weights. Forecast relies on this to
            // line up values with weights.
            Features = new List<string>();
            foreach (DataColumn dc in dt.Columns)
            {
                Features.Add(dc.ColumnName);
            }
            double[][] inputs = dt.ToArray<double>();

            // UseIntercept adds a constant term, stored as Constant, so Weights cover only the
            // feature columns.
            var ols = new OrdinaryLeastSquares()
            {
                UseIntercept = true
            };
            //计算正确率
            EB_REGRESSION_DATA.ForEach(o =>
            {

                // Every target is fitted against the same inputs matrix; only outputs differ.
                o.target = ols.Learn(inputs, o.outputs);

                o.Coefficient = o.target.Weights;
                // Accuracy is the mean absolute difference between each row's actual target and
                // its prediction, rounded to two places, so lower means closer. For example,
                // errors of 1 and 3 over two rows give 2. Forecast works here because o.target was
                // set just above.
                o.Constant = o.target.Intercept;
                //计算准确率
                o.Accuracy = Math.Round(Sample.Sum(r => Math.Abs(Convert.ToDouble(r[o.ForecastFeature].ToString()) - Forecast(r, o.ForecastFeature))) / Convert.ToDouble(Sample.Count), 2);
                //取各个特征的重要性
                List<OOBValue> oobvalue_li = new List<OOBValue>();
                // Each ratio is an absolute weight divided by the sum of absolute weights. Weights
                // 2, -1 and 1 give a sum of 4 and ratios 0.5, 0.25 and 0.25. If every weight is
                // zero, the division yields NaN.
                double weightSum = o.Coefficient.Sum(n => Math.Abs(n));
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    oobvalue_li.Add(new OOBValue()
                    {
                        FeatureName = dt.Columns[i].ColumnName,
                        Value = Math.Abs(o.Coefficient[i]),
                        Ratio = Math.Round(Math.Abs(o.Coefficient[i] / weightSum), 2)
                    });
                }
                // The list is sorted by absolute weight, largest first, so its order no longer
                // matches Features.
                o.oobvalue_li = oobvalue_li.OrderByDescending(r => r.Value).ToList();
            }
            );




        }


        /// <summary>
        /// 几个参数的进行预测
        /// </summary>
        /// <param name="dic"></param>
        /// <param name="ForecastFeature">预测字段</param>
        /// <returns></returns>
        public double Forecast(Dictionary<string, object> dic, string ForecastFeature)
        {
            // Encodes the row and orders it with DIC_TO_DOUBLE, then returns the intercept plus
            // the weighted sum. For example, weights 2 and 3 with intercept 1 on inputs 1 and 0
            // give 3.
            List<double> dou_li = DIC_TO_DOUBLE(dic);
            // A target name that was not learned throws instead of returning a default value.
            ForecastObject fo = EB_REGRESSION_DATA.Where(o => o.ForecastFeature == ForecastFeature).FirstOrDefault();
            if (fo != null)
            {
                return fo.target.Transform(dou_li.ToArray());
            }
            else
            {
                throw new Exception("模型中尚未学习特征名为：" + ForecastFeature + " 的相关逻辑");
            }
        }

        /// <summary>
        /// Runs the list overload on a one-element list and returns its only row. Only the row's
        /// own value of each string column gets an indicator; DIC_TO_DOUBLE fills in the others.
        /// </summary>
        public Dictionary<string, object> InitSample(Dictionary<string, object> CurSample)
        {
            List<Dictionary<string, object>> dic_li = new List<Dictionary<string, object>>();
            dic_li.Add(common.ObjDeepClone<Dictionary<string, object>>(CurSample));


            return InitSample(dic_li).FirstOrDefault();
        }

        public List<Dictionary<string, object>> InitSample(List<Dictionary<string, object>> CurSample)
        {
            List<Feature> Feature_li = new List<Feature>();
            // String columns are detected from the first row only. Later rows must hold a string
            // or null under each such key, because the value is cast to string. An empty list
            // yields no features and comes back empty.
            Dictionary<string, object> dic = CurSample.FirstOrDefault();
            if (dic != null)
            {
                foreach(var key in dic.Keys)
                {
                    //剔除目标特征
                    if (ForecastFeature.Contains(key))
                    {
                        continue;
                    }
                    if (dic[key] is string)
                    {
                        //string类型需要进行热点编码 0：非热点编码字段，1需要热点编码的字段
                        Feature curfeature = new Feature() { FeatureName = key, F_MType = DynamicOLAP.GetTypeString(dic[key].GetType().ToString()), FeatureType = 0 };
                        // Produces one FeatureValue per distinct value, each with an equality
                        // MemoryCondition on the column. For example, city values "A", "B", "A"
                        // give two values, A and B.
                        curfeature.FeatureValues = CurSample.GroupBy(o => (string)o[key]).Select(r =>
                        {
                            FeatureValue fv = new FeatureValue();
                            List<EB_CORE.MemoryCondition> mdc_li = new List<EB_CORE.MemoryCondition>();
                            mdc_li.Add(new EB_CORE.MemoryCondition() { Field = key, value = r.Key, Operator = EB_CORE.MOperator.Equal, Type = EB_CORE.MType.String });
                            fv.ValueDesci = r.Key;
                            fv.md_li = mdc_li;
                            return fv;
                        }).ToList();
                        Feature_li.Add(curfeature);
                    }
                }
            }
            //根据特征字段定义二元数据
            CurSample = CurSample.Select(o =>
             {
                 Feature_li.ForEach(r =>
                 {
                     r.FeatureValues.ForEach(k =>
                     {
                         if ((string)o[r.FeatureName] == k.ValueDesci)
                         {
                             o.Add(r.FeatureName + "|" + k.ValueDesci, 1d);
                         }
                         else
                         {
                             o.Add(r.FeatureName + "|" + k.ValueDesci, 0d);
                         }
                     });
                     //剔除源文件
                     o.Remove(r.FeatureName);
                 });
                 // Returns the same dictionary objects after changing them in place.
                 return o;
             }).ToList();
            return CurSample;
        }


        /// <summary>
        /// 通过特征源数据预测相应特征
        /// </summary>
        /// <param name="ForecastFeature">预测特征</param>
        /// <param name="SV">特征原始数据</param>
        /// <param name="func">加载样本的函数</param>
        /// <returns></returns>
        public double Forecast(string ForecastFeature, SampleView SV, Func<string, List<Dictionary<string, object>>, List<Dictionary<string, object>>> func)
        {
            // Builds the raw row from source data with SV_TO_DIC, then predicts as for a stored
            // row.
            Dictionary<string, object> dic = SV_TO_DIC(ForecastFeature, SV, func);
            return Forecast(dic, ForecastFeature);
        }

        /// <summary>
        /// 将键值对应的样本转换为double
        /// </summary>
        /// <param name="dic"></param>
        /// <returns></returns>
        public List<double> DIC_TO_DOUBLE(Dictionary<string, object> dic)
        {
            // Example: with Features age, city|A and city|B, the row age 30, city "B" encodes to
            // age 30 and city|B 1, then maps to [30, 0, 1]. City|A is absent and becomes 0, and
            // keys not in Features are ignored.
            dic = InitSample(dic);
            List<double> dou_li = new List<double>();
            foreach (string feature in Features)
            {
                if (dic.Keys.Contains(feature))
                {
                    dou_li.Add(Convert.ToDouble(dic[feature]));
                }
                else
                {
                    dou_li.Add(0);
                }

            }
            return dou_li;
        }


        /// <summary>
        /// 将特征源数据转换为键值
        /// </summary>
        /// <param name="ForecastFeature"></param>
        /// <param name="SV"></param>
        /// <param name="func">加载样本的函数</param>
        /// <returns></returns>
        public Dictionary<string, object> SV_TO_DIC(string ForecastFeature, SampleView SV, Func<string, List<Dictionary<string, object>>, List<Dictionary<string, object>>> func)
        {
            // Builds one row by merging groups in EB_DEFAULT_DATA order. Groups in the view that
            // are not listed in EB_DEFAULT_DATA are ignored.
            Dictionary<string, object> dic = new Dictionary<string, object>();

            //读取默认数据列表
            EB_DEFAULT_DATA.ForEach(r =>
            {
                // If the view holds a non-empty list for the group, func receives the group id and
                // list, and its first returned row is used. A group that is present but empty adds
                // nothing. An absent group falls back to the first default row.
                SampleSet sampleSet = SV.Sample_Li.Where(m => m.SampleGroup_id == r.SampleGroup_id).FirstOrDefault();
                if (sampleSet != null)
                {
                    //函数加载特征数据
                    if (sampleSet.SampleList != null && sampleSet.SampleList.Count > 0)
                    {
                        Dictionary<string, object> dic_one = func(sampleSet.SampleGroup_id, sampleSet.SampleList).FirstOrDefault() ?? new Dictionary<string, object>();
                        // A key that appears in two groups makes dic.Add throw, so the groups must
                        // have disjoint fields apart from the key column.
                        foreach (KeyValuePair<string, object> kv in dic_one)
                        {
                            //剔除主键
                            if (kv.Key == EB_SAMPLE_PK)
                            {
                                continue;
                            }
                            else
                                dic.Add(kv.Key, kv.Value);
                        }
                    }
                }
                else
                {
                    Dictionary<string, object> dic_one = r.SampleList.FirstOrDefault() ?? new Dictionary<string, object>();
                    foreach (KeyValuePair<string, object> kv in dic_one)
                    {
                        //剔除主键
                        if (kv.Key == EB_SAMPLE_PK)
                        {
                            continue;
                        }
                        else
                            dic.Add(kv.Key, kv.Value);
                    }
                }
            });
            return dic;
        }

        /// <summary>
        /// 校验机器预测值和正确值
        /// </summary>
        /// <param name="func"></param>
        /// <returns></returns>
        public List<SampleView> CheckForecast(Func<string, List<Dictionary<string, object>>, List<Dictionary<string, object>>> func)
        {
            // Only the first entry of ForecastFeature is checked.
            List<SampleView> ex_li = new List<SampleView>();

            Org_Sample.ForEach(o =>
            {
                //通过样本数据预测相应值
                double orgValue = Forecast(ForecastFeature[0], o, func);

                // Finds the stored row by the string form of its EB_SAMPLE_PK value, so each
                // source view needs a stored row with the same PK.
                Dictionary<string, object> dic = Sample.Where(r => r[EB_SAMPLE_PK].ToString() == o.PK).FirstOrDefault();
                double sampleValue = Forecast(dic, ForecastFeature[0]);

                //不相等时候，找出样本差别
                if (orgValue != sampleValue)
                {
                    // The two predictions are compared for exact equality. On any difference, the
                    // view records each position in Features where the encoded inputs differ.
                    SampleView sv = new SampleView();
                    sv.PK = o.PK;
                    //计算当前特征值
                    var SV_Dic = SV_TO_DIC(ForecastFeature[0], o, func);
                    List<double> orgValues = DIC_TO_DOUBLE(SV_Dic);
                    List<double> sampleValues = DIC_TO_DOUBLE(dic);
                    for (int i = 0; i < Features.Count; i++)
                    {
                        if (orgValues[i] != sampleValues[i])
                        {
                            // SampleGroup_id holds the feature name and the description holds both
                            // values, e.g. "ORG：30 | SAMPLE：31".
                            sv.Sample_Li.Add(new SampleSet()
                            {
                                SampleGroup_id = Features[i],
                                SampleGroup_desc = "ORG：" + orgValues[i] + " | SAMPLE：" + sampleValues[i]
                            });
                        }
                    }
                    ex_li.Add(sv);
                }
            });
            return ex_li;
        }
    }
}
