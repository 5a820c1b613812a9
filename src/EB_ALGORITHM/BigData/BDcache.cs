/*
 * Plain data holder that bundles a computation time, a SQL text and a string-keyed dictionary of
 * subitem lists. Its properties only read and write backing fields, with no validation or copying.
 */
using System;
using System.Collections.Generic;

namespace MibeLix.BigData
{
    /// <summary>
    /// 大数据计算快取
    /// </summary>
    public class BDcache
    {
        DateTime _start;
        /// <summary>
        /// 指定计算的时间
        /// </summary>
        public DateTime start
        {
            get { return _start; }
            set { _start = value; }
        }

        String _EB_SEARCH_SQL;
        /// <summary>
        /// 指定计算的SQL
        /// </summary>
        public String EB_SEARCH_SQL
        {
            get { return _EB_SEARCH_SQL; }
            set { _EB_SEARCH_SQL = value; }
        }

        /// <summary>
        /// Starts as null, so the dictionary must be assigned before entries are read or added.
        /// </summary>
        Dictionary<String, List<subitem>> _data;
        /// <summary>
        /// 缓存资料
        /// </summary>
        public Dictionary<String, List<subitem>> data
        {
            get { return _data; }
            set { _data = value; }
        }
    }
}
