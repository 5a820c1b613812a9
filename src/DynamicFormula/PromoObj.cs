using System;
using Microsoft.Win32;

namespace MibeLix.DynamicFormula
{
    /// <summary>
    /// 自己少用原程序表达式测算模型
    /// </summary>
    public class PromoObj
    {
        /// <summary>
        /// 实体对象
        /// </summary>
        public object EB_PARAM { get; set; }
        /// <summary>
        /// 程序触发点，是否用到不清楚
        /// </summary>
        public string EB_TRIGGER { get; set; }
        /// <summary>
        /// 程序过滤表达式
        /// </summary>
        public Func<dynamic, bool> EB_CONDITION_EXP { get; set; }
        /// <summary>
        /// 程序运算表达式
        /// </summary>
        public Func<dynamic, dynamic> EB_ALGORITHM_EXP { get; set; }
        /// <summary>
        /// 用实体对象，拼装到公式中
        /// </summary>
        public Delegate Action { get; set; }
    }
}
