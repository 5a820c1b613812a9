/*
 * Runs SQL against several kinds of database through one class, with small types that carry
 * parameters, transaction steps and insert rows. The constructor takes the database type,
 * connection kind and connection string from its arguments or from appSettings, picks a provider
 * factory, and reads the user or schema name out of the connection string. Each query opens its
 * own connection through Open, builds the command through Command, runs it and disposes both.
 * FillReader differs: its reader keeps the connection until the reader is closed. Parameters are
 * positional: the SQL marks them with ?, they bind in list order, and when parameters are given to
 * SqlClient the marks are rewritten to @p0, @p1 and so on.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using EB_CORE;
using MySqlConnector;
using Newtonsoft.Json.Linq;

namespace MibeLix
{
    /// <summary>
    /// SQL参数：按语句中 ? 的位置依次绑定，名称只作说明
    /// </summary>
    public class dsParams
    {
        public string Name { get; set; }
        /// <summary>
        /// Command unwraps a JValue to its inner value and turns any other JToken into its JSON
        /// text. A null value is sent as DBNull.Value.
        /// </summary>
        public object Value { get; set; }

        public dsParams(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    /// <summary>
    /// 事务中的一条语句
    /// </summary>
    public class TransParams
    {
        public string Sql { get; set; }
        public List<dsParams> Param { get; set; }
        /// <summary>
        /// 为true时语句必须影响至少一行，否则整个事务以ErrorMsg失败
        /// </summary>
        public bool MustAffect { get; set; }
        public string ErrorMsg { get; set; }
        /// <summary>
        /// While this stays Text, the type argument of TransRunQuery decides the command type. Any
        /// other value overrides that argument for this step only.
        /// </summary>
        public CommandType CmdType { get; set; }

        public TransParams(string sql, List<dsParams> param = null, bool mustAffect = false, string errorMsg = "", CommandType cmdType = CommandType.Text)
        {
            Sql = sql;
            Param = param;
            MustAffect = mustAffect;
            ErrorMsg = errorMsg;
            CmdType = cmdType;
        }
    }

    /// <summary>
    /// 一行数据，生成对应的写入语句
    /// </summary>
    public class DBRow
    {
        public enum DBRowModel { Insert }

        public string tableName { get; set; }
        public Dictionary<string, object> Cols { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Builds one column and one ? per key, both in key order, and binds the values in that
        /// same order. Example: Cols {A:1, B:2} on table T gives insert into T(A,B)values(?,?) with
        /// parameters 1 and 2.
        /// </summary>
        public TransParams getTransParam(DBRowModel model)
        {
            var cols = Cols.Keys.ToList();
            string sql = "insert into " + tableName + "(" + string.Join(",", cols) + ")values(" + string.Join(",", cols.Select(o => "?")) + ")";
            return new TransParams(sql, cols.Select(o => new dsParams(o, Cols[o])).ToList());
        }
    }

    /// <summary>
    /// 数据访问：每次操作从连接池取连接，用完即还；同一实例可在多个线程中使用
    /// </summary>
    public class DataAccess : IDisposable
    {
        /// <summary>
        /// Upper-cased connection kind that chose the factory. It can differ from DBType, for
        /// example ORACLE data reached over OLEDB.
        /// </summary>
        readonly string connType;
        readonly string connStr;
        /// <summary>
        /// Fixed in the constructor. Command checks it to choose the placeholder style, and
        /// GetTable uses it to create the data adapter.
        /// </summary>
        readonly DbProviderFactory factory;

        /// <summary>
        /// 数据库类型（大写）：ORACLE POLAR SQL MYSQL MARIADB
        /// </summary>
        public string DBType { get; private set; }

        /// <summary>
        /// 当前连接的用户/库名（MySQL为库名，即TABLE_SCHEMA）
        /// </summary>
        public string UID { get; private set; }

        /// <summary>
        /// Takes every setting from appSettings.
        /// </summary>
        public DataAccess() : this(null, null, null, false)
        {
        }

        /// <param name="dbType">数据库类型，null取appSettings的DbType</param>
        /// <param name="connType">连接类型 OLEDB SQL MYSQL MARIADB，null取DbConnectionType</param>
        /// <param name="connStr">连接串，null取DbConnectionString</param>
        /// <param name="checkNow">不使用（调用方均为false）</param>
        public DataAccess(string dbType, string connType, string connStr, bool checkNow)
        {
            // Each setting falls back from the argument to appSettings. The connection kind falls
            // back once more, to DBType, so a setting of DbType=MYSQL alone selects
            // MySqlConnector.
            var app = ConfigurationManager.AppSettings;
            DBType = (dbType ?? app["DbType"] ?? "").ToUpper();
            this.connType = (connType ?? app["DbConnectionType"] ?? DBType).ToUpper();
            this.connStr = connStr ?? app["DbConnectionString"];
            // ORACLE connects through OLE DB, and MYSQL and MARIADB share MySqlConnector. A kind
            // that is not listed, including an empty one, ends the constructor with the thrown
            // EX.Error result.
            switch (this.connType)
            {
                case "OLEDB":
                case "ORACLE":
                    factory = OleDbFactory.Instance;
                    break;
                case "SQL":
                    factory = SqlClientFactory.Instance;
                    break;
                case "MYSQL":
                case "MARIADB":
                    factory = MySqlConnectorFactory.Instance;
                    break;
                default:
                    throw EX.Error("不支持的数据库连接类型：" + this.connType);
            }
            // The generic builder parses any provider's key=value string. ORACLE and POLAR try the
            // user id keys, other types try the database keys, and the first key present wins,
            // giving "" when none is.
            var builder = new DbConnectionStringBuilder { ConnectionString = this.connStr };
            string[] keys = NH.IsIn(DBType, "ORACLE", "POLAR") ? new[] { "User ID", "UID", "User" } : new[] { "Database", "Initial Catalog" };
            UID = keys.Where(builder.ContainsKey).Select(k => builder[k].ToString()).FirstOrDefault() ?? "";
            if (NH.IsIn(DBType, "ORACLE", "POLAR"))
            {
                // Upper-cased so it matches names that Oracle-style dictionaries store in upper
                // case.
                UID = UID.ToUpper();
            }
        }

        /// <summary>
        /// The caller owns the opened connection and must dispose it.
        /// </summary>
        DbConnection Open()
        {
            var conn = factory.CreateConnection();
            conn.ConnectionString = connStr;
            conn.Open();
            return conn;
        }

        /// <summary>
        /// When tran is given it must belong to conn. It is assigned even when null, so a plain
        /// command runs outside any transaction.
        /// </summary>
        DbCommand Command(DbConnection conn, string sql, List<dsParams> param, CommandType type, DbTransaction tran = null)
        {
            var cmd = conn.CreateCommand();
            cmd.Transaction = tran;
            cmd.CommandType = type;
            cmd.CommandText = sql;
            if (param != null)
            {
                // Only SqlClient gets named markers. OLE DB and MySqlConnector keep the ? text and
                // take unnamed parameters in position order.
                if (factory is SqlClientFactory)
                {
                    cmd.CommandText = NumberPlaceholders(sql);
                }
                for (int i = 0; i < param.Count; i++)
                {
                    var p = cmd.CreateParameter();
                    if (factory is SqlClientFactory)
                    {
                        p.ParameterName = "@p" + i;
                    }
                    object v = param[i].Value;
                    // A JValue is unwrapped so the provider receives a CLR value. An object or
                    // array token is sent as its JSON text.
                    if (v is JValue)
                    {
                        v = ((JValue)v).Value;
                    }
                    else if (v is JToken)
                    {
                        v = v.ToString();
                    }
                    p.Value = v ?? DBNull.Value;
                    cmd.Parameters.Add(p);
                }
            }
            return cmd;
        }

        /// <summary>
        /// SqlClient不认位置参数：把引号外的 ? 换成 @p0 @p1 ...
        /// </summary>
        static string NumberPlaceholders(string sql)
        {
            // Walks the text once and tracks whether the current position is inside single quotes.
            // A doubled quote inside a literal flips the state twice and leaves it unchanged.
            // Example: a = ? and b = 'x''?' and c = ? becomes a = @p0 and b = 'x''?' and c = @p1.
            var sb = new StringBuilder();
            bool quoted = false;
            int n = 0;
            foreach (char c in sql)
            {
                if (c == '\'')
                {
                    quoted = !quoted;
                }
                if (c == '?' && !quoted)
                {
                    // n counts only rewritten marks, so the k-th unquoted ? becomes @p(k-1), the
                    // same index Command gives the k-th parameter.
                    sb.Append("@p" + n++);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The data adapter reads every row into memory. The table is named Table unless tableName
        /// is given.
        /// </summary>
        public DataTable GetTable(string sql, List<dsParams> param = null, string tableName = null, CommandType type = CommandType.Text)
        {
            using (var conn = Open())
            using (var cmd = Command(conn, sql, param, type))
            {
                var dt = new DataTable(tableName ?? "Table");
                var adapter = factory.CreateDataAdapter();
                adapter.SelectCommand = cmd;
                adapter.Fill(dt);
                return dt;
            }
        }

        /// <summary>
        /// 查询为字典列表：键为数据库返回的列名，空值为DBNull.Value
        /// </summary>
        /// <param name="useCache">为true时同一语句的结果缓存60秒</param>
        /// <param name="resultFunc">逐行转换结果</param>
        public List<Dictionary<string, object>> GetDynamicList(string sql, List<dsParams> param = null, bool useCache = false, Func<Dictionary<string, object>, Dictionary<string, object>> resultFunc = null)
        {
            // The cached call passes useCache false, so the getter queries directly instead of
            // looping back into the cache. The key joins connStr, sql and the JSON of the
            // parameter values, so another database or other values get a separate 60-second
            // entry.
            if (useCache)
            {
                //参数值也是缓存键的一部分
                string paramKey = param == null ? "" : Newtonsoft.Json.JsonConvert.SerializeObject(param.Select(o => o.Value));
                return common.GetCache(() => GetDynamicList(sql, param, false, resultFunc), "GetDynamicList|" + connStr + "|" + sql + "|" + paramKey, 60000);
            }
            var li = new List<Dictionary<string, object>>();
            using (var conn = Open())
            using (var cmd = Command(conn, sql, param, CommandType.Text))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    var dic = new Dictionary<string, object>();
                    for (int i = 0; i < r.FieldCount; i++)
                    {
                        // A column name that appears twice keeps only its last value, because the
                        // indexer overwrites the earlier one.
                        dic[r.GetName(i)] = r.GetValue(i);
                    }
                    // resultFunc's return value replaces the row. It may be a different
                    // dictionary.
                    li.Add(resultFunc == null ? dic : resultFunc(dic));
                }
            }
            return li;
        }

        /// <summary>
        /// 第一行第一列的字符串，没有数据时为空串
        /// </summary>
        public string GetStringValue(string sql, List<dsParams> param = null, CommandType type = CommandType.Text)
        {
            using (var conn = Open())
            using (var cmd = Command(conn, sql, param, type))
            {
                // Convert.ToString turns both null (no row) and DBNull (a null first cell) into
                // "", so the two cases look the same to the caller.
                return Convert.ToString(cmd.ExecuteScalar()) ?? "";
            }
        }

        /// <summary>
        /// 第一行，没有数据时为null
        /// </summary>
        public JObject GetJObject(string sql, List<dsParams> param = null)
        {
            var row = GetDynamicList(sql, param).FirstOrDefault();
            // The whole result is read by GetDynamicList, but only the first row is converted.
            return row == null ? null : JObject.FromObject(row);
        }

        /// <summary>
        /// 按某列的值分组
        /// </summary>
        public Dictionary<string, JArray> GetKeyGroup(string keyColumn, string sql)
        {
            // Keys come from Convert.ToString, so DBNull cells group under "". A keyColumn that is
            // not in the result throws KeyNotFoundException. Inside each group, rows keep their
            // query order.
            return GetDynamicList(sql).GroupBy(o => Convert.ToString(o[keyColumn]))
                .ToDictionary(g => g.Key, g => JArray.FromObject(g));
        }

        public int RunQuery(string sql, List<dsParams> param = null)
        {
            using (var conn = Open())
            using (var cmd = Command(conn, sql, param, CommandType.Text))
            {
                // Returns the affected-row count reported by the provider.
                return cmd.ExecuteNonQuery();
            }
        }

        public void TransRunQuery(List<string> sqls)
        {
            // Each string becomes a text step with no parameters and no affected-row check.
            TransRunQuery(sqls.Select(o => new TransParams(o)).ToList());
        }

        /// <summary>
        /// 在一个事务中依次执行，任何一条失败则全部回滚
        /// </summary>
        public void TransRunQuery(List<TransParams> li, CommandType type = CommandType.Text)
        {
            // If any step throws, the transaction is disposed without Commit, which rolls back
            // every earlier step. Commit runs only after the whole loop has finished.
            using (var conn = Open())
            using (var tran = conn.BeginTransaction())
            {
                foreach (var t in li)
                {
                    // A step's own CmdType wins unless it is Text; in that case the method's type
                    // argument applies.
                    using (var cmd = Command(conn, t.Sql, t.Param, t.CmdType == CommandType.Text ? type : t.CmdType, tran))
                    {
                        int n = cmd.ExecuteNonQuery();
                        // A step with MustAffect fails when ExecuteNonQuery reports 0 rows. The
                        // exception leaves the loop before Commit.
                        EX.Error(t.MustAffect && n == 0, t.ErrorMsg.IfEmpty("语句未影响任何数据：" + t.Sql));
                    }
                }
                tran.Commit();
            }
        }

        /// <summary>
        /// 读取器，关闭读取器时连接归还连接池
        /// </summary>
        public IDataReader FillReader(string sql)
        {
            var conn = Open();
            try
            {
                // CloseConnection hands the connection to the reader, so closing the reader closes
                // the connection. If building or executing the command throws, no reader owns the
                // connection, so the catch disposes it.
                return Command(conn, sql, null, CommandType.Text).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                conn.Dispose();
                throw;
            }
        }

        /// <summary>
        /// 转为SQL文本常量
        /// </summary>
        public string parsetext(string text)
        {
            //MariaDB把反斜杠当作转义符
            if (text != null && NH.IsIn(DBType, "MYSQL", "MARIADB"))
            {
                // Backslashes are doubled before quotes are doubled. Example: O\'x becomes
                // 'O\\''x' for MYSQL or MARIADB, while other types only double quotes, so O'x
                // becomes 'O''x'. A null text gives the bare word null.
                text = text.Replace("\\", "\\\\");
            }
            return text == null ? "null" : "'" + text.Replace("'", "''") + "'";
        }

        /// <summary>
        /// The instance holds no connection, so there is nothing to release. Dispose exists so the
        /// class can be used in using blocks.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
