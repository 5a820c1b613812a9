/*
 * Data shapes for user-defined reports. The extended report adds a list of extended parameters to
 * EB_REPORT_DIY_BASE. Each extended parameter adds dropdown rows to the base fields: key,
 * description, data type, control type, required flag and dropdown SQL. A separate class pairs a
 * column field with its title.
 */
using System.Collections.Generic;

namespace MibeLix.DIYReport
{
    /// <summary>
    /// 自定义报表及其参数
    /// </summary>
    public class EB_REPORT_DIY_EXT : EB_REPORT_DIY_BASE
    {
        public List<EB_REPORT_DIY_PARAM_EXT> PARAM_LI { get; set; }
    }

    /// <summary>
    /// 自定义报表参数（EB_REPORT_DIY_PARAM）
    /// </summary>
    public class EB_REPORT_DIY_PARAM_BASE
    {
        public string EB_REPORT_ID { get; set; }
        public string EB_KEY { get; set; }
        public string EB_DESC { get; set; }
        public string EB_DATATYPE { get; set; }
        public string EB_CONTRALTYPE { get; set; }
        public string EB_NECESSARY { get; set; }
        /// <summary>
        /// 下拉数据SQL
        /// </summary>
        public string EB_SQL { get; set; }
    }

    /// <summary>
    /// 报表参数及其下拉数据（key/value）
    /// </summary>
    public class EB_REPORT_DIY_PARAM_EXT : EB_REPORT_DIY_PARAM_BASE
    {
        /// <summary>
        /// Each list element is one dropdown row, held as a string-to-string dictionary rather than
        /// as a DropDownItem pair.
        /// </summary>
        public List<Dictionary<string, string>> DROPDOWN_DATA { get; set; }
    }

    /// <summary>
    /// 报表列的标题（EB_REPORT_DIY.EB_COLUMN的元素）
    /// </summary>
    public class EB_REPORT_DIY_COLUMN
    {
        public string EB_FIELD { get; set; }
        public string EB_DESCI { get; set; }
    }
}
