/*
 * Pairs one string key with a list of subitem entries, storing both through plain get/set
 * properties with no checks.
 */
using System;
using System.Collections.Generic;

namespace MibeLix.BigData
{
    /// <summary>
    /// 分组用的集合
    /// </summary>
    public class groupitems
    {
        String _key;
        /// <summary>
        /// 分组名称(多次分组则将此名称的值使用[dynamic]型态)
        /// </summary>
        public String key
        {
            get { return _key; }
            set { _key = value; }
        }

        /// <summary>
        /// Starts as null; the setter keeps the caller's list reference itself.
        /// </summary>
        List<subitem> _items;
        /// <summary>
        /// 被分组的左边
        /// </summary>
        public List<subitem> items
        {
            get { return _items; }
            set { _items = value; }
        }
    }
}
