/*
 * Answers column-existence and column-list questions about tables, and builds string-concatenation
 * SQL expressions, in whichever SQL dialect is configured. Each of four dialect classes implements
 * SqlParseIntro against its own catalog view and concat syntax. SqlTool exposes static methods
 * that forward to a single dialect instance. The Tool property picks that instance from
 * SqlParse.Dbtype on first use and then reuses it.
 */
using EB_CORE;
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MibeLix.SqlParse
{
    class SqlParseByMysql : SqlParseIntro
    {
        /// <summary>
        /// Finds one catalog row matching the schema, table and column, and returns true when the
        /// returned string is not empty according to IsEmpty.
        /// </summary>
        public bool HasColumn(string TableName, string ColumnName)
        {
            var sql = "select COLUMN_NAME from information_schema.columns where table_schema=? and TABLE_NAME=? and COLUMN_NAME=?";
            // The connection's UID value is bound to table_schema, ahead of TableName and
            // ColumnName, in the order of the three placeholders.
            return !DBHelper.dataaccess.GetStringValue(sql, NH.getParam(DBHelper.dataaccess.UID, TableName, ColumnName), CommandType.Text).IsEmpty();
        }

        public string ContactStr(params string[] ary)
        {
            return "concat(" + string.Join(",", ary) + ")";
        }

        public List<string> GetColumns(string tableName)
        {
            var sql = "select COLUMN_NAME from information_schema.COLUMNS where table_name = ? and table_schema = ?";

            // Parameters follow the placeholder order here, with the table name first and UID
            // second for table_schema.
            return DBHelper.GetOneDimArray(sql, NH.getParam(tableName, DBHelper.dataaccess.UID));
        }
    }

    class SqlParseBySqlServer : SqlParseIntro
    {
        public bool HasColumn(string TableName, string ColumnName)
        {
            // The lookup has no schema filter, so a column found under the same table name in any
            // schema counts as present.
            var sql = "select COLUMN_NAME from information_schema.columns where TABLE_NAME=? and COLUMN_NAME=?";
            return !DBHelper.dataaccess.GetStringValue(sql, NH.getParam(TableName, ColumnName), CommandType.Text).IsEmpty();
        }

        public string ContactStr(params string[] ary)
        {
            return "concat(" + string.Join(",", ary) + ")";
        }

        public List<string> GetColumns(string tableName)
        {
            var sql = "select COLUMN_NAME from information_schema.COLUMNS where table_name = ?";

            return DBHelper.GetOneDimArray(sql, NH.getParam(tableName));
        }

    }

    class SqlParseByPolar : SqlParseIntro
    {
        public bool HasColumn(string TableName, string ColumnName)
        {
            // The names are lowercased and are inserted directly into the SQL text instead of
            // being bound as parameters, so each one first goes through CheckTableOrColumnName.
            var sql = string.Format("select column_name from user_tab_columns where table_name='{0}' and column_name='{1}'", SqlTool.CheckTableOrColumnName(TableName).ToLower(), SqlTool.CheckTableOrColumnName(ColumnName).ToLower());
            return !DBHelper.dataaccess.GetStringValue(sql, null, CommandType.Text).IsEmpty();
        }

        public string ContactStr(params string[] ary)
        {
            // Joins the expressions with the || operator, so ("a", "b") gives a||b instead of
            // concat(a,b).
            return string.Join("||", ary);
        }

        public List<string> GetColumns(string tableName)
        {
            var sql = string.Format("select COLUMN_NAME from USER_TAB_COLUMNS where TABLE_NAME='{0}'", SqlTool.CheckTableOrColumnName(tableName).ToLower());
            return DBHelper.GetOneDimArray(sql, null);
        }
    }

    class SqlParseByOracle : SqlParseIntro
    {
        public bool HasColumn(string TableName, string ColumnName)
        {
            var sql = "select column_name from user_tab_columns where table_name=? and column_name=?";
            // Unquoted Oracle identifiers are stored in upper case in user_tab_columns, so both
            // names are uppercased before they are bound.
            return !DBHelper.dataaccess.GetStringValue(sql, NH.getParam(TableName.ToUpper(), ColumnName.ToUpper()), CommandType.Text).IsEmpty();
        }

        public string ContactStr(params string[] ary)
        {
            return string.Join("||", ary);
        }

        public List<string> GetColumns(string tableName)
        {
            return DBHelper.GetOneDimArray("select COLUMN_NAME from USER_TAB_COLUMNS where TABLE_NAME=?", NH.getParam(tableName.ToUpper()));
        }
    }

    public static class SqlTool
    {
        /// <summary>
        /// Passes the failed-match condition to EX.Error when the name is not one or more word
        /// characters, then returns the name unchanged.
        /// </summary>
        internal static string CheckTableOrColumnName(string name)
        {
            EX.Error(!Regex.IsMatch(name, @"^\w+$", RegexOptions.IgnoreCase), "当前操作使用的表名/列名无效", "InvalidTableOrColName");
            return name;
        }

        public static bool HasColumn(string TableName, string ColumnName)
        {
            return Tool.HasColumn(TableName, ColumnName);
        }

        public static string ContactStr(params string[] ary)
        {
            return Tool.ContactStr(ary);
        }

        public static List<string> GetColumns(string tableName)
        {
            return Tool.GetColumns(tableName);
        }

        static SqlParseIntro _tool = null;
        /// <summary>
        /// Builds the dialect instance only when _tool is still null and caches it, so Dbtype is
        /// read once and later changes to it have no effect.
        /// </summary>
        static SqlParseIntro Tool
        {
            get
            {
                if (_tool == null)
                {
                    switch (SqlParse.Dbtype)
                    {

                        case "ORACLE":
                            _tool = new SqlParseByOracle();
                            break;

                        case "MYSQL":
                            _tool = new SqlParseByMysql();
                            break;

                        case "SQL":
                            _tool = new SqlParseBySqlServer();
                            break;

                        case "POLAR":
                            _tool = new SqlParseByPolar();
                            break;

                        // Any unrecognized Dbtype, such as "PG", falls back to the Oracle dialect.
                        default:
                            _tool = new SqlParseByOracle();
                            break;
                    }
                }

                return _tool;
            }
        }
    }
}
