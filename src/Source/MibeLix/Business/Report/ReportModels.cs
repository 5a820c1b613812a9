/*
 * Data shapes for dynamic reports. A report definition holds its ID, description, SQL, a flag for
 * whether it is new when saved, and a list of column settings. A read-data request carries such a
 * column list together with MemoryCondition entries and a user ID. Each column setting may carry
 * its own list of dropdown key/value items.
 */
using System.Collections.Generic;
using EB_CORE;

namespace MibeLix
{
    /// <summary>
    /// 动态报表的列设置
    /// </summary>
    public class ColumnsData
    {
        public string Field { get; set; }
        public string Desc { get; set; }
        /// <summary>
        /// 行合计分组：同组的数值列在行尾合计
        /// </summary>
        public string RightSumGroup { get; set; }
        /// <summary>
        /// 下拉选项SQL（第一列为键，第二列为值）
        /// </summary>
        public string DropDownSql { get; set; }
        public MType Type { get; set; }
        public bool Visable { get; set; }
        /// <summary>
        /// 列尾合计
        /// </summary>
        public bool BottomSum { get; set; }
        public ConvergeOption Converge { get; set; }
        public FieldOption Option { get; set; }
        public OrderByType Sort { get; set; }
        public List<DropDownItem> DropDownList { get; set; }
    }

    public class DropDownItem
    {
        public string key { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// 动态报表（EB_REPORT_DYNAMIC）
    /// </summary>
    public class EB_REPORT_DYNAMIC
    {
        public string EB_REPORT_ID { get; set; }
        public string EB_REPORT_DESC { get; set; }
        public string EB_REPORT_SQL { get; set; }
        /// <summary>
        /// 保存时是否为新报表
        /// </summary>
        public bool EB_ISNEW { get; set; }
        public List<ColumnsData> ColData_li { get; set; }
    }

    /// <summary>
    /// 报表取数请求（保存在会话中）
    /// </summary>
    public class ReadDataReq
    {
        public string EB_REPORT_ID { get; set; }
        /// <summary>
        /// This has the same element type as EB_REPORT_DYNAMIC.ColData_li, so a report's column
        /// list can be placed here without conversion.
        /// </summary>
        public List<ColumnsData> ColData_li { get; set; }
        public List<MemoryCondition> mcli { get; set; }
        public string EB_USERID { get; set; }
    }
}
