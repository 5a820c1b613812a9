/*
 * Declares shared enums for aggregation choices, sort order and report field roles, plus a
 * single-method interface that returns a decimal from any arguments.
 */
using System.Web;
using System.Runtime.Serialization;


namespace MibeLix
{
    public enum ConvergeOption
    {
        /// <summary>
        /// none is the zero value, so an unset ConvertOption field or default(ConvergeOption) reads
        /// as none.
        /// </summary>
        none, 
        sum, 
        avg, 
        max, 
        min,
        count
    }

    public enum Aggregation
    {
        [EnumMember]
        t_Sum, //求和
        [EnumMember]
        t_Avg, //平均
        [EnumMember]
        t_Max, //最大
        [EnumMember]
        t_Min, //最小
        [EnumMember]
        t_Count, //计数
    }

    #region Report附加选项
    /// <summary>
    /// none is zero, so the default for an unset field is none rather than asc.
    /// </summary>
    public enum OrderByType { none, asc, desc }
    public enum FieldOption
    {
        None,
        GroupBy,
        Summary,
        CrossColumn,
        CrossValue
    }
    #endregion


    public interface gongshi
    {
        decimal GetResult(params object[] args);
    }
}
