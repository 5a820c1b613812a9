using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using EB_CORE;
using EB_CORE.Transform;
using Newtonsoft.Json;

namespace MibeLix
{
    /// <summary>
    /// 公共帮助
    /// </summary>
    public static class common
    {
        static readonly ConcurrentDictionary<string, object> lockers = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// 按键取同一个锁对象
        /// </summary>
        public static object GetLocker(string key)
        {
            return lockers.GetOrAdd(key, k => new object());
        }

        /// <summary>
        /// 追加一行日志到 path\title.log（path为空时为程序目录下的Log\）
        /// </summary>
        public static void WriteLog(string path, string title, string content)
        {
            string dir = string.IsNullOrEmpty(path) ? NH.GetFilePath("Log/") : path;
            Directory.CreateDirectory(dir);
            lock (GetLocker("WriteLog"))
            {
                File.AppendAllText(Path.Combine(dir, title + ".log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + content + Environment.NewLine);
            }
        }

        /// <summary>
        /// 给异常附加异常码
        /// </summary>
        public static Exception SetErrCode(Exception ex, string code)
        {
            ex.Data["ErrCode"] = code;
            return ex;
        }

        /// <summary>
        /// 给异常附加给用户看的提示
        /// </summary>
        public static Exception SetFriendlyMsg(Exception ex, string msg)
        {
            ex.Data["FriendlyMsg"] = msg;
            return ex;
        }

        /// <summary>
        /// 经JSON深度复制（可转为结构相同的另一类型；DataTable/DataRow转为字典）
        /// </summary>
        public static T ObjDeepClone<T>(object obj)
        {
            var row = obj as DataRow;
            if (row != null)
                obj = row.Table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => row[c]);
            var dt = obj as DataTable;
            if (dt != null)
                obj = dt.AsEnumerable().Select(r => ObjDeepClone<Dictionary<string, object>>(r)).ToList();
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj));
        }

        public static T ObjDeepClone<T>(T obj)
        {
            return ObjDeepClone<T>((object)obj);
        }

        static readonly ConcurrentDictionary<string, Tuple<DateTime, object>> cache = new ConcurrentDictionary<string, Tuple<DateTime, object>>();

        /// <summary>
        /// 取缓存，不存在或超过ttl毫秒时重新取值
        /// </summary>
        public static T GetCache<T>(Func<T> getter, string key, int ttl)
        {
            Tuple<DateTime, object> item;
            if (cache.TryGetValue(key, out item) && item.Item1 > DateTime.Now)
                return (T)item.Item2;
            T value = getter();
            cache[key] = Tuple.Create(DateTime.Now.AddMilliseconds(ttl), (object)value);
            return value;
        }
    }
}
