/*
 * Holds the descriptive data for multi-dimensional analysis: a tag that points at a field, and a
 * dimension that carries its SQL, flags, key type, loaded rows and a list of value ranges. The
 * dimension's BinarySearch converts a value to the key type and finds the range in that list that
 * contains it.
 */
using System;
using System.Collections.Generic;
using EB_CORE;

namespace MibeLix
{
    /// <summary>
    /// 多维分析标签
    /// </summary>
    public class BI_Tag
    {
        /// <summary>
        /// 标签指向字段
        /// </summary>
        public string EB_TAG_FIELD { get; set; }
        /// <summary>
        /// 标签描述
        /// </summary>
        public string EB_TAG_DESC { get; set; }
    }
    /// <summary>
    /// 多维分析维度
    /// </summary>
    public class BI_Dimension
    {
        /// <summary>
        /// 维度所指向的表ID
        /// </summary>
        public string EB_DIMENSION_ID { get; set; }
        /// <summary>
        /// 维度字段
        /// </summary>
        public string EB_FIELD { get; set; }
        /// <summary>
        /// 描述
        /// </summary>
        public string EB_DESC { get; set; }
        /// <summary>
        /// 维度SQL语句
        /// </summary>
        public string EB_DIMENSION_SQL { get; set; }
        /// <summary>
        /// 维度是否为特殊的单层维
        /// 如果为特殊单层维，在校验时会将查询的维度条件值拼接进SQL
        /// </summary>
        public bool EB_SPECIAL { get; set; }
        /// <summary>
        /// 是否为多层级维度
        /// </summary>
        public bool EB_MUTI_LEVEL { get; set; }
        /// <summary>
        /// 单层维度主键字段类型
        /// </summary>
        public MType EB_TYPE { get; set; }
        /// <summary>
        /// 单层维度数据集合
        /// </summary>
        public List<Dictionary<string,object>> EB_DIMENSION_DATA { get; set; }
        /// <summary>
        /// 多层级维度的维度数据集合
        /// </summary>
        public List<Dictionary<string, object>> EB_MUT_DIMENSION_DATA { get; set; }

        /// <summary>
        /// BinarySearch expects these ranges sorted ascending by FromValue and not overlapping.
        /// </summary>
        public List<BI_Division> division { get; set; }

        /// <summary>
        /// Returns the range whose inclusive bounds contain the value, or null when no range
        /// matches.
        /// </summary>
        public BI_Division BinarySearch(dynamic value)
        {
            int start = 0;
            // On an empty list, end is -1, so the loop is skipped and null is returned.
            int end = division.Count - 1;
            int mid;
            dynamic _value=null;
            if(EB_TYPE== MType.Int)
            {
                // Int keys are parsed from the value's text as double, so fractional input also
                // works.
                _value = Convert.ToDouble(value.ToString());
            }
            else if(EB_TYPE==MType.Decimal)
            {
                _value = Convert.ToDecimal(value.ToString());
            }
            else if(EB_TYPE==MType.DateTime)
            {
                _value = Convert.ToDateTime(value.ToString());
            }
            while (start <= end)
            {
                mid = (start + end) / 2;
                // Both bounds are inclusive.
                if ((division[mid].FromValue <= _value) && ((_value) <= division[mid].ToValue))
                {
                    return this.division[mid];
                }
                else if ((_value) > division[mid].FromValue)
                {
                    start = mid + 1;
                }
                else
                {
                    end = mid - 1;
                }
            }
            // Reached when the value falls in a gap between ranges or outside all of them.
            return null;
        }
    }
}
