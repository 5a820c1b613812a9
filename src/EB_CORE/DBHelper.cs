/*
 * Static helpers that run a query on one lazily created default DataAccess. They reshape the rows
 * as a JSON array, as JSON objects indexed by a column value, or as a list of first-column
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace MibeLix
{
    /// <summary>
    /// 默认连接上的常用查询
    /// </summary>
    public static class DBHelper
    {
        static DataAccess _dataaccess;

        /// <summary>
        /// 默认连接（appSettings）
        /// </summary>
        public static DataAccess dataaccess
        {
            // The connection object is created on first use and reused afterwards.
            get { return _dataaccess ?? (_dataaccess = new DataAccess()); }
        }

        public static JArray GetJArray(string sql, List<dsParams> param = null)
        {
            return JArray.FromObject(dataaccess.GetDynamicList(sql, param));
        }

        /// <summary>
        /// 以某列的值为键的行
        /// </summary>
        public static Dictionary<string, JObject> GetKeyRow(string sql, string keyColumn)
        {
            var dic = new Dictionary<string, JObject>();
            foreach (var row in dataaccess.GetDynamicList(sql))
            {
                // When two rows share a key, the later row replaces the earlier one. A null key
                // becomes "" through Convert.ToString.
                dic[Convert.ToString(row[keyColumn])] = JObject.FromObject(row);
            }
            return dic;
        }

        /// <summary>
        /// 第一列的值
        /// </summary>
        public static List<string> GetOneDimArray(string sql, List<dsParams> param = null)
        {
            // Convert.ToString turns a null first value into an empty string.
            return dataaccess.GetDynamicList(sql, param).Select(o => Convert.ToString(o.Values.First())).ToList();
        }
    }
}
