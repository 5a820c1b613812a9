using Microsoft.Win32;
using System.Collections.Generic;

namespace MibeLix.DynamicFormula
{
    /// <summary>
    /// 公式表头
    /// </summary>
    public class EB_FORMULA_H
    {
        /// <summary>
        /// 维度的唯一标识
        /// </summary>
        public string EB_FORMULA_ID { get; set; }
        /// <summary>
        /// 参数SQL
        /// </summary>
        public string EB_FORMULA_SQL { get; set; }
        /// <summary>
        /// 维度说明
        /// </summary>
        public string EB_FORMULA_DESCI { get; set; }
        /// <summary>
        /// 公式明细
        /// </summary>
        public List<EB_FORMULA_D> DETIAL_LI { get; set; }
    }
}
