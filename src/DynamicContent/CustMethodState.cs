/*
 * Keeps one process-wide table of per-method records, keyed by method ID. Each record holds the
 * parsed version, error state, a flag for data-reading methods and the load time. Update builds a
 * new record and replaces any earlier one for the same ID, so only the latest call's values
 * survive. Clear empties the table. Exist, GetInfo and IsReadMethod form a chain, and each passes
 * a condition to EX.Error before reading the table.
 */
using EB_CORE;
using System;
using System.Collections.Generic;
using System.Web;

namespace MibeLix.DynamicContent
{
    /// <summary>
    /// 记录自定义接口状态
    /// </summary>
    public class CustMethodState
    {
        private string _MethodID;
        private int _Version = 0;
        private bool _HasError = false;
        private string _ErrorMsg;
        private bool _readMethod = false;
        private DateTime _LoadTime;
        public string MethodID { get => _MethodID; set => _MethodID = value; }
        public int Version { get => _Version; set => _Version = value; }
        public bool HasError { get => _HasError; set => _HasError = value; }
        public string ErrorMsg { get => _ErrorMsg; set => _ErrorMsg = value; }
        public bool readMethod { get => _readMethod; set => _readMethod = value; }
        public DateTime LoadTime { get => _LoadTime; set => _LoadTime = value; }
        /// <summary>
        /// Static, so every caller shares it. Values are whole records, so one Update replaces all
        /// fields for that ID rather than merging them.
        /// </summary>
        static Dictionary<string, CustMethodState> list = new Dictionary<string, CustMethodState>();
        /// <summary>
        /// 标记当前是否正在读取自定义接口类型1
        /// </summary>
        internal static bool IsReading1 = false;
        /// <summary>
        /// 标记当前是否正在读取自定义接口类型2
        /// </summary>
        internal static bool IsReading2 = false;
        /// <summary>
        /// 记录自定义接口状态
        /// </summary>
        /// <param name="id">MethodId</param>
        /// <param name="version">Version</param>
        /// <param name="isReadMethod">是否是获取数据的接口</param>
        /// <param name="hasError">是否有错误</param>
        /// <param name="errmsg">错误信息</param>
        public static void Update(string id, string version, bool isReadMethod, bool hasError = false, string errmsg = "")
        {
            int ver = 0;
            // A version string "7" gives ver 7. Text that int.TryParse rejects, such as "v2",
            // leaves ver at 0. "1000" is the fallback handed to IfEmpty.
            int.TryParse(version.IfEmpty("1000"), out ver);
            var d = new CustMethodState()
            {
                MethodID = id,
                Version = ver,
                HasError = hasError
            ,
                ErrorMsg = errmsg,
                readMethod =isReadMethod,
                LoadTime = DateTime.Now
            };
            // The indexer replaces an existing entry. Add alone would throw ArgumentException on a
            // duplicate ID.
            if (list.ContainsKey(id))
            {
                list[id] = d;
            }
            else
            {
                list.Add(id, d);
            }
        }
        /// <summary>
        /// 清空
        /// </summary>
        public static void Clear()
        {
            list.Clear();
        }
        /// <summary>
        /// 检查该方法是否存在
        /// </summary>
        /// <param name="id">id</param>
        /// <returns></returns>
        public static bool Exist(string id)
        {
            // The condition is true only when DyAction and DyContent are both empty. The lookup
            // below does not depend on it.
            EX.Error(DynamicMethod.DyAction.Count + DynamicMethod.DyContent.Count == 0, "当前未加载自定义接口");
            return list.ContainsKey(id);
        }
        /// <summary>
        /// 获取信息
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static CustMethodState GetInfo(string id)
        {
            // Calling Exist runs the loaded-methods check first. If execution continues with an
            // absent ID, list[id] throws KeyNotFoundException.
            EX.Error(!Exist(id), "当前方法不存在！");
            return list[id];
        }
        /// <summary>
        /// 判断给定方法名称是否是读方法
        /// </summary>
        /// <param name="methodID"></param>
        /// <returns></returns>
        public static bool IsReadMethod(string methodID)
        {
            // Goes through GetInfo's checks and returns the flag from the latest Update for this
            // ID.
            return GetInfo(methodID).readMethod;
        }
    }
}
