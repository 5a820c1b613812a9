/*
 * Checks that a table schema read from one MySQL database can be recreated in another, and that
 * the type and default converters translate between SQL dialects. Connect opens a DataAccess on a
 * named database by editing the database name in the configured connection string. The first test
 * recreates two empty databases and builds a table with a key, defaults, a comment and an index in
 * the source. It reads that schema with GetSourceDBInfo, replays it into the target with
 * RunSqlScript, and then reads the target's metadata back. The second test calls the converters
 * directly, with no database.
 */
using System.Configuration;
using System.Linq;
using MibeLix.DBInit;
using MibeLix.SqlParse;
using Xunit;

namespace MibeLix.Tests
{
    public class SchemaCopyTests
    {
        static DataAccess Connect(string database)
        {
            // The replacement only happens when the setting contains exactly "Database=mibelix;".
            // Otherwise the string is left as it is, and every connection would open the tests'
            // own database.
            string cs = ConfigurationManager.AppSettings["DbConnectionString"].Replace("Database=mibelix;", "Database=" + database + ";");
            return new DataAccess("MYSQL", "MYSQL", cs, false);
        }

        [Fact]
        public void CopiesTablesColumnsKeysAndIndexesToAnotherDatabase()
        {
            // The parameterless DataAccess opens the tests' own database, which is used here only
            // to drop and create the two scratch databases.
            var main = new DataAccess();
            foreach (var db in new[] { "mibelix_src", "mibelix_dst" })
            {
                // Dropping first lets the test run again, because the target must start without an
                // ORDERS table.
                main.RunQuery("drop database if exists " + db);
                main.RunQuery("create database " + db);
            }
            var src = Connect("mibelix_src");
            var dst = Connect("mibelix_dst");
            // The columns cover a decimal, a datetime with a function default, a commented
            // varchar, a quoted text default, a text body and a not-null primary key, so each
            // conversion path is exercised once.
            src.RunQuery("create table ORDERS(ID varchar(20) not null, AMOUNT decimal(10,2) default 0, CREATED datetime default current_timestamp, NOTE varchar(100) comment '备注', STATUS varchar(10) default 'open', BODY text, primary key(ID))");
            src.RunQuery("create index IX_ORDERS_CREATED on ORDERS(CREATED)");

            var info = DBInit.DBInit.GetSourceDBInfo(src);
            var orders = info.Single();
            Assert.Equal("ORDERS", orders.TABLE_NAME);
            // The decimal(10,2) column is classified as the generic ColType.NUMBER, not as a
            // decimal with a scale.
            Assert.Equal(ColType.NUMBER, orders.COLS.Single(o => o.COLID == "AMOUNT").COLTYPE);
            Assert.Equal("ID", orders.PK.Single().COLUMN_NAME);

            DBInit.DBInit.RunSqlScript(dst, info);
            var cols = dst.GetDynamicList(dst.GetTableInfoByName("ORDERS")).ToDictionary(o => o["COLID"].ToString(), o => o);
            Assert.Equal(new[] { "AMOUNT", "BODY", "CREATED", "ID", "NOTE", "STATUS" }, cols.Keys.OrderBy(o => o));
            // Because the column passes through ColType.NUMBER, the recreated column is a double
            // and the (10,2) precision does not come across.
            Assert.Equal("double", cols["AMOUNT"]["COLTYPE"]);
            Assert.Equal("备注", cols["NOTE"]["COLDESC"]);
            // The three values are joined into one string so that a single assertion shows all of
            // them. Text becomes mediumtext, the string default keeps its quotes, and the server
            // reports the timestamp default as current_timestamp() with parentheses.
            Assert.Equal("mediumtext|'open'|current_timestamp()", cols["BODY"]["COLTYPE"] + "|" + cols["STATUS"]["DATADEFAULT"] + "|" + cols["CREATED"]["DATADEFAULT"]);
            Assert.Equal("NO", cols["ID"]["NULLABLE"]);
            // The primary key query returns its column in lower-case "column_name", while GetIndex
            // below uses "COLUMN_NAME".
            Assert.Equal("ID", dst.GetDynamicList(dst.GetPKByTable("ORDERS")).Single()["column_name"]);
            Assert.Equal("CREATED", dst.GetIndex("ORDERS").Single(o => o["INDEX_NAME"].ToString() == "IX_ORDERS_CREATED")["COLUMN_NAME"]);
        }

        [Fact]
        public void ConvertersMapColumnTypesAndDefaults()
        {
            var c = new MysqlConverter();
            // The MySQL converter maps VARCHAR to NVARCHAR and CLOB to TEXT(65535).
            Assert.Equal("NVARCHAR", c.GetTypeFromCT(ColType.VARCHAR));
            Assert.Equal("TEXT(65535)", c.GetTypeFromCT(ColType.CLOB));
            // Default expressions in Oracle style are rewritten: sysdate becomes
            // CURRENT_TIMESTAMP, and a to_date call is reduced to its quoted date literal.
            Assert.Equal("CURRENT_TIMESTAMP", c.GetDef("sysdate", ColType.DATETIME));
            Assert.Equal("'2020-01-01'", c.GetDef("to_date('2020-01-01','yyyy-mm-dd')", ColType.DATETIME));
            // A "null" default maps to the empty string, which means no DEFAULT clause.
            Assert.Equal("", c.GetDef("null", ColType.NUMBER));
            // The Oracle converter goes the other way and turns current_timestamp() into SYSDATE.
            Assert.Equal("SYSDATE", new OracleConverter().GetDef("current_timestamp()", ColType.DATETIME));
            // 文本默认值保持原样大小写
            Assert.Equal("'Open'", new OracleConverter().GetDef(" 'Open'", ColType.VARCHAR));
            // The SQL converter trims the leading space but, like the Oracle one, keeps the
            // literal's case.
            Assert.Equal("'Open'", new SqlConverter().GetDef(" 'Open'", ColType.VARCHAR));
            // "mariadb" is accepted as a dialect name and yields a converter that keeps DATETIME.
            Assert.Equal("DATETIME", DBInit.DBInit.GetConverter("mariadb").GetTypeFromCT(ColType.DATETIME));
            // A type name with no ColType mapping raises a plain Exception.
            Assert.Throws<System.Exception>(() => DBInit.DBInit.GetColType("GEOMETRY"));
        }
    }
}
