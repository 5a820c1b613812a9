/*
 * Holds small helpers for normalizing numbers and reshaping tables stored as lists of string-keyed
 * dictionaries, one dictionary per row. LeftJoinData joins two such tables, and ConvertDic pivots
 * one so that distinct values of a column become new columns. When a row has no match, both fill
 * the gap with defaults chosen from the runtime type of sample values. GetDefaultValue maps those
 * types to defaults, and GetDefaultDic applies it to a whole row.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace MibeLix
{
    /// <summary>
    /// Pairs the two values that MinMaxNormalize takes as arguments.
    /// </summary>
    public class Z_Score
    {
        public double Minimum { get; set; }
        public double Denominator { get; set; }
    }

    public static class AIhelper
    {
        /// <summary>
        /// 线性函数数据标准化
        /// </summary>
        /// <param name="CurValue"></param>
        /// <param name="Minimum">极小值</param>
        /// <param name="Denominator">极大值-极小值</param>
        /// <returns></returns>
        public static double MinMaxNormalize(double CurValue, double Minimum, double Denominator)
        {
            // Denominator should be maximum minus minimum, so values in that range map to 0..1.
            // With double arithmetic, a Denominator of zero gives infinity or NaN instead of
            // throwing.
            return (CurValue - Minimum) / Denominator;
        }
        public static double Z_score(List<double> li)
        {
            if (li.Count == 0)
            {
                throw new Exception("计算标准分的数据集合数量为0");
            }
            // Returns the population standard deviation, dividing by Count rather than Count-1.
            // For example, [2,4] gives an average of 3 and squared deviations of 1+1=2, so
            // sqrt(2/2)=1.
            double avg = li.Average();
            double squareSum = 0;
            li.ForEach(o =>
            {
                squareSum += Math.Pow(o - avg, 2);
            });
            return Math.Sqrt(squareSum / li.Count);
        }

        /// <summary>
        /// 表格的左连接,此方法只基于List泛型字典实现
        /// </summary>
        /// <param name="outer">主表</param>
        /// <param name="inner">连接表</param>
        /// <param name="pk">连接字段</param>
        /// <returns></returns>

        public static List<Dictionary<string, object>> LeftJoinData(List<Dictionary<string, object>> outer, List<Dictionary<string, object>> inner, string pk)
        {
            // The first inner row serves as the column template for outer rows that find no match.
            var first = inner.FirstOrDefault();
            // Keys are compared as strings, so a key of 5 as an int matches "5". A row without pk
            // throws, and so does a null key. GroupJoin keeps every outer row in outer order.
            return outer.GroupJoin(inner, o => o[pk].ToString(), i => i[pk].ToString(), (dic, i) =>
            {
                //结果是新的行，不改动主表；同名列保留主表的值
                dic = new Dictionary<string, object>(dic);
                // When several inner rows share a key, only the first is used, so the result has
                // exactly one row per outer row.
                var innerRow = i.FirstOrDefault();
                if (innerRow == null)
                {
                    if (first != null)
                    {
                        foreach (var col in first)
                        {
                            if (col.Key == pk || dic.ContainsKey(col.Key)) { continue; }
                            // Defaults come from the types of the template row's values, and a
                            // null value there throws inside GetDefaultValue.
                            dic.Add(col.Key, GetDefaultValue(col.Value));
                        }
                    }
                }
                else
                {
                    foreach (var col in innerRow)
                    {
                        if (col.Key == pk || dic.ContainsKey(col.Key)) { continue; }
                        dic.Add(col.Key, col.Value);
                    }
                }
                return dic;
            }).ToList();
        }


        /// <summary>
        /// 定性分析中的列变行操作,等价于sql中的列转行
        /// </summary>
        /// <param name="li"></param>
        /// <param name="GroupField"></param>
        /// <param name="CrossField"></param>
        /// <param name="ValueField"></param>
        /// <param name="NullValueAble"></param>
        /// <param name="fieldheader">是否将CrossField值与ValueField值作为一个新列名，这个参数主要是为了解决多个指标如A,B同时做转换时不冲突的问题</param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> ConvertDic(this List<Dictionary<string, object>> li, string GroupField, string CrossField, List<string> ValueField, bool NullValueAble = true, bool fieldheader = false)
        {
            List<Dictionary<string, object>> newli = new List<Dictionary<string, object>>();
            var value_li = ValueField.Select(o =>
            {
                //取第一个非空值的类型，没有数据时默认值为null
                var sample = li.Select(r => r[o]).FirstOrDefault(v => v != null);
                return new FieldDefault<string, object>(o, sample == null ? null : common.GetDefaultFromType(sample.GetType()));

            }).ToList();
            // Each distinct GroupField value becomes one output row, and each distinct CrossField
            // value becomes a column prefix, ordered by first appearance.
            var groups = li.GroupBy(o => o[GroupField].ToString()).ToList();
            var crossli = li.GroupBy(o => o[CrossField].ToString()).Select(r => r.Key).ToList();
            groups.ForEach(o =>
            {
                Dictionary<string, object> row = new Dictionary<string, object>();
                row.Add(GroupField, o.Key);
                var groupRows = o.ToList();
                crossli.ForEach(r =>
                {
                    var key = r;
                    if (fieldheader == true)
                    {
                        // The prefix keeps pivots of different CrossFields apart when they are
                        // merged into one row.
                        key = CrossField + "|" + r;
                    }
                    // If a group has several rows for the same cross value, only the first is
                    // read.
                    var matchdata = groupRows.Where(k => k[CrossField].ToString() == r).FirstOrDefault();
                    if (matchdata != null)
                    {
                        value_li.ForEach(m =>
                        {
                            // Column names are prefix|field. For example, cross value "x" and
                            // value field "v" give "x|v", or "C|x|v" with fieldheader and
                            // CrossField "C".
                            row.Add(key + "|" + m.field, matchdata[m.field]);
                        });
                    }
                    else
                    {
                        if (NullValueAble)
                        {
                            value_li.ForEach(m =>
                            {
                                // Missing cells become DBNull.Value when NullValueAble is set, and
                                // the sampled type default otherwise.
                                row.Add(key + "|" + m.field, DBNull.Value);
                            });
                        }
                        else
                        {
                            value_li.ForEach(m =>
                            {
                                row.Add(key + "|" + m.field, m.def_value);
                            });
                        }
                    }
                });

                newli.Add(row);
            });
            return newli;
        }

        /// <summary>
        /// 根据对象的数据类型返回对应的默认值
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static object GetDefaultValue(object obj)
        {
            // Matching is by exact runtime type, so a null value throws here.
            var type = obj.GetType();
            if (type == typeof(string))
            {
                return "";
            }
            else if (type == typeof(double))
            {
                return 0d;
            }
            else if (type == typeof(decimal))
            {
                return 0m;
            }
            else if (type == typeof(int))
            {
                return 0;
            }
            else if (type == typeof(DateTime))
            {
                return DateTime.MinValue;
            }
            else
            {
                // Any type not listed above, such as long, float or bool, falls back to an empty
                // string.
                return "";
            }
        }
        /// <summary>
        /// 自动根据一行字典里面的数据类型，返回一个适当默认值的字典
        /// </summary>
        /// <param name="li"></param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> GetDefaultDic(List<Dictionary<string, object>> li)
        {
            var newli = new List<Dictionary<string, object>>();
            // A null or empty input yields an empty list. Otherwise the list holds one row with
            // the first row's keys mapped to type defaults.
            if (li != null && li.Count > 0)
            {
                var first = li.FirstOrDefault();
                var dic = new Dictionary<string, object>();
                foreach (var k in first)
                {
                    dic.Add(k.Key, AIhelper.GetDefaultValue(first[k.Key]));
                }
                newli.Add(dic);
            }
            return newli;
        }
    }
}
