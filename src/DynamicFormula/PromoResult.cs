using Microsoft.Win32;

namespace MibeLix.DynamicFormula
{
    /// <summary>
    /// 表达式测算结果VO
    /// </summary>
    public class PromoResult
    {
        /// <summary>
        /// 唯一标识
        /// </summary>
        public string EB_FORMULA_ID { get; set; }

        /// <summary>
        /// 参数模型
        /// </summary>
        public string EB_PARAMS { get; set; }

        /// <summary>
        /// 执行表达式
        /// </summary>
        public string EB_CONDITION_EXP { get; set; }

        /// <summary>
        /// 计算表达式
        /// </summary>
        public string EB_ALGORITHM_EXP { get; set; }

        public string EB_ALGORITHM_EXP_RP { get; set; }

        /// <summary>
        /// 表达式计算结果
        /// </summary>
        public decimal DATA { get; set; }
    }
}
