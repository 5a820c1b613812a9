using Microsoft.Win32;

namespace MibeLix.DynamicFormula
{
    /// <summary>
    /// 公式明细
    /// </summary>
    public class EB_FORMULA_D
    {
        /// <summary>
        /// 计算表达式唯一标识
        /// </summary>
        public string EB_RULE_ID { get; set; }
        /// <summary>
        /// 过滤表达式example:结算大类 = 10,结算小类 = 1001
        /// </summary>
        public string EB_CONDITION_EXP { get; set; }
        /// <summary>
        /// 计算表达式example:期初*9+本期增加-本期减少+本期增加     to_char(((收回本金 + 本期增加)-(本期减少+期初))/(期初+本期增加))
        /// </summary>
        public string EB_ALGORITHM_EXP { get; set; }
        /// <summary>
        /// 计算表达式描述
        /// </summary>
        public string EB_RULE_DESCI { get; set; }
        /// <summary>
        /// 维度的唯一标识
        /// </summary>
        public string EB_FORMULA_ID { get; set; }
    }
}
