/*
 * Helpers that move data between JSON text, Json.NET tokens, typed objects and DataTable rows.
 * Several JSON helpers return null, default or an empty list for missing input instead of failing.
 * The string overloads parse through JsonToJson, so date-looking text stays text. ToList and
 * ToObject map rows to objects by member name, and both depend on ConvertTo to turn a database
 * cell into the target type or null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EB_CORE.Transform
{
    /// <summary>
    /// JSON、对象、DataTable之间的转换
    /// </summary>
    public static class Transform
    {
        public static string ObjectToJsonString(this object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public static JToken ObjectToJson(this object obj)
        {
            // A null object becomes a JSON null token, so callers always receive a token.
            return obj == null ? JValue.CreateNull() : JToken.FromObject(obj);
        }

        public static T JsonToObject<T>(this string json)
        {
            // Null or empty text gives default(T), for example 0 for int. Whitespace-only text
            // still goes to the parser.
            return string.IsNullOrEmpty(json) ? default(T) : JsonConvert.DeserializeObject<T>(json);
        }

        public static T JsonToObject<T>(this JToken json)
        {
            return json == null ? default(T) : json.ToObject<T>();
        }

        /// <summary>
        /// 解析JSON（允许单引号与不带引号的属性名），字符串保持原样不转日期；空串为null
        /// </summary>
        public static JToken JsonToJson(this string json)
        {
            // Whitespace-only text also gives null. With DateParseHandling.None, an ISO date
            // string stays a string token.
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                return JToken.ReadFrom(reader);
            }
        }

        /// <summary>
        /// 紧凑的JSON字符串
        /// </summary>
        public static string JsonToString(this JToken json)
        {
            return json == null ? null : json.ToString(Formatting.None);
        }

        /// <summary>
        /// XML转为Json.NET的JSON形式（CDATA为#cdata-section）
        /// </summary>
        public static JToken XmlToJson(string xml)
        {
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(xml);
            // The document, including its root element, is serialized to JSON text and parsed back
            // into a token. Attributes appear with an @ prefix.
            return JToken.Parse(JsonConvert.SerializeXmlNode(doc));
        }

        public static List<T> JsonToList<T>(this JToken json)
        {
            // A JSON null token and a C# null both give an empty list. Any other token that is not
            // an array cannot be read as a list.
            return json == null || json.Type == JTokenType.Null ? new List<T>() : json.ToObject<List<T>>();
        }

        public static List<T> JsonToList<T>(this string json)
        {
            return JsonToList<T>(JsonToJson(json));
        }

        /// <summary>
        /// 取值的字符串，null或JSON的null为null
        /// </summary>
        public static string GetString(this JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            var value = token as JValue;
            // A JValue gives its raw value as text in the current culture. Objects and arrays give
            // their indented JSON.
            return value != null ? Convert.ToString(value.Value) : token.ToString();
        }

        /// <summary>
        /// 行转对象：按名称（不分大小写）填充属性与字段；给出column时取该列的值
        /// </summary>
        public static List<T> ToList<T>(this DataTable dt, string column = null)
        {
            if (column != null)
            {
                // With column, each cell is cast straight to T. A DBNull cell becomes null, so a
                // non-nullable value type T makes the cast throw.
                return dt.AsEnumerable().Select(r => (T)ConvertTo(r[column], typeof(T))).ToList();
            }
            return dt.AsEnumerable().Select(r => r.ToObject<T>()).ToList();
        }

        public static T ToObject<T>(this DataRow row)
        {
            // A class T needs a public parameterless constructor.
            var obj = Activator.CreateInstance<T>();
            var columns = row.Table.Columns;
            foreach (var m in typeof(T).GetMembers(BindingFlags.Public | BindingFlags.Instance))
            {
                var p = m as PropertyInfo;
                var f = m as FieldInfo;
                // Keeps writable non-indexer properties and public fields. Methods, events and
                // read-only properties are skipped.
                if ((p == null || !p.CanWrite || p.GetIndexParameters().Length > 0) && f == null)
                {
                    continue;
                }
                // DataColumnCollection.Contains ignores case, so a member named Name matches a
                // column named NAME.
                if (!columns.Contains(m.Name))
                {
                    continue;
                }
                var value = ConvertTo(row[m.Name], p != null ? p.PropertyType : f.FieldType);
                // A null result leaves the member at its initial value instead of overwriting it.
                if (value == null)
                {
                    continue;
                }
                if (p != null)
                {
                    p.SetValue(obj, value, null);
                }
                else
                {
                    f.SetValue(obj, value);
                }
            }
            return obj;
        }

        /// <summary>
        /// 数据库值转为指定类型；空值为null
        /// </summary>
        internal static object ConvertTo(object value, Type type)
        {
            if (value == null || value == DBNull.Value)
            {
                return null;
            }
            // Nullable targets are converted to their underlying type. The boxed result is the
            // same for int and int?.
            type = Nullable.GetUnderlyingType(type) ?? type;
            // A value already of the target type is returned unchanged, for example an int cell
            // going into an int? property.
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            if (type == typeof(string))
            {
                return Convert.ToString(value);
            }
            var text = value as string;
            if (type.IsEnum)
            {
                // Enum text is parsed by name, ignoring case; numeric text also parses. Any other
                // value goes through Int32.
                return text != null ? Enum.Parse(type, text, true) : Enum.ToObject(type, Convert.ToInt32(value));
            }
            if (type == typeof(bool) && text != null)
            {
                // Only text reaches this branch. "1", "true" and "Y" in any case give true, and
                // any other text gives false. A numeric cell meant for bool goes on to ChangeType,
                // where 0 is false.
                return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("Y", StringComparison.OrdinalIgnoreCase);
            }
            // Blank text for a value type gives null instead of a parse error.
            if (text != null && text.Trim() == "" && type.IsValueType)
            {
                return null;
            }
            // Operator precedence reads this as (IConvertible && primitive) || decimal ||
            // DateTime. An overflow, such as 300 into byte, gives null, but a FormatException
            // still reaches the caller.
            if (value is IConvertible && type.IsPrimitive || type == typeof(decimal) || type == typeof(DateTime))
            {
                try
                {
                    return Convert.ChangeType(value, type);
                }
                catch (OverflowException)
                {
                    return null;
                }
            }
            if (text != null && type.IsValueType)
            {
                //值类型（如Guid）的文本不是JSON
                return new JValue(text).ToObject(type);
            }
            // Remaining reference types, such as List<int> from "[1,2]", are deserialized from
            // JSON text. A value that is not text gives null here.
            return text != null ? JsonConvert.DeserializeObject(text, type) : null;
        }
    }
}
