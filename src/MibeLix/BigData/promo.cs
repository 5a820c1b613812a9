/*
 * Groups a list of string codes, a DataRow predicate and a list of subitem entries in plain
 * get/set properties. The class itself never calls the predicate or fills either list.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace MibeLix.BigData
{
    /// <summary>
    /// 在指定query中给定条件的规格
    /// </summary>
    public class promo
    {
        List<String> _codes;
        /// <summary>
        /// 符合的编码
        /// </summary>
        public List<String> codes
        {
            get { return _codes; }
            set { _codes = value; }
        }

        /// <summary>
        /// Starts as null, so invoking Fun before it is assigned throws a NullReferenceException.
        /// </summary>
        Func<DataRow, bool> _fun;
        /// <summary>
        /// 任何要挑剔处理的方法
        /// </summary>
        public Func<DataRow, bool> Fun
        {
            get { return _fun; }
            set { _fun = value; }
        }

        List<subitem> _items;
        /// <summary>
        /// 取出的媒体清单
        /// </summary>
        public List<subitem> items
        {
            get { return _items; }
            set { _items = value; }
        }

    }
}
