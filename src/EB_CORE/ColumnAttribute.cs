/*
 * Attribute carrying a column's comment, maximum length and whether it accepts null.
 */
using System;

namespace EB_CORE
{
    /// <summary>
    /// 字段说明标签：注释、长度、是否可空
    /// </summary>
    public class ColumnAttribute : Attribute
    {
        public string Comment { get; set; }
        public int Length { get; set; }
        public bool NullAble { get; set; }
    }
}
