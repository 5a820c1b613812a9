/*
 * Holds a fitted multiple linear regression's outputs, coefficients, constant, accuracy and
 * per-feature values, and builds a display summary of those features. GetKeyfeature keeps the
 * leading topcount entries of oobvalue_li in their stored order and folds the rest into one "其他"
 * entry. It then rewrites each feature name through a field-description table.
 */
using Accord.Statistics.Models.Regression.Linear;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace MibeLix.BigData
{
    /// <summary>
    /// 特征对象
    /// </summary>
    public class ForecastObject
    {
        /// <summary>
        /// 特征名称
        /// </summary>
        public string ForecastFeature { get; set; }
        /// <summary>
        /// 正确输出
        /// </summary>
        public double[] outputs { get; set; }
        /// <summary>
        /// 结果目标
        /// </summary>
        public MultipleLinearRegression target { get; set; }
        /// <summary>
        /// 系数矩阵
        /// </summary>
        public double[] Coefficient { get; set; }
        /// <summary>
        /// 常量
        /// </summary>
        public double Constant { get; set; }
        /// <summary>
        /// 特征值
        /// </summary>
        public List<OOBValue> oobvalue_li { get; set; }
        /// <summary>
        /// 准确率（平均绝对百分比误差 ）
        /// </summary>
        public double Accuracy { get; set; }
        /// <summary>
        /// 获取关键因子
        /// </summary>
        /// <param name="topcount">获取关键因素个数</param>
        /// <param name="FieldDesci">字段说明</param>
        /// <returns></returns>
        public List<OOBValue> GetKeyfeature(int topcount, List<Dictionary<string, object>> FieldDesci)
        {
            // A topcount above the list size is clamped, so every entry is returned and no "其他"
            // row is added; for example, 10 requested from 4 entries gives 4.
            if (topcount > this.oobvalue_li.Count)
            {
                topcount = this.oobvalue_li.Count;
            }
            var bigli = common.ObjDeepClone(this.oobvalue_li.Take(topcount).ToList());
            var smallli = this.oobvalue_li.Skip(topcount).ToList();
            if (smallli.Count > 0)
            {
                // The remaining entries' Value and Ratio are summed; for example, tail Ratios of
                // 0.1 and 0.05 give the "其他" row a Ratio of 0.15.
                bigli.Add(new OOBValue()
                {
                    FeatureName = "其他",
                    Value = smallli.Sum(n => n.Value),
                    Ratio = smallli.Sum(n => n.Ratio)
                });
            }
            //根据字段说明，替换特征名称
            bigli.ForEach(o =>
            {
                // A name holding several features joined by '|' is split, and each part is
                // translated separately.
                var featurelist = o.FeatureName.Split('|').ToList();
                string newstr = "";
                featurelist.ForEach(r =>
                {
                    // When several rows share a FIELD, the first match supplies the description.
                    var descRow = FieldDesci.Where(n => n["FIELD"].ToString() == r).FirstOrDefault();
                    if (descRow != null)
                    {
                        // Every part, described or not, gets a trailing space, so "a|b" with only
                        // a described becomes "DescA b ", ending in a space.
                        newstr += descRow["DESCI"].ToString() + " ";
                    }
                    else
                    {
                        newstr += r + " ";
                    }
                });
                o.FeatureName = newstr;
            });
            return bigli;
        }
    }
}
