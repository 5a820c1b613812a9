using Microsoft.Win32;

namespace MibeLix.DynamicFormula
{
    /// <summary>
    /// 需要计算的数据结果集
    /// </summary>
    public class FormulaPromo
    {
        /// <summary>
        /// 唯一标识
        /// </summary>
        public string EB_FORMULA_ID { get; set; }

        /// <summary>
        /// 执行表达式
        /// </summary>
        public string EB_CONDITION_EXP { get; set; }

        /// <summary>
        /// 计算表达式
        /// </summary>
        public string EB_ALGORITHM_EXP { get; set; }
    }
}
