/*
 * Small static helpers for positional SQL parameter lists, empty checks on strings and JSON
 * tokens, paths under the application root, string and bool extensions, and unique keys.
 * Parameters built by getParam carry empty names, so only their order ties them to the ?
 * placeholders in the SQL. GetFilePath uses the site root when hosted in ASP.NET and the base
 * directory otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MibeLix;
using Newtonsoft.Json.Linq;

namespace EB_CORE
{
    /// <summary>
    /// 常用判断与参数帮助
    /// </summary>
    public static class NH
    {
        /// <summary>
        /// 按顺序生成SQL参数
        /// </summary>
        public static List<dsParams> getParam(params object[] values)
        {
            return values.Select(o => new dsParams("", o)).ToList();
        }

        /// <summary>
        /// A single string argument picks this overload over the params version, so
        /// NH.getParam(sql) yields exactly one parameter.
        /// </summary>
        public static List<dsParams> getParam(this string value)
        {
            return new List<dsParams> { new dsParams("", value) };
        }

        public static bool IsIn(this string value, params string[] list)
        {
            return list.Contains(value);
        }

        /// <summary>
        /// 任何一个为空
        /// </summary>
        public static bool isNull(params string[] values)
        {
            // Returns true if any value is null or ""; with no arguments it returns false.
            return values.Any(string.IsNullOrEmpty);
        }

        public static bool notNull(string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// 全部不为null且不为空串
        /// </summary>
        public static bool notNull(this JToken[] values)
        {
            // JSON null tokens and tokens whose text is "" fail. An empty array passes, since All
            // over nothing is true.
            return values.All(o => o != null && o.Type != JTokenType.Null && o.ToString() != "");
        }

        /// <summary>
        /// 当前是否运行在ASP.NET宿主中（宿主在应用程序域里放了站点目录）
        /// </summary>
        public static bool IsWeb
        {
            get { return AppDomain.CurrentDomain.GetData(".appPath") != null; }
        }

        /// <summary>
        /// 程序目录下的路径（目录不存在时创建）
        /// </summary>
        public static string GetFilePath(string relative)
        {
            string root = IsWeb ? (string)AppDomain.CurrentDomain.GetData(".appPath") : AppDomain.CurrentDomain.BaseDirectory;
            string path = Path.Combine(root, relative);
            // Only the parent directory of the resulting path is created. For example,
            // "logs/a.txt" creates root/logs, not a file.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            return path;
        }
    }

    /// <summary>
    /// 常用扩展
    /// </summary>
    public static class ExtensionMethod
    {
        /// <summary>
        /// 条件成立时抛出异常
        /// </summary>
        public static void Error(this bool condition, string message, string code = null)
        {
            EX.Error(condition, message, code);
        }

        public static bool IsEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// 为空时取默认值
        /// </summary>
        public static string IfEmpty(this string value, string def)
        {
            return string.IsNullOrEmpty(value) ? def : value;
        }

        /// <summary>
        /// 不为空时取给定的文本，否则为空串
        /// </summary>
        public static string IfNotEmpty(this string value, string text)
        {
            // For example, "x".IfNotEmpty(" and A = ?") gives " and A = ?", while null or "" gives
            // "".
            return string.IsNullOrEmpty(value) ? "" : text;
        }

        /// <summary>
        /// 为true时取给定的文本，否则为空串
        /// </summary>
        public static string TrueString(this bool value, string text)
        {
            return value ? text : "";
        }
    }

    public static class Helper
    {
        /// <summary>
        /// 唯一键（32位十六进制）
        /// </summary>
        public static string GetSingleUniqueKey(bool upper)
        {
            // Format "N" gives 32 hex digits without hyphens, lowercase unless upper is requested.
            var key = Guid.NewGuid().ToString("N");
            return upper ? key.ToUpper() : key;
        }
    }
}
