using Microsoft.Win32;

namespace MibeLix.DynamicFormula
{
    /// <summary>
    /// 表达式计算结果VO
    /// </summary>
    public class FormulaResult
    {
        /// <summary>
        /// 维度唯一标识
        /// </summary>
        public string EB_FORMULA_ID { get; set; }
        /// <summary>
        /// 计算表达式唯一标识
        /// </summary>
        public string EB_RULE_ID { get; set; }
        /// <summary>
        /// 表达式计算结果
        /// </summary>
        public dynamic DATA { get; set; }
    }
}
