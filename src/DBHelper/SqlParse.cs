/*
 * Builds SQL text fragments and whole statements for whichever database the application is set up
 * for, so callers can write one code path for several dialects. Most helpers branch on a type key
 * that is read from configuration once and shared by every static member. The DataAccess extension
 * methods branch on that connection's own DBType instead. Anything not handled falls back to an
 * empty string, null, or a thrown error, depending on the method. GetIndex is the one method that
 * runs a query; the others only return text, which the caller must execute.
 */
using System.Data;
using System.Text;
using System.Collections.Generic;
using EB_CORE;
using System.Data.SqlClient;
using System;
using System.Linq;

namespace MibeLix.SqlParse
{
    public static class SqlParse
    {
        /// <summary>
        /// Read once, on the first use of the class, and upper-cased, so every comparison below
        /// uses upper-case keys. The DbType setting must be present, because ToUpper is called on
        /// it directly.
        /// </summary>
        private static string _dbtype = System.Configuration.ConfigurationManager.AppSettings["DbType"].ToUpper();
        /// <summary>
        /// 数据库类型 ORACLE POLAR MYSQL MARIADB H2 SQL
        /// </summary>
        public static string Dbtype
        {
            get { return _dbtype; }
        }

        #region 转换为日期格式
        /// <summary>
        /// Turns a user-entered value into a SQL literal. It becomes a dialect-specific date
        /// expression when it parses as a date, and a quoted string otherwise. Null or empty input
        /// becomes the bare keyword null rather than an empty string literal.
        /// </summary>
        public static string ToDateTime(this string data)
        {
            if (!string.IsNullOrEmpty(data))
            {
                data = data.Trim();
                // Values holding a dot or a comma skip date parsing, so a number such as "12.5"
                // becomes '12.5' instead of being read as a date by TryParse.
                if (data.IndexOf(".") < 0 && data.IndexOf(",") < 0)
                {
                    DateTime parsed = DateTime.MinValue;
                    // On success the value is rewritten in one fixed 24-hour layout, so "3:00 PM"
                    // is emitted as 15:00:00 whatever the input style was. POLAR, and any key with
                    // no branch below, falls through to the quoted-string return.
                    if (DateTime.TryParse(data, out parsed))
                    {
                        if (Dbtype == "ORACLE")
                        {
                            return "to_date('" + parsed.ToString("yyyy-MM-dd HH:mm:ss") + "','yyyy-MM-dd hh24:mi:ss')";                            
                        }
                        else if (Dbtype == "SQL")
                        {

                            // Style 20 tells CONVERT to read the text as yyyy-mm-dd hh:mi:ss,
                            // which matches the layout produced above.
                            return "CONVERT(datetime,'" + parsed.ToString("yyyy-MM-dd HH:mm:ss") + "',20)";

                        }
                        else if (Dbtype == "H2")
                        {
                            return "PARSEDATETIME('" + parsed.ToString("yyyy-MM-dd HH:mm:ss") + "','yyyy-MM-dd HH:mm:ss')";
                        }
                        else if (Dbtype == "MYSQL")
                        {
                            return "str_to_date('" + parsed.ToString("yyyy-MM-dd HH:mm:ss") + "','%Y-%m-%d %H:%i:%s')";
                        }
                        else if (Dbtype == "MARIADB")
                        {
                            return "timestamp('" + parsed.ToString("yyyy-MM-dd HH:mm:ss") + "')";
                        }
                    }                    
                }
                // Apostrophes become the typographic right quote, so the literal cannot end early;
                // "it's" becomes 'it’s'. The stored text differs from the input by that one
                // character.
                return "'" + data.Replace("'", "’") + "'";
            }
            else
            {
                return "null";
            }
            
        }

        /// <summary>
        /// 把日期字段转换为字符串
        /// value为日期字段
        /// format为日期格式化类型
        /// </summary>
        /// <param name="value"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public static string DateToChar(string value, string format = "yyyy-MM-dd hh24:mi:ss")
        {
            // The value argument is a column or expression spliced in as is. The format uses
            // Oracle-style tokens and passes unchanged to to_char for ORACLE and POLAR.
            if (Dbtype.IsIn("ORACLE", "POLAR"))
                return "to_char(" + value + ",'" + format + "')";
            else if (Dbtype == "MYSQL" || Dbtype == "MARIADB")
            {
                // Translates the Oracle-style tokens to DATE_FORMAT codes. For the default format,
                // the upper-cased "YYYY-MM-DD HH24:MI:SS" becomes "%Y-%m-%d %H:%i:%s" step by
                // step. Tokens missing from this chain, such as lower-case minutes "mm" written
                // for minutes, are read as months once upper-cased.
                var pattern = format.ToUpper().Replace("YYYY", "%Y").Replace("MM", "%m").Replace("DD", "%d").Replace("HH24", "%H").Replace("MI", "%i").Replace("SS", "%s");
                return $"DATE_FORMAT({value},'{pattern}')";
            }
            else if (Dbtype == "SQL")
            {
                // Only these six formats are recognised, matched case-insensitively. Any other
                // format, and any other key, reaches the throw below. Truncating style 120 to 10
                // or 7 characters keeps just yyyy-mm-dd or yyyy-mm. Style 114 gives hh:mi:ss:mmm,
                // and varchar(8) cuts off the milliseconds.
                if (format.ToLower() == "yyyy-mm-dd hh24:mi:ss")
                    return $"CONVERT(varchar(20), {value}, 120)";
                else if (format.ToLower() == "yyyy/mm/dd hh24:mi:ss")
                    return $"replace(CONVERT(varchar(20), {value}, 120), '-', '/')";
                else if (format.ToLower() == "yyyy-mm-dd")
                    return $"CONVERT(varchar(10), {value}, 120)";
                else if (format.ToLower() == "yyyy-mm")
                    return $"CONVERT(varchar(7), {value}, 120)";
                else if (format.ToLower() == "yyyymmdd")
                    return $"CONVERT(varchar(8), {value}, 112)";
                else if (format.ToLower() == "hh24:mi:ss")
                    return $"CONVERT(varchar(8), {value}, 114)";
            }
            throw EX.Error($"SqlParse.DateToChar在连接类型【{Dbtype}】下无效");
        }
        #endregion

        #region 转换为日期格式//去掉毫秒

        /// <summary>
        /// 转换为日期格式
        /// </summary>
        /// <param name="date"></param>
        /// <param name="num"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public static string ToDateTimeCustom(this string date, int num = 20, string format = "yyyy-MM-dd hh24:mi:ss")
        {
            // Unlike ToDateTime, the input here is a column or expression, not a literal. It is
            // spliced in unquoted.
            if (!string.IsNullOrEmpty(date))
            {
                date = date.Trim();
                // ORACLE and POLAR ignore num and use the format. The SQL branch ignores the
                // format and passes num as the CONVERT style, 20 by default. Every other key gets
                // an empty string.
                if (Dbtype.IsIn("ORACLE", "POLAR"))
                    return "to_char(" + date + ",'" + format + "')";
                else if (Dbtype == "SQL")
                    return "CONVERT(varchar(100)," + date + "," + num + ")";
                else
                    return "";
            }
            else
            {
                return "null";
            }

        }
        #endregion

        #region 添加时间天数
        /// <summary>
        /// 添加时间天数
        /// </summary>
        /// <param name="date">日期表达式</param>
        /// <param name="num">天数</param>
        /// <returns></returns>
        public static string AddDate(string date, int num)
        {
            // The date argument is a SQL expression. A negative num subtracts days; for ORACLE,
            // num -3 yields "date + -3".
            if (EB_CORE.NH.IsIn(Dbtype, "ORACLE", "POLAR"))
            {
                // Adding a plain number to an Oracle date counts in days, so no function call is
                // needed.
                return date + " + " + num;
            }
            else if (Dbtype == "SQL")
            {
                return " DateAdd(dd," + num + "," + date + ")  ";
            }
            else if (Dbtype == "MYSQL")
            {
                // Only MYSQL is matched here. MARIADB and every other unmatched key return null.
                return string.Format("DATE_ADD({0},interval {1} day)", date, num);
            }
            else
                return null;
        }
        #endregion

        #region 取系统时间
        /// <summary>
        /// 取系统时间
        /// </summary>
        /// <returns></returns>
        public static string GetToday()
        {
            // Returns the database's own current-time expression, so the time comes from the
            // server rather than from this process. Keys without a branch, including H2, get null.
            if (EB_CORE.NH.IsIn(Dbtype, "ORACLE", "POLAR"))
            {
                return "sysdate";
            }
            else if (Dbtype == "SQL")
            {
                return "getdate()";
            }
            else if (Dbtype == "MYSQL"||  Dbtype== "MARIADB")
            {
                return "now()";
            }
            else
                return null;
        }
        #endregion
        #region 传入的字符串必须转换为char
        /// <summary>
        /// 传入的字符串必须转换为char
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string ToChar(this string text)
        {
            // Forces an expression to text for ORACLE and POLAR. The SQL branch returns the text
            // unchanged, and any other key returns null.
            if (EB_CORE.NH.IsIn(Dbtype, "ORACLE", "POLAR"))
            {
                return " to_char(" + text + ") ";
            }
            else if (Dbtype == "SQL")
            {
                return text;
            }
            else
                return null;
        }
        #endregion

        #region IsDateless1753
        //sql server在小于1753/1/1时间时报错
        public static DateTime IsDateless1753(DateTime value)
        {
            // Only the SQL key is clamped. Any year below 1753 becomes midnight on the first day
            // of 1753, so the original time of day is dropped too.
            if (Dbtype == "SQL")
            {
                if (value.Year < 1753)
                {
                    value = Convert.ToDateTime("1753-01-01");
                }

            }
            return value;
        }
        #endregion

        #region 转换为日期格式 IsDate
        /// <summary>
        /// The value is quoted but not escaped, so it must already be a clean date string. For
        /// ORACLE and POLAR the format is an Oracle to_date mask. The SQL branch ignores the
        /// format. Other keys return an empty string.
        /// </summary>
        public static string IsDate(string value, string format)
        {
            StringBuilder sb = new StringBuilder();
            if (EB_CORE.NH.IsIn(Dbtype, "ORACLE", "POLAR"))
            {
                sb.Append(" to_date('" + value + "','" + format + "') ");
            }
            else if (Dbtype == "SQL")
            {
                // Convert.ToDateTime parses in the current culture and throws FormatException if
                // the value is not a date, so this branch needs parseable input.
                if (Convert.ToDateTime(value).Year < 1753)
                {
                    sb.Append(" CONVERT(datetime,'1753-01-01',20) ");
                }
                else
                {
                    sb.Append(" CONVERT(datetime,'" + value + "',20) ");
                }
            }
            return sb.ToString();
        }
        #endregion
        #region NVL

        /// <summary>
        /// NVL
        /// </summary>
        /// <param name="value"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static string NVL(string value, string defaultValue)
        {
            if (EB_CORE.NH.IsIn(Dbtype, "ORACLE", "POLAR"))
            {
                // The default is passed through parsetext before splicing. The value argument is
                // spliced raw, as a column or expression.
                return "nvl(" + value + "," + DBHelper.dataaccess.parsetext(defaultValue) + ")";
            }
            else if (Dbtype == "MYSQL"||  Dbtype== "MARIADB")
            {
                return "IFNULL(" + value + "," + DBHelper.dataaccess.parsetext(defaultValue) + ")";
            }
            // The SQL key also lands here and throws, even though IsNull below does handle it.
            throw EX.Error($"SqlParse.NVL在连接类型【{Dbtype}】下无效");
        }
        #endregion  
        #region ISNULL
        /// <summary>
        /// ISNULL
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string IsNull(string text)
        {
            // Wraps an expression so that NULL reads as 0. An unmatched key yields an empty
            // string, not the bare expression.
            StringBuilder sb = new StringBuilder();
            if (EB_CORE.NH.IsIn(Dbtype, "ORACLE", "POLAR"))
            {
                sb.Append("nvl(" + text + ",0)");
            }
            else if (Dbtype == "MYSQL"|| Dbtype == "MARIADB")
            {
                sb.Append("IFNULL(" + text + ",0)");
            }
            else if (Dbtype == "SQL")
            {
                sb.Append("isnull(" + text + ",0)");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns only the function name, so the caller writes its own argument list and default,
        /// for example IsNull() + "(col,'')".
        /// </summary>
        public static string IsNull()
        {
            StringBuilder sb = new StringBuilder();
            if (EB_CORE.NH.IsIn(Dbtype, "ORACLE", "POLAR"))
            {
                sb.Append("nvl");
            }
            else if (Dbtype == "SQL")
            {
                sb.Append("isnull");
            }
            else if (Dbtype == "MYSQL"|| Dbtype =="MARIADB")
            {
                sb.Append("IFNULL");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Gives the string-concatenation operator padded with spaces. MYSQL, MARIADB and other
        /// keys get an empty string, because concatenation there needs the concat function; use
        /// ConcatString for them.
        /// </summary>
        public static string AppendStringInSql()
        {
            StringBuilder sb = new StringBuilder();
            if (Dbtype.IsIn("ORACLE", "POLAR"))
            {
                sb.Append(" || ");
            }
            else if (Dbtype == "SQL")
            {
                sb.Append(" + ");
            }
            return sb.ToString();
        }

        /// <summary>
        /// SQL Server rejects ORDER BY inside a view or derived table unless TOP is present. TOP
        /// 100 PERCENT satisfies that rule without limiting rows. Other keys get an empty string.
        /// </summary>
        public static string OrderByInSql()
        {
            StringBuilder sb = new StringBuilder();
            if (Dbtype == "SQL")
            {
                sb.Append(" TOP 100 PERCENT ");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Joins expressions that the caller has already quoted where needed. For ("a","'-'","b")
        /// it yields a||'-'||b for ORACLE, a+'-'+b for SQL, and concat(a,'-',b) for MYSQL or
        /// MARIADB.
        /// </summary>
        public static string ConcatString(params string[] ary)
        {
            if (ary == null || ary.Length == 0)
                return "";
            if (EB_CORE.NH.IsIn(Dbtype, "ORACLE", "POLAR"))
            {
                return string.Join("||", ary);
            }
            else if (Dbtype == "SQL")
            {
                return string.Join("+", ary);
            }
            else if (Dbtype == "MYSQL" || Dbtype == "MARIADB")
            {
                return "concat(" + string.Join(",", ary) + ")";
            }
            return "";
        }
        #endregion

        #region rownum
        /// <summary>
        /// 限制行数
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="num"></param>
        /// <returns></returns>
        public static string Row(string sql, int num = 1)
        {
            // Wraps a whole query to cap its row count, leaving the inner query's ordering to the
            // caller. With num 5, ORACLE yields "select * from ( q )where rownum<= 5", and SQL
            // yields "select top 5 * from ( q ) a". Other keys get an empty string.
            StringBuilder sb = new StringBuilder();
            if (EB_CORE.NH.IsIn(Dbtype, "ORACLE", "POLAR"))
            {
                sb.Append(" select * from ( " + sql + " )where rownum<= " + num);
            }
            else if (Dbtype == "SQL")
            {
                // The alias a is needed because SQL Server requires every derived table to be
                // named.
                sb.Append(" select top " + num + " * from ( " + sql + " ) a ");
            }
            return sb.ToString();
        }
        #endregion

        #region ToText
        /// <summary>
        /// The same quoting as ToDateTime but with no date handling and no null check. A null
        /// string throws NullReferenceException at Replace.
        /// </summary>
        public static string ToText(this string data)
        {
            return "'" + data.Replace("'", "’") + "'";
        }

        /// <summary>
        /// 拼 in (x,x)的查询语句
        /// </summary>
        /// <param name="li"></param>
        /// <returns></returns>
        public static string ToInSql(this List<string> li)
        {
            // The list always starts with an empty literal, so an empty list still forms a valid
            // ('') clause. Apostrophes are removed, not replaced: ["A","B'C"] gives ('','A','BC').
            var sb = new StringBuilder();
            sb.Append("(''");
            if (li.Count > 0)
                li.ForEach(o => { sb.Append($",'{o.Replace("'","")}'"); });
            sb.Append(")");
            return sb.ToString();
        }

        /// <summary>
        /// 拼 x,x的查询语句
        /// </summary>
        /// <param name="li"></param>
        /// <returns></returns>
        public static string ToMCInString(this List<string> li)
        {
            // Joins items with commas and no quoting or escaping, so ["1","2"] gives 1,2. The
            // caller must supply values that are already valid SQL. An empty list gives an empty
            // string.
            var sb = new StringBuilder();
            for (int i = 0; i < li.Count; i++)
            {
                sb.Append((i == 0 ? "" : ",") + li[i]);
            }
            return sb.ToString();
        }
        #endregion

        #region 日期转为DateTime
        /// <summary>
        /// ORACLE and POLAR read the column as a real DateTime. The SQL branch expects the column
        /// to hold text, such as output from DateToChar, and parses it. Field&lt;T&gt; throws
        /// InvalidCastException if the stored type differs, and throws for DBNull when T is not
        /// nullable.
        /// </summary>
        public static DateTime ToDateTimeForSqlOrOrcl(DataRow dr, string ColumnName)
        {
            if (EB_CORE.NH.IsIn(Dbtype, "ORACLE", "POLAR"))
            {
                return dr.Field<DateTime>(ColumnName);
            }
            else if (Dbtype == "SQL")
            {
                return Convert.ToDateTime(dr.Field<string>(ColumnName));
            }
            // Keys with no branch get DateTime.MinValue instead of an exception.
            return DateTime.MinValue;
        }

        /// <summary>
        /// Same split as above, but a null column becomes null. The fallback for other keys is
        /// still DateTime.MinValue, not null.
        /// </summary>
        public static DateTime? ToDateTimeForSqlOrOrclIsNull(DataRow dr, string ColumnName)
        {
            if (EB_CORE.NH.IsIn(Dbtype, "ORACLE", "POLAR"))
            {
                return dr.Field<DateTime?>(ColumnName);
            }
            else if (Dbtype == "SQL")
            {
                if (dr.IsNull(ColumnName))
                {
                    return null;
                }
                return Convert.ToDateTime(dr.Field<string>(ColumnName));
            }
            return DateTime.MinValue;
        }
        #endregion


        #region 各种操作
        /// <summary>
        /// 获取所有的表
        /// </summary>
        /// <param name="ds"></param>
        /// <returns></returns>
        public static string GetAllUserTable(this DataAccess ds)
        {
            // These extension methods branch on the connection's DBType, not the static Dbtype, so
            // they follow the DataAccess they are called on. Only the MYSQL and MARIADB branch
            // limits results to the schema named by ds.UID. The SQL branch returns every column of
            // INFORMATION_SCHEMA.TABLES, and that view also lists views.
            if (NH.IsIn(ds.DBType, "ORACLE", "POLAR"))
            {
                return "select TABLE_NAME from user_tables ";
            }
            else if (ds.DBType == "SQL")
            {
                return "select * from INFORMATION_SCHEMA.TABLES";
            }
            else if (ds.DBType == "MYSQL"||  ds.DBType== "MARIADB")
            {
                return "select TABLE_NAME from information_schema.tables where table_schema = " + ds.UID.ToText() + " and table_type='BASE TABLE'";
            }
            return "";
        }

        /// <summary>
        /// 检查是否存在表
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public static string CheckTableByName(this DataAccess ds, string table)
        {
            // Each query returns a row only when the table exists, so callers check for an empty
            // result. The name is upper-cased in every branch, which fits how Oracle stores
            // unquoted names.
            if (NH.IsIn(ds.DBType, "ORACLE", "POLAR"))
            {
                return "select TABLE_NAME from user_tables where TABLE_NAME = " + table.ToUpper().ToText();
            }
            else if (ds.DBType == "SQL")
            {
                return "select table_name from information_schema.tables where   table_type='BASE TABLE' and table_name = " + (table.ToUpper()).ToText();
            }
            else if (ds.DBType == "MYSQL"||  ds.DBType== "MARIADB")
            {
                return "select table_name from information_schema.tables where table_schema = " + ds.UID.ToText() + " and table_type='BASE TABLE' and table_name = " + table.ToUpper().ToText();
            }
            return "";
        }

        /// <summary>
        /// 创建或者替换视图
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="view"></param>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static string CreateOrReplaceView(this DataAccess ds, string view, string sql)
        {
            // The view name is spliced raw into the DDL, and the SQL is used as given.
            if (NH.IsIn(ds.DBType, "ORACLE", "POLAR"))
            {
                return "CREATE OR REPLACE VIEW " + view + " AS " + sql;
            }
            else if (ds.DBType == "SQL")
            {
                // The SQL branch drops any view of that name found in sys.views, then recreates
                // it. GO lines separate the steps because CREATE VIEW must be the first statement
                // in its batch.
                return "IF EXISTS(SELECT 1 FROM sys.views WHERE name=" + view.ToText() + ") DROP VIEW " + view + " \r\n  GO \r\n  create view " + view + " as " + sql + " \r\n GO ";
            }
            else if (ds.DBType == "MYSQL"||  ds.DBType== "MARIADB")
            {
                return "CREATE OR REPLACE VIEW " + view + " AS " + sql;

            }
            return "";
        }

        /// <summary>
        /// 改表名
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="OrgTableName"></param>
        /// <param name="NewTableName"></param>
        /// <returns></returns>
        public static string RenameTable(this DataAccess ds, string OrgTableName, string NewTableName)
        {
            // The SQL branch passes both names as quoted literals to sp_rename. The other branches
            // splice them in as bare identifiers.
            if (NH.IsIn(ds.DBType, "ORACLE", "POLAR"))
            {
                return "ALTER TABLE " + OrgTableName + " RENAME TO " + NewTableName;
            }
            else if (ds.DBType == "SQL")
            {
                return "EXEC  sp_rename  " + OrgTableName.ToText() + "," + NewTableName.ToText();
            }
            else if (ds.DBType == "MYSQL"||  ds.DBType== "MARIADB")
            {
                return "alter table " + OrgTableName + " rename " + NewTableName;

            }
            return "";
        }

        /// <summary>
        /// 删视图
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="ViewName"></param>
        /// <returns></returns>
        public static string DropView(this DataAccess ds, string ViewName)
        {
            // Only the MYSQL and MARIADB form tolerates a missing view. The ORACLE, POLAR and SQL
            // statements raise an error when the view does not exist.
            if (NH.IsIn(ds.DBType, "ORACLE", "POLAR"))
            {
                return "drop view " + ViewName;
            }
            else if (ds.DBType == "SQL")
            {
                return "drop view " + ViewName;
            }
            else if (ds.DBType == "MYSQL"|| ds.DBType=="MARIADB")
            {
                return "drop view if exists " + ViewName;

            }
            return "";
        }

        /// <summary>
        /// 获取表信息
        /// </summary>
        /// <param name="ds"></param>
        /// <returns></returns>
        public static string GetTableInfo(this DataAccess ds)
        {
            // Every branch aliases its columns to the same EB_* names so callers read one shape,
            // though the values differ. NULLABLE is Y or N for ORACLE and POLAR, the first letter
            // of YES or NO for MySQL, and 0 or 1 for SQL. Length is characters for ORACLE, bytes
            // for POLAR and MySQL (0 when null), and precision for SQL.
            if (NH.IsIn(ds.DBType, "ORACLE"))
            {
                return "select a.TABLE_NAME as EB_TABLE_NAME,a.data_type as EB_TYPE,a.NULLABLE as EB_NULLABLE,a.COLUMN_NAME as EB_FIELD,b.comments as EB_DESC,a.char_length as EB_LENGTH from user_tab_columns a left join user_col_comments b on a.column_name = b.column_name and a.table_name = b.table_name";
            }
            else if (ds.DBType == "POLAR")
            {
                // POLAR returns an empty description and skips the comments join that ORACLE uses.
                return "select a.TABLE_NAME as EB_TABLE_NAME,a.data_type as EB_TYPE,a.NULLABLE as EB_NULLABLE,a.COLUMN_NAME as EB_FIELD,'' as EB_DESC,a.data_length as EB_LENGTH from user_tab_columns a";
            }
            else if (ds.DBType == "SQL")
            {
                return "SELECT t.name EB_TABLE_NAME,b.name EB_TYPE,c.isnullable EB_NULLABLE,c.[name] as EB_FIELD,cast(ep.[value] as varchar(100)) EB_DESC,COLUMNPROPERTY(c.id,c.name,'PRECISION') as EB_LENGTH\r\n" +
                    "FROM sysobjects as t\r\n" +
                    "INNER JOIN syscolumns as c ON t.id = c.id\r\n" +
                    "left join systypes b on b.xusertype=c.xtype\r\n" +
                    "LEFT JOIN sys.extended_properties as ep ON ep.major_id = c.id AND ep.minor_id = c.colid AND ep.class =1\r\n" +
                    "LEFT JOIN syscomments e on c.cdefault=e.id";
            }
            else if (ds.DBType == "MYSQL"|| ds.DBType =="MARIADB")
            {
                return "select upper(TABLE_NAME)  as EB_TABLE_NAME,DATA_TYPE AS EB_TYPE,left(IS_NULLABLE,1) AS EB_NULLABLE,COLUMN_NAME AS EB_FIELD,COLUMN_COMMENT AS EB_DESC,ifnull(CHARACTER_OCTET_LENGTH,0) AS EB_LENGTH from information_schema.columns where table_schema=" + ds.UID.ToText();
            }
            return "";
        }
         
        /// <summary>
        /// 获取表信息
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="tablename"></param>
        /// <returns></returns>
        public static string GetTableInfoByName(this DataAccess ds, string tablename)
        {
            // Same idea as GetTableInfo but for one table, with COLID, COLTYPE, COLDESC,
            // DATALENGTH, NULLABLE and DATADEFAULT aliases. ORACLE and POLAR quote the upper-cased
            // name through parsetext; the other branches use ToText.
            if (NH.IsIn(ds.DBType, "ORACLE"))
            {
                return "select a.column_name as COLID,b.data_type as COLTYPE,a.comments as COLDESC,b.DATA_LENGTH as DATALENGTH,b.NULLABLE,b.DATA_DEFAULT as DATADEFAULT from user_tab_columns b left join user_col_comments a on a.table_name = b.table_name and a.column_name = b.column_name where b.table_name = " + ds.parsetext(tablename.ToUpper());
            }
            else if (ds.DBType == "POLAR")
            {
                return "select b.column_name as COLID,b.data_type as COLTYPE,'' as COLDESC,b.DATA_LENGTH as DATALENGTH,b.NULLABLE,b.DATA_DEFAULT as DATADEFAULT from user_tab_columns b where b.table_name = " + ds.parsetext(tablename.ToUpper()) + "";
            }
            else if (ds.DBType == "SQL")
            {
                return "SELECT c.[name] as COLID,b.name COLTYPE,cast(ep.[value] as varchar(100)) as COLDESC,COLUMNPROPERTY(c.id,c.name,'PRECISION') as DATALENGTH,c.isnullable NULLABLE,ISNULL(e.text, '') as DATADEFAULT\r\n" +
                    "FROM sysobjects as t\r\n" +
                    "INNER JOIN syscolumns as c ON t.id = c.id\r\n" +
                    "left join systypes b on b.xusertype=c.xtype\r\n" +
                    "LEFT JOIN sys.extended_properties as ep ON ep.major_id = c.id AND ep.minor_id = c.colid \r\n" +
                    "LEFT JOIN syscomments e on c.cdefault=e.id\r\n" +
                    "WHERE  t.name=" + (tablename.ToUpper()).ToText();
            }
            else if (ds.DBType == "MYSQL" || ds.DBType == "MARIADB")
            {
                // Matches the lower-case or the upper-case spelling of the name, because MySQL
                // table names can be case-sensitive. A mixed-case name that is stored exactly as
                // given matches neither.
                return "select COLUMN_NAME as COLID,DATA_TYPE as COLTYPE,COLUMN_COMMENT as COLDESC,CHARACTER_MAXIMUM_LENGTH as DATALENGTH,IS_NULLABLE as NULLABLE,COLUMN_DEFAULT as DATADEFAULT from information_schema.columns where table_schema=" + ds.UID.ToText() + " and (table_name = " + tablename.ToLower().ToText() + " or table_name = " + tablename.ToUpper().ToText() + " )";
            }
            return "";
        }

        public static string GetTableInfoByName_s(this DataAccess ds, string tablename)
        {
            // The inner join with user_tables keeps only real tables, so a view with the same name
            // returns nothing. The MYSQL and MARIADB branch uses the name exactly as given, with
            // no case change.
            if (NH.IsIn(ds.DBType, "ORACLE", "POLAR"))
            {
                return "select a.COLUMN_NAME,a.DATA_TYPE from user_tab_columns a inner join user_tables b on a.table_name = b.table_name where a.table_name = " + (tablename.ToUpper()).ToText();
            }
            else if (ds.DBType == "SQL")
            {
                return "select COLUMN_NAME,DATA_TYPE from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME=" + tablename.ToUpper().ToText();
            }
            else if (ds.DBType == "MYSQL"|| ds.DBType== "MARIADB")
            {
                return "select COLUMN_NAME ,DATA_TYPE from information_schema.columns where table_schema=" + ds.UID.ToText() + " and table_name = " + tablename.ToText();
            }
            return "";
        }

        /// <summary>
        /// 检查表是否有EB_LASTMODIFY_DATETIME
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="tablename"></param>
        /// <returns></returns>
        public static string CheckTable_LastModifyDate(this DataAccess ds, string tablename)
        {
            // Returns one row when the table has an EB_LASTMODIFY_DATETIME column. Only ORACLE and
            // POLAR upper-case the table name.
            if (NH.IsIn(ds.DBType, "ORACLE", "POLAR"))
            {
                return "select column_name from user_tab_columns where table_name = " + tablename.ToUpper().ToText() + " and column_name = 'EB_LASTMODIFY_DATETIME'";
            }
            else if (ds.DBType == "SQL")
            {
                return "select COLUMN_NAME from information_schema.columns where   COLUMN_NAME = 'EB_LASTMODIFY_DATETIME' and table_name = " + tablename.ToText();
            }
            else if (ds.DBType == "MYSQL"|| ds.DBType== "MARIADB")
            {
                return "select COLUMN_NAME from information_schema.columns where table_schema=" + ds.UID.ToText() + " and COLUMN_NAME = 'EB_LASTMODIFY_DATETIME' and table_name = " + tablename.ToText();
            }
            return "";
        }

        /// <summary>
        /// 清空表数据
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="tablename"></param>
        /// <returns></returns>
        public static string TruncateTable(this DataAccess ds, string tablename)
        {
            // Every known dialect gets the same statement. The table name is spliced raw, and any
            // other key gets an empty string.
            if (NH.IsIn(ds.DBType, "ORACLE", "POLAR"))
            {
                return "truncate table " + tablename;
            }
            else if (ds.DBType == "SQL")
            {
                return "truncate table " + tablename;
            }
            else if (ds.DBType == "MYSQL" || ds.DBType == "MARIADB")
            {
                return "truncate table " + tablename;
            }
            return "";
        }

        /// <summary>
        /// 获取表主键信息
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="tablename"></param>
        /// <returns></returns>
        public static string GetPKByTable(this DataAccess ds, string tablename)
        {
            // Each query yields one row per primary-key column, with constraint_name and
            // column_name. MySQL always names the primary key PRIMARY, which is why a fixed name
            // is matched there. The table name is not upper-cased in any branch.
            if (NH.IsIn(ds.DBType, "ORACLE", "POLAR"))
            {
                return "select a.constraint_name,a.column_name from user_cons_columns a inner join user_constraints b on a.constraint_name = b.constraint_name where b.constraint_type = 'P' and b.table_name = " + tablename.ToText();
            }
            else if (ds.DBType == "SQL")
            {
                return "select constraint_name,column_name from information_schema.KEY_COLUMN_USAGE where OBJECTPROPERTY(OBJECT_ID(constraint_schema + '.' + constraint_name), 'IsPrimaryKey') = 1  and table_name = " + tablename.ToText();
            }
            else if (ds.DBType == "MYSQL" || ds.DBType == "MARIADB")
            {
                return "select constraint_name,column_name from information_schema.KEY_COLUMN_USAGE where constraint_name = 'PRIMARY' and table_schema = " + ds.UID.ToText() + " and table_name = " + tablename.ToText();
            }
            return "";
        }

        /// <summary>
        /// Every known branch returns just the quoted table name, not a query. Other keys get an
        /// empty string.
        /// </summary>
        public static string GetConstraintByTable(this DataAccess ds, string tablename)
        {
            if (NH.IsIn(ds.DBType, "ORACLE", "POLAR"))
            {
                return tablename.ToText();
            }
            else if (ds.DBType == "SQL")
            {
                return tablename.ToText();
            }
            else if (ds.DBType == "MYSQL" || ds.DBType == "MARIADB")
            {
                return tablename.ToText();
            }
            return "";
        }

        /// <summary>
        /// 获取表字段详细信息
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="li"></param>
        /// <returns></returns>
        public static string GetColumnByList(this DataAccess ds, List<string> li)
        {
            // The ORACLE, POLAR and SQL branches filter by column name across every table, with no
            // table condition, so a name used in several tables returns several rows. MySQL
            // narrows the search only to the ds.UID schema.
            if (NH.IsIn(ds.DBType, "ORACLE"))
            {
                return "select a.data_type as EB_TYPE,a.NULLABLE as EB_NULLABLE,a.COLUMN_NAME as EB_FIELD,b.comments as EB_DESC,a.char_length as EB_LENGTH from user_tab_columns a left join user_col_comments b on a.column_name = b.column_name and a.table_name = b.table_name where a.COLUMN_NAME in " + li.ToInSql();
            }
            else if (ds.DBType == "POLAR")
            {
                return "select a.data_type as EB_TYPE,a.NULLABLE as EB_NULLABLE,a.COLUMN_NAME as EB_FIELD,'' as EB_DESC,a.data_length as EB_LENGTH from user_tab_columns a where a.COLUMN_NAME in " + li.ToInSql();

            }
            else if (ds.DBType == "SQL")
            {
                // In this branch EB_DESC holds the key column name when the column belongs to any
                // key, and null otherwise. The length is halved with integer division, so 100
                // becomes 50.
                return "select  a.data_type as EB_TYPE,a.is_NULLABLE as EB_NULLABLE,a.COLUMN_NAME as EB_FIELD,b.column_name as EB_DESC,a.character_maximum_length/2 as EB_LENGTH from information_schema.columns a    left join  information_schema.KEY_COLUMN_USAGE b on a.column_name = b.column_name and a.table_name = b.table_name where a.COLUMN_NAME in " + li.ToInSql();

            }
            else if (ds.DBType == "MYSQL"|| ds.DBType== "MARIADB")
            {
                return "select DATA_TYPE AS EB_TYPE,IS_NULLABLE AS EB_NULLABLE,COLUMN_NAME AS EB_FIELD,COLUMN_COMMENT AS EB_DESC,ifnull(CHARACTER_OCTET_LENGTH,0) AS EB_LENGTH from information_schema.columns where table_schema=" + ds.UID.ToText() + " and COLUMN_NAME in " + li.ToInSql();
            }
            return "";
        }



        /// <summary>
        /// 创建序列
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="SeqName"></param>
        /// <returns></returns>
        public static string CreateSeq(this DataAccess ds, string SeqName)
        {
            // MYSQL has no branch and gets an empty string; only MARIADB is handled. ORACLE and
            // POLAR use NOCACHE ORDER, so values are handed out strictly in sequence.
            if (NH.IsIn(ds.DBType, "ORACLE", "POLAR"))
            {
                return "CREATE SEQUENCE  " + SeqName + "  MINVALUE 1 MAXVALUE 9999999999999999999999999999 INCREMENT BY 1 START WITH 1 NOCACHE  ORDER  NOCYCLE";
            }
            else if (ds.DBType == "SQL")
            {
                return "CREATE SEQUENCE  " + SeqName + "   AS BIGINT   START WITH 1  INCREMENT BY 1  MINVALUE 1   ";
            }
            else if (ds.DBType == "MARIADB")
            {
                return "CREATE SEQUENCE " + SeqName + " START WITH 1 INCREMENT BY 1 cache 100;";
            }
            return "";
        }

        /// <summary>
        /// 获取序列
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="SeqName"></param>
        /// <returns></returns>
        public static string GetSeq(this DataAccess ds, string SeqName)
        {
            // Returns a query whose single value is the next sequence number. Each run consumes
            // one number, so values skipped by a failed insert are not reused.
            if (NH.IsIn(ds.DBType, "ORACLE", "POLAR"))
            {
                return "select " + SeqName + ".NEXTVAL from dual";
            }
            else if (ds.DBType == "SQL")
            {
                return @"SELECT NEXT VALUE FOR "+ SeqName;
            }
            else if (ds.DBType == "MARIADB")
            {
                return "select nextval("+ SeqName + ")";
            }
            return "";
        }

        /// <summary>
        /// 添加表字段
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="table"></param>
        /// <param name="field"></param>
        /// <param name="fieldtype"></param>
        /// <param name="length"></param>
        /// <returns></returns>

        public static List<string> AddTableField(this DataAccess ds, string table, string field, string fieldtype, int length = 0, string def = "", string comment = "", bool nullable = true)
        {
            // Returns a list because ORACLE and POLAR need a separate COMMENT statement; the other
            // dialects need one statement. A length is added only when the type is in LengthType,
            // matched exactly and case-sensitively, so "varchar" gets none and length 0 yields
            // "(0)". The def value is spliced verbatim, so a string default must already carry its
            // own quotes.
            if (NH.IsIn(ds.DBType, "ORACLE", "POLAR"))
            {
                var li = new List<string>();
                // For table T, field NAME, type VARCHAR2, length 50, default 'x' and nullable
                // false, the result is: alter table T add (NAME VARCHAR2(50) default 'x' NOT
                // NULL).
                li.Add("alter table " + table + " add (" + field + " " + fieldtype + (!LengthType.Contains(fieldtype) ? "" : ("(" + length + ")")) + (def == "" ? "" : (" default " + def)) + (nullable == false ? " NOT NULL" : "") + ")");
                if (comment != "")
                    li.Add("comment on column " + table + "." + field + " is " + comment.ToText() + "");
                return li;
            }
            else if (ds.DBType == "SQL")
            {
                var li = new List<string>();
                // The SQL branch drops the comment argument; no column description is written.
                li.Add("alter table " + table + " add " + field + " " + fieldtype + (!LengthType.Contains(fieldtype) ? "" : ("(" + length + ")")) + (def == "" ? "" : (" default " + def)) + (nullable == false ? " NOT NULL" : ""));
                return li;
            }
            else if (ds.DBType == "MARIADB"|| ds.DBType =="MYSQL")
            {
                var li = new List<string>();
                // MYSQL and MARIADB put the comment inline and omit the default for types in
                // BlobType, which cannot take a literal default.
                li.Add("alter table " + table + " add " + field + " " + (!LengthType.Contains(fieldtype) ? fieldtype : fieldtype + "(" + length + ") ") + (def == "" || BlobType.Contains(fieldtype) ? "" : (" default " + def)) + (comment == "" ? "" : " comment " + comment.ToText()) + (nullable == false ? " NOT NULL" : ""));
                return li;
            }
            return new List<string>();
        }

        /// <summary>
        /// 获取表索引信息
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> GetIndex(this DataAccess ds, string table)
        {
            // This method runs the query through ds rather than returning SQL. It returns one
            // dictionary per index column, with primary-key indexes left out. Other keys get an
            // empty list.
            if (NH.IsIn(ds.DBType, "ORACLE", "POLAR"))
            {
                // Descending index columns are stored as expressions, so user_ind_expressions is
                // joined only when descend is DESC. The primary-key index is excluded by matching
                // its constraint name.
                var dt = ds.GetDynamicList("select a.uniqueness,b.*,c.column_expression from user_indexes a inner join user_ind_columns b on a.index_name = b.index_name left join user_ind_expressions c on a.index_name = c.index_name and b.descend = 'DESC' where a.table_name = " + table.ToUpper().ToText() + " and a.index_name not in (select constraint_name from user_constraints where constraint_type = 'P' and table_name = " + table.ToUpper().ToText() + ")");
                dt.ForEach(o => {
                    // When an expression exists it replaces the column name, and its double quotes
                    // are removed so the name can be reused in CREATE INDEX.
                    var col_exp = o["COLUMN_EXPRESSION"].ToString();
                    if (col_exp != "")
                    {
                        o["COLUMN_NAME"] = col_exp.Replace("\"", "");
                    }
                });
                return dt;
            }
            else if (ds.DBType == "SQL")
            {
                // Type 1 and type 2 are the clustered and nonclustered rowstore indexes. The CASE
                // expressions turn is_unique and is_descending_key into the same UNIQUE/NONUNIQUE
                // and ASC/DESC words the ORACLE branch returns.
                var dt = ds.GetDynamicList("select t.name as tab_name,a.name as INDEX_NAME,\r\n" +
                    " CASE a.is_unique WHEN '0' THEN 'NONUNIQUE'   WHEN '1' THEN 'UNIQUE'  END AS UNIQUENESS,\r\n" +
                    " b.index_column_id COLUMN_POSITION,\r\n" +
                    " c.name as COLUMN_NAME\r\n" +
                    " ,case b.is_descending_key when '0' then 'ASC' when '1' then 'DESC' END as DESCEND\r\n" +
                    "from sys.indexes a \r\n" +
                    "inner join sys.tables t on t.object_id = a.object_id and a.type in (1,2)\r\n" +
                    "inner join sys.index_columns b on a.index_id = b.index_id and a.object_id = b.object_id\r\n" +
                    "inner join sys.columns c on c.column_id = b.column_id and c.object_id = b.object_id\r\n" +
                    "where   a.is_primary_key = 0  and  t.name = " + table.ToUpper().ToText());
                return dt;
            }
            else if (ds.DBType == "MYSQL" || ds.DBType == "MARIADB")
            {
                // SHOW INDEX returns one row per index column, with MySQL's own column names, and
                // the table name is spliced raw. The rows are remapped below, and the primary key,
                // always named PRIMARY, is dropped.
                var dt = ds.GetDynamicList(@"show index from " + table);
                // Non_unique equal to 0 means unique. Uniqueness is stored under the key UNIQUE,
                // and DESCEND is always ASC whatever the index order is.
                return dt.Where(o => o["Key_name"].ToString() != "PRIMARY").Select(o => new Dictionary<string, object>() {
                    {"INDEX_NAME",o["Key_name"]},
                    {"UNIQUE",o["Non_unique"].ToString()=="0"?"UNIQUE":"NONUNIQUE"},
                    {"COLUMN_POSITION",o["Seq_in_index"]},
                    {"COLUMN_NAME",o["Column_name"]},
                    {"DESCEND","ASC"},
                }).ToList();
            }
            return new List<Dictionary<string, object>>();
        }

        /// <summary>
        /// 添加表索引
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public static string AddIndex(this DataAccess ds, string table, bool unique, string indexname, string descend)
        {
            // The descend argument is the column list written inside the parentheses, for example
            // "A, B DESC". When unique is false, an extra space is left where UNIQUE would go.
            if (NH.IsIn(ds.DBType, "ORACLE", "POLAR"))
            {
                return " CREATE " + (unique ? "UNIQUE" : "") + " INDEX " + indexname + " ON " + table + " (" + descend + ") ";
            }
            else if (ds.DBType == "SQL")
            {
                return " CREATE " + (unique ? "UNIQUE" : "") + " INDEX " + indexname + " ON " + table + " (" + descend + ") ";
            }
            else if (ds.DBType == "MARIADB" || ds.DBType == "MYSQL")
            {
                return "ALTER  TABLE  " + table + "  ADD " + (unique ? "UNIQUE" : "") + " INDEX " + indexname + " (" + descend + ")";
            }
            return "";
        }

        /// <summary>
        /// 添加主键
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="table"></param>
        /// <param name="pk_fields"></param>
        /// <returns></returns>
        public static string AddTablePK(this DataAccess ds, string table, string pk_fields)
        {
            // The constraint name is the table name, then _PK_, then the current local time as ten
            // digits down to the minute. Two calls for the same table in the same minute produce
            // the same name, so the second fails.
            if (NH.IsIn(ds.DBType, "ORACLE", "POLAR"))
            {
                return "alter table " + table + " add constraint " + table + "_PK_" + DateTime.Now.ToString("yyMMddHHmm") + " primary key(" + pk_fields + ")";
            }
            else if (ds.DBType == "SQL")
            {
                return "alter table " + table + " add constraint " + table + "_PK_" + DateTime.Now.ToString("yyMMddHHmm") + " primary key(" + pk_fields + ")";
            }
            else if (ds.DBType == "MARIADB" || ds.DBType == "MYSQL")
            {
                // MYSQL and MARIADB take no constraint name, because MySQL always names the
                // primary key PRIMARY.
                return "alter table " + table + " add primary key (" + pk_fields + ")";
            }
            return "";
        }

        /// <summary>
        /// 删除表字段
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="table"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        public static string DropTableColumn(this DataAccess ds, string table, string field)
        {
            // ORACLE and POLAR use the parenthesised drop form, which also accepts a
            // comma-separated field list. The other branches drop one column by name.
            if (NH.IsIn(ds.DBType, "ORACLE", "POLAR"))
            {
                return "alter table " + table + " drop (" + field + ")";
            }
            else if (ds.DBType == "SQL")
            {
                return "alter table " + table + "  drop column  " + field;
            }
            else if (ds.DBType == "MARIADB" || ds.DBType == "MYSQL")
            {
                return "alter table " + table + " drop column " + field + "";
            }
            return "";
        }
        #endregion

        #region 把C#类型转换为SQLServer 或者 Oracle
        /// <summary>
        /// The caller supplies the same type in three spellings, and the static Dbtype picks one;
        /// POLAR reuses the Oracle spelling. H2 and any unknown key throw instead of returning a
        /// default.
        /// </summary>
        public static string GetDbTypeProxy(string OraType, string SqlType, string MySqlType)
        {
            if (Dbtype == "ORACLE")
            {
                return OraType;
            }
            else if (Dbtype == "SQL")
            {
                return SqlType;
            }
            else if (Dbtype == "POLAR")
            {
                return OraType;
            }
            else if (Dbtype == "MYSQL"|| Dbtype=="MARIADB")
            {
                return MySqlType;
            }
            else
                throw new Exception("数据库类型不正确：" + Dbtype);
        }

        /// <summary>
        /// 有长度的字段
        /// </summary>
        public static List<string> LengthType = new List<string>() { "VARCHAR", "NVARCHAR", "VARCHAR2", "NVARCHAR2", "CHAR" };
        /// <summary>
        /// 大字段
        /// </summary>
        public static List<string> BlobType = new List<string>() { "BLOB", "CLOB", "NBLOB", "NCLOB" };

        #endregion
    }
}
