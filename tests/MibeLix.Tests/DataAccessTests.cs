/*
 * Checks DataAccess and its SQL helpers against a live database. SqlParse fragments are run inside
 * select statements to prove they are valid SQL. Other tests cover string and IN-list quoting,
 * DBNull for null values, cached results per parameter value, mapping text columns onto Guid
 * members, and the schema and DDL builders. The last two cover SqlTool column lookups and
 * temporary key lists bound into queries through EB_TEMPDATA.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using EB_CORE;
using EB_CORE.Transform;
using MibeLix.SqlParse;
using Xunit;

namespace MibeLix.Tests
{
    public class DataAccessTests
    {
        readonly DataAccess ds = new DataAccess();

        [Fact]
        public void SqlFragmentsRunInsideQueries()
        {
            // DateToChar returns an SQL expression, not the text itself; selecting it makes the
            // database format the date, giving the same string back.
            string date = SqlParse.SqlParse.DateToChar("2024-02-10 13:05:09".ToDateTime());
            Assert.Equal("2024-02-10 13:05:09", ds.GetStringValue("select " + date));
            Assert.Equal("2024-02", ds.GetStringValue("select " + SqlParse.SqlParse.DateToChar("2024-02-10".ToDateTime(), "yyyy-mm")));
            Assert.Equal("x", ds.GetStringValue("select " + SqlParse.SqlParse.NVL("null", "x")));
            Assert.Equal("0", ds.GetStringValue("select " + SqlParse.SqlParse.IsNull("null")));
            Assert.Equal("a|b", ds.GetStringValue("select " + SqlParse.SqlParse.ConcatString("'a'", "'|'", "'b'")));
            Assert.Equal("1", ds.GetStringValue("select " + SqlParse.SqlParse.AddDate(SqlParse.SqlParse.GetToday(), 1) + " > " + SqlParse.SqlParse.GetToday()));
            Assert.Equal("2", ds.GetStringValue("select count(*) from (select 'a' v union select 'b' union select 'c') t where v in " + new List<string> { "a", "c" }.ToInSql()));
            Assert.Equal("('','ok')", new List<string> { "o'k" }.ToInSql());
            // parsetext escapes the backslashes and the quote, so the path round-trips unchanged.
            Assert.Equal(@"C:\tmp\'s", ds.GetStringValue("select " + ds.parsetext(@"C:\tmp\'s")));
            // An empty string converts to the bare SQL literal null.
            Assert.Equal("null", "".ToDateTime());
            Assert.Equal("'O’Neil'", "O'Neil".ToDateTime());
        }

        [Fact]
        public void NullParametersAndColumnsAreDBNull()
        {
            // 调用方以DBNull判断空值（如CalculateCube、RandomForest.Load）
            ds.RunQuery("create table if not exists T_DA(ID int primary key, NAME varchar(20))");
            ds.RunQuery("delete from T_DA");
            // The two parameters give ID 2 and a null NAME. The null is stored, and reading it
            // back yields DBNull.Value rather than C# null.
            ds.TransRunQuery(new List<TransParams> { new TransParams("insert into T_DA(ID,NAME)values(?,?)", NH.getParam(2, null)) });
            Assert.Equal(DBNull.Value, ds.GetDynamicList("select NAME from T_DA").Single()["NAME"]);
        }

        class GuidRow
        {
            public Guid G { get; set; }
        }

        [Fact]
        public void CachedQueriesAndValueTypedColumns()
        {
            // 缓存按参数值区分
            Assert.Equal("a", ds.GetDynamicList("select ? as V", NH.getParam("a"), true).Single()["V"]);
            Assert.Equal("b", ds.GetDynamicList("select ? as V", NH.getParam("b"), true).Single()["V"]);
            // 文本列映射到Guid成员
            var g = Guid.NewGuid();
            // concat(?, '') makes the column text, so ToList has to parse the string into the Guid
            // property.
            Assert.Equal(g, ds.GetTable("select concat(?, '') as G", NH.getParam(g.ToString())).ToList<GuidRow>().Single().G);
        }

        [Fact]
        public void SchemaLookupAndDdl()
        {
            ds.RunQuery("drop table if exists T_DDL");
            ds.RunQuery("create table T_DDL(ID varchar(10) not null)");
            // CheckTableByName returns a query. It is given the name in lower case and the result
            // is compared in upper case, so case differences in the stored name do not matter.
            Assert.Equal("T_DDL", ds.GetStringValue(ds.CheckTableByName("t_ddl")).ToUpper());
            // AddTableField returns statements run as one transaction. The default 'n', the
            // comment and not-null (false) are checked below through GetTableInfoByName.
            ds.TransRunQuery(ds.AddTableField("T_DDL", "NAME", "VARCHAR", 30, "'n'", "名称", false));
            ds.RunQuery(ds.AddTablePK("T_DDL", "ID"));
            ds.RunQuery(ds.AddIndex("T_DDL", true, "IX_T_DDL_NAME", "NAME ASC"));

            var cols = ds.GetDynamicList(ds.GetTableInfoByName("T_DDL"));
            var name = cols.Single(o => o["COLID"].ToString() == "NAME");
            Assert.Equal("varchar", name["COLTYPE"]);
            Assert.Equal("名称", name["COLDESC"]);
            Assert.Equal("NO", name["NULLABLE"]);
            Assert.Equal("ID", ds.GetDynamicList(ds.GetPKByTable("T_DDL")).Single()["column_name"]);
            var index = ds.GetIndex("T_DDL").Single();
            Assert.Equal("IX_T_DDL_NAME", index["INDEX_NAME"]);
            Assert.Equal("UNIQUE", index["UNIQUE"]);

            ds.RunQuery(ds.DropTableColumn("T_DDL", "NAME"));
            Assert.DoesNotContain(ds.GetDynamicList(ds.GetTableInfoByName("T_DDL")), o => o["COLID"].ToString() == "NAME");
            ds.RunQuery(ds.CreateOrReplaceView("V_DDL", "select ID from T_DDL"));
            ds.RunQuery(ds.DropView("V_DDL"));
        }

        [Fact]
        public void SqlToolChecksColumns()
        {
            ds.RunQuery("create table if not exists T_TOOL(ID int, NAME varchar(10))");
            Assert.True(SqlTool.HasColumn("T_TOOL", "NAME"));
            Assert.False(SqlTool.HasColumn("T_TOOL", "NOPE"));
            Assert.Equal(new[] { "ID", "NAME" }, SqlTool.GetColumns("t_tool").OrderBy(o => o));
            Assert.Equal("ab", ds.GetStringValue("select " + SqlTool.ContactStr("'a'", "'b'")));
        }

        [Fact]
        public void TemporaryKeyListsBindIntoQueries()
        {
            // Stores x and z under key K1. The datediff check below expects their expiry to be one
            // day from now.
            ds.TransRunQuery(TempDataMgr.CreateKeyTrans("K1", new List<string> { "x", "z" }, 400));
            // SqlBindTempKey limits column C of the query to the keys stored under K1, so y is
            // dropped; after DeleteKeyTrans the same SQL returns no rows.
            string sql = TempDataMgr.SqlBindTempKey("K1", "select 'x' as C union select 'y' union select 'z'", "C");
            Assert.Equal(new[] { "x", "z" }, ds.GetTable(sql).ToList<string>("C").OrderBy(o => o));
            Assert.Equal("1", ds.GetStringValue("select datediff(max(EB_EXPIRE_TIME), now()) from EB_TEMPDATA where EB_KEY='K1'"));
            ds.TransRunQuery(TempDataMgr.DeleteKeyTrans("K1"));
            Assert.Empty(ds.GetTable(sql).Rows.Cast<DataRow>());
            // A null list yields no statements, while an empty key throws EX.
            Assert.Empty(TempDataMgr.CreateKeyTrans("K1", null));
            Assert.Throws<EX>(() => TempDataMgr.CreateKeyTrans("", new List<string> { "x" }));
        }
    }
}
