/*
 * Static helpers shared across the code: file and database logging, caching and locking, copying
 * and converting objects, schedule checks, encryption, HTTP posting, and describing result
 * columns. Two process-wide dictionaries hold the shared state. lockers hands out one lock object
 * per key, and WriteLog uses one to keep appends apart. cache holds values with an expiry time for
 * GetCache, which DataAccess.GetDynamicList calls when useCache is set. Column inspection runs a
 * query that returns no rows through DataAccess.FillReader and reads only the reader's schema.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Remoting.Messaging;
using System.Web;
using EB_CORE;
using EB_CORE.Transform;
using Newtonsoft.Json;

namespace MibeLix
{
    /// <summary>
    /// 接口调用日志（CloudApi 的日志池写入 EB_CRM_LOG）
    /// </summary>
    public class CRMLogInfo
    {
        public string EB_USER { get; set; }
        public string EB_METHOD { get; set; }
        public string EB_REQUEST { get; set; }
        public string EB_RESPONSE { get; set; }
        public string EB_STATUS { get; set; }
        /// <summary>
        /// Set when the object is created, not when the log is written.
        /// </summary>
        public DateTime EB_LOG_TIME { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// 结果集的列：列名与数据库类型名
    /// </summary>
    public class DataColumnInfo
    {
        public string Field { get; set; }
        public string DBType { get; set; }
    }

    /// <summary>
    /// 公共帮助
    /// </summary>
    public static class common
    {
        /// <summary>
        /// Entries are never removed, so each distinct key keeps its lock object for the life of
        /// the process.
        /// </summary>
        static readonly ConcurrentDictionary<string, object> lockers = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// 按键取同一个锁对象
        /// </summary>
        public static object GetLocker(string key)
        {
            // GetOrAdd stores only one object per key, so every caller asking for the same key
            // locks on the same object.
            return lockers.GetOrAdd(key, k => new object());
        }

        /// <summary>
        /// 追加一行日志到 path\title.log（path为空时为程序目录下的Log\）
        /// </summary>
        public static void WriteLog(string path, string title, string content)
        {
            string dir = string.IsNullOrEmpty(path) ? NH.GetFilePath("Log/") : path;
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(dir);
            // One lock covers every log file, so concurrent writers in this process append whole
            // lines even when they use different titles.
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
            // Stored in Exception.Data so the code travels with the exception. Returning ex allows
            // throw SetErrCode(...) in one expression.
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
        /// 经JSON深度复制（可转为结构相同的另一类型；DataRow转为字典）
        /// </summary>
        public static T ObjDeepClone<T>(object obj)
        {
            var row = obj as DataRow;
            if (row != null)
            {
                // A DataRow is first turned into a column-to-value dictionary, so T should have
                // keys or members that match the column names.
                obj = row.Table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => row[c]);
            }
            // The round trip through JSON text copies only what serializes, and the result shares
            // no references with the source. T may differ from the source type.
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj));
        }

        public static T ObjDeepClone<T>(T obj)
        {
            // The cast to object sends the call to the general overload instead of back into this
            // one.
            return ObjDeepClone<T>((object)obj);
        }

        public static T JsonToObj<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// 类型的默认值：值类型为其零值，字符串为空串，其他为null
        /// </summary>
        public static object GetDefaultFromType(Type type)
        {
            if (type.IsValueType)
            {
                // Gives the zero value, for example 0 for int and false for bool. For int? it
                // gives null.
                return Activator.CreateInstance(type);
            }
            return type == typeof(string) ? "" : null;
        }

        static readonly ConcurrentDictionary<string, Tuple<DateTime, object>> cache = new ConcurrentDictionary<string, Tuple<DateTime, object>>();

        /// <summary>
        /// 取缓存，不存在或超过ttl毫秒时重新取值
        /// </summary>
        public static T GetCache<T>(Func<T> getter, string key, int ttl)
        {
            Tuple<DateTime, object> item;
            // A stored entry is used only while its expiry is later than now. Expired entries are
            // not removed, only replaced on the next request for the key. The stored object is
            // cast back to T, so a key must always be used with the same T.
            if (cache.TryGetValue(key, out item) && item.Item1 > DateTime.Now)
            {
                return (T)item.Item2;
            }
            T value = getter();
            // The expiry is set after getter returns, so ttl counts from the end of the work; a
            // ttl of 60000 keeps the value for one minute.
            cache[key] = Tuple.Create(DateTime.Now.AddMilliseconds(ttl), (object)value);
            return value;
        }
    
        /// <summary>
        /// 夜间任务今天是否该执行：从未计算过（calOnce为0）时执行；否则按周期
        /// D 每vector天（按一年中的第几天），W 每周第vector天（1为周一），M 每月第vector日（超过当月天数为月末），其他不执行
        /// </summary>
        public static bool NightJobCycle(string cycle, int vector, int calOnce)
        {
            if (calOnce == 0)
            {
                return true;
            }
            var today = DateTime.Today;
            switch ((cycle ?? "").Trim().ToUpper())
            {
                case "D":
                    // A vector of 1 or less runs daily. Otherwise the job runs on days whose
                    // day-of-year divides by vector: vector 7 gives days 7, 14 up to 364, and the
                    // count restarts each year.
                    return vector <= 1 || today.DayOfYear % vector == 0;
                case "W":
                    // DayOfWeek numbers Sunday as 0, so it is mapped to 7, giving Monday 1 through
                    // Sunday 7. Vector 3 matches Wednesday.
                    return (today.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)today.DayOfWeek) == vector;
                case "M":
                    // Vector 31 matches day 30 in a 30-day month and the last day of February. A
                    // vector of 0 or less never matches.
                    return today.Day == Math.Min(vector, DateTime.DaysInMonth(today.Year, today.Month));
            }
            return false;
        }

        /// <summary>
        /// 宿主为当前请求（HttpContext.Items）或当前线程（CallContext）保存的项
        /// </summary>
        public static T GetTHitem<T>(string key)
        {
            var ctx = HttpContext.Current;
            // Request items win when a web request is active and holds the key. Otherwise the
            // logical call context is read, which flows into async continuations.
            object item = ctx != null && ctx.Items.Contains(key) ? ctx.Items[key] : CallContext.LogicalGetData(key);
            // Throws InvalidCastException when the stored item is not a T.
            return item == null ? default(T) : (T)item;
        }

        /// <summary>
        /// 对称加密（AES，密钥取用户密钥的SHA256），结果为Base64：随机IV + 密文
        /// </summary>
        public static string Encrypt(string plain, string key)
        {
            using (var aes = Aes.Create())
            {
                // SHA256 gives 32 bytes, so any key text yields a 256-bit AES key. A null key
                // hashes as the empty string.
                aes.Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(key ?? ""));
                // A new IV for each call makes the same text encrypt differently every time. The
                // 16-byte IV goes in front of the ciphertext so that Decrypt can recover it.
                aes.GenerateIV();
                var data = Encoding.UTF8.GetBytes(plain);
                var cipher = aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
                return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
            }
        }

        /// <summary>
        /// 解密Encrypt的结果，密钥不对时抛出异常
        /// </summary>
        public static string Decrypt(string cipher, string key)
        {
            var all = Convert.FromBase64String(cipher);
            using (var aes = Aes.Create())
            {
                aes.Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(key ?? ""));
                // Follows Encrypt's layout: the first 16 bytes are the IV and the rest is
                // ciphertext.
                aes.IV = all.Take(16).ToArray();
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(all, 16, all.Length - 16));
            }
        }

        /// <summary>
        /// POST JSON字符串，返回应答
        /// </summary>
        public static string webpost(string data, string url)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                // WebClient throws WebException for an error status, so an error response arrives
                // as an exception rather than as returned text.
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return client.UploadString(url, data);
            }
        }

        /// <summary>
        /// 日志写入数据库（表名为空时为EB_CRM_LOG）
        /// </summary>
        /// <param name="ignoreError">为true时写入失败不抛出</param>
        public static void WriteDBLog(CRMLogInfo log, bool ignoreError, string tableName, DataAccess ds)
        {
            try
            {
                // The six ? marks line up, in the listed column order, with the six values passed
                // to NH.getParam. The table name goes straight into the SQL text.
                ds.RunQuery("insert into " + (tableName ?? "EB_CRM_LOG") + "(EB_USER,EB_METHOD,EB_REQUEST,EB_RESPONSE,EB_STATUS,EB_LOG_TIME)values(?,?,?,?,?,?)",
                    NH.getParam(log.EB_USER, log.EB_METHOD, log.EB_REQUEST, log.EB_RESPONSE, log.EB_STATUS, log.EB_LOG_TIME));
            }
            catch
            {
                // With ignoreError true, a failed log write does not reach the caller.
                if (!ignoreError)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// 复制同名属性到新类型的对象，再执行map
        /// </summary>
        public static List<T> ObjValueClone<T, F>(List<F> list, Action<T, F> map = null) where T : new()
        {
            // Copies each F property to the T property of the same name when that property is
            // writable and its type is assignable; others are skipped without notice, and map runs
            // afterwards. Example: an int Id on F is not copied to a long Id on T, because
            // reflection does not count the numeric widening.
            var props = typeof(F).GetProperties();
            return list.Select(f =>
            {
                var t = new T();
                foreach (var p in props)
                {
                    var tp = typeof(T).GetProperty(p.Name);
                    if (tp != null && tp.CanWrite && tp.PropertyType.IsAssignableFrom(p.PropertyType))
                    {
                        tp.SetValue(t, p.GetValue(f, null), null);
                    }
                }
                if (map != null)
                {
                    map(t, f);
                }
                return t;
            }).ToList();
        }

        /// <summary>
        /// 结果集的列（默认连接）
        /// </summary>
        public static List<DataColumnInfo> GetDataColumnInfo(string sql)
        {
            return GetDataColumnInfo(DBHelper.dataaccess, sql);
        }

        /// <summary>
        /// 结果集的列：sql可为表名；给出filter时只取在filter中出现的列
        /// </summary>
        public static List<DataColumnInfo> GetDataColumnInfo(DataAccess ds, string sql, string filter = null)
        {
            // Text with no space counts as a table name, so EB_CRM_LOG becomes select * from
            // EB_CRM_LOG.
            if (!sql.Trim().Contains(" "))
            {
                sql = "select * from " + sql;
            }
            // The outer where 1 = 2 returns no rows, so only names and type names are read. The
            // alias t is required for derived tables in MySQL and SQL Server. Disposing the reader
            // also closes its connection.
            using (var r = ds.FillReader("select * from (" + sql + ") t where 1 = 2"))
            {
                var li = new List<DataColumnInfo>();
                for (int i = 0; i < r.FieldCount; i++)
                {
                    li.Add(new DataColumnInfo { Field = r.GetName(i), DBType = r.GetDataTypeName(i) });
                }
                // filter is matched as a substring, so a column named ID also passes when filter
                // is "USER_ID".
                return li.Where(o => filter == null || filter.Contains(o.Field)).ToList();
            }
        }

        /// <summary>
        /// 当前库所有表的列说明
        /// </summary>
        public static List<MibeLix.DynamicContent.SUB_DOC> GetTableInfo()
        {
            var ds = DBHelper.dataaccess;
            // Result columns are matched to SUB_DOC members by ToList's case-insensitive name
            // matching.
            return ds.GetTable(SqlParse.SqlParse.GetTableInfo(ds)).ToList<MibeLix.DynamicContent.SUB_DOC>();
        }

        /// <summary>
        /// 数据库类型名转为 string int float date（其他原样返回）
        /// </summary>
        public static string typestring(string dbType)
        {
            // Lookups ignore case, so varchar and VARCHAR both give string. A name that carries a
            // length, such as VARCHAR(50), is not in any set and comes back unchanged.
            if (Text.Contains(dbType) || Clob.Contains(dbType))
            {
                return "string";
            }
            if (Int.Contains(dbType))
            {
                return "int";
            }
            if (Float.Contains(dbType))
            {
                return "float";
            }
            return Date.Contains(dbType) ? "date" : dbType;
        }

        /// <summary>
        /// 数据库类型名分类（不分大小写）
        /// </summary>
        public static readonly HashSet<string> Text = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "VARCHAR", "VARCHAR2", "NVARCHAR", "NVARCHAR2", "CHAR", "NCHAR" };
        public static readonly HashSet<string> Clob = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "CLOB", "NCLOB", "TEXT", "TINYTEXT", "MEDIUMTEXT", "LONGTEXT" };
        public static readonly HashSet<string> Int = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "INT", "INTEGER", "SMALLINT", "TINYINT", "MEDIUMINT", "BIGINT" };
        /// <summary>
        /// NUMBER always counts as float, whatever its scale.
        /// </summary>
        public static readonly HashSet<string> Float = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "NUMBER", "FLOAT", "DECIMAL", "DOUBLE" };
        public static readonly HashSet<string> Date = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "DATE", "DATETIME", "TIME", "TIMESTAMP" };
    }
}
