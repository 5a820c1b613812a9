/*
 * Tests a table-driven engine that turns rows in the EB_JSONMODEL_* and EB_MODULE_DYNAMIC tables
 * into read methods (SQL filling a JSON model), action methods (insert, update and delete on a
 * table) and module pages. Every test starts with Seed, which rewrites all configuration rows and
 * both business tables and nulls the static DyContent, DyAction and DyModule caches. Without that,
 * one test's cached methods would leak into the next. Some tests call Init to load every method up
 * front; others call GetDynamicResult straight after Seed, so lookups must work when the caches
 * were set to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EB_CORE;
using MibeLix.DynamicContent;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MibeLix.Tests
{
    public class DynamicMethodTests
    {
        /// <summary>
        /// One static connection shared by all tests, so they all read and write the same database
        /// rows.
        /// </summary>
        static readonly DataAccess ds = new DataAccess();

        /// <summary>
        /// Writes one method header; the description is always the id plus " desc", and a null
        /// input leaves EB_INPUT_TMP empty.
        /// </summary>
        static void Head(string id, string type, string model, string input = null)
        {
            ds.RunQuery("insert into EB_JSONMODEL_H(EB_ID,EB_TYPE,EB_DESC,EB_DATA_MODEL,EB_INPUT_TMP)values(?,?,?,?,?)", NH.getParam(id, type, id + " desc", model, input));
        }

        /// <summary>
        /// Adds one SQL step to a method; the property names the part of the model the query fills.
        /// The empty property used by cust.config goes with a model whose root is an array.
        /// </summary>
        static void Sql(string id, string sqlId, string property, string sql)
        {
            ds.RunQuery("insert into EB_JSONMODEL_D(EB_ID,EB_SQL_ID,EB_PROPERTY,EB_SQL)values(?,?,?,?)", NH.getParam(id, sqlId, property, sql));
        }

        /// <summary>
        /// 客户、订单两张业务表，读取/操作/配置接口与一个模块；清空接口缓存
        /// </summary>
        internal static void Seed()
        {
            // Empties every configuration table so that a second Seed never collides with primary
            // keys from an earlier test.
            foreach (var t in new[] { "EB_JSONMODEL_H", "EB_JSONMODEL_D", "EB_JSONMODEL_PARAM", "EB_JSONMODEL_EXP", "EB_JSONMODEL_TABLE", "EB_MODULE_DYNAMIC", "EB_PERMITINFO" })
                ds.RunQuery("delete from " + t);
            ds.RunQuery("create table if not exists T_CUSTOMER(ID varchar(10) primary key comment '客户编号', NAME varchar(50) comment '客户名称', CITY varchar(50) comment '城市', CREATED datetime)");
            ds.RunQuery("create table if not exists T_ORDER(ORDER_NO varchar(10) primary key, CUST_ID varchar(10), AMOUNT decimal(10,2))");
            ds.RunQuery("delete from T_CUSTOMER");
            ds.RunQuery("delete from T_ORDER");
            // Three customers, two of them in SH; C1 owns O1 and O2, C2 owns O3. Every expected ID
            // and amount in the read tests comes from these rows.
            ds.RunQuery("insert into T_CUSTOMER(ID,NAME,CITY)values('C1','Alice','SH'),('C2','Bob','SH'),('C3','Carl','BJ')");
            ds.RunQuery("insert into T_ORDER values('O1','C1',10.5),('O2','C1',20),('O3','C2',7)");

            Head("cust.read", "read", "{CUSTOMERS:[{ID:'',NAME:'',ORDERS:[{ORDER_NO:'',AMOUNT:''}]}]}");
            // @NAMEFILTER is filled by the expression row below, keyed on @NAME. The read test
            // shows that without @NAME both SH customers return, and with @NAME=B only Bob does.
            Sql("cust.read", "cust.read.1", "CUSTOMERS", "select ID,NAME from T_CUSTOMER where CITY = @CITY @NAMEFILTER order by ID");
            Sql("cust.read", "cust.read.2", "ORDERS", "select ORDER_NO,AMOUNT from T_ORDER where CUST_ID = @CUST order by ORDER_NO");
            ds.RunQuery("insert into EB_JSONMODEL_EXP values('cust.read.1','@NAMEFILTER',' and NAME like ''@NAME%''','@NAME')");
            // Binds @CUST in the second step to the ID of each parent CUSTOMERS row, so each
            // customer gets only its own ORDERS.
            ds.RunQuery("insert into EB_JSONMODEL_PARAM values('cust.read.2','@CUST',0,'ID')");

            // TOTAL is a scalar property, filled from the single count(*) value.
            Head("cust.list", "read", "{ROWS:[{ID:'',NAME:''}],TOTAL:''}");
            Sql("cust.list", "cust.list.1", "ROWS", "select ID,NAME from T_CUSTOMER order by ID");
            Sql("cust.list", "cust.list.2", "TOTAL", "select count(*) from T_CUSTOMER");
            Head("cust.config", "read", "[{ColID:'',ColDesc:''}]");
            Sql("cust.config", "cust.config.1", "", "select 'ID' as ColID,'编号' as ColDesc union all select 'NAME','名称'");

            // Each of the three EB_JSONMODEL_TABLE rows maps one request property
            // (CUSTOMER_INSERT, CUSTOMER_UPDATE, CUSTOMER_DELETE) onto T_CUSTOMER, keyed by ID.
            Head("cust.save", "action", "{CUSTOMER:{ID:'',NAME:'',CITY:''}}");
            foreach (var a in new[] { "insert", "update", "delete" })
                ds.RunQuery("insert into EB_JSONMODEL_TABLE(EB_ID,EB_TABLE,EB_PKEYS,EB_PROPERTY,EB_ACTIONTYPE)values('cust.save','T_CUSTOMER','ID',?,?)", NH.getParam("CUSTOMER_" + a.ToUpper(), a));
            // An action header with no table rows, used to show how a method that fails to load is
            // recorded.
            Head("cust.broken", "action", "{}");

            // The module wires cust.config, cust.list and cust.read to its page, and cust.save to
            // all three write slots.
            ds.RunQuery("insert into EB_MODULE_DYNAMIC(EB_MODULE_CODE,EB_MODULE_DESC,EB_LISTCONFIG_JMID,EB_LISTDATA_JMID,EB_RECORDDATA_JMID,EB_INSERT_JMID,EB_UPDATE_JMID,EB_DELETE_JMID,EB_MAIN_TABLE,EB_ISDELETE)values('cust','客户','cust.config','cust.list','cust.read','cust.save','cust.save','cust.save','T_CUSTOMER','0')");
            ds.RunQuery("insert into EB_PERMITINFO(STR_PERMIT_CODE,STR_DESC,STR_PARENTCODE,EB_ISMOUDLUE)values('cust','客户',null,'1')");

            // Clearing the caches and CustMethodState makes the next lookup reload from the
            // freshly seeded rows.
            DynamicMethod.DyContent = null;
            DynamicMethod.DyAction = null;
            DynamicMethod.DyModule = null;
            CustMethodState.Clear();
        }

        [Fact]
        public void LoadsMethodsIntoTheCacheAndRecordsTheirState()
        {
            Seed();
            DynamicMethod.Init();
            Assert.Equal("cust.read", DynamicMethod.GetDynamicContent("cust.read").ID);
            // Seed sets no EB_VERSION, so 1000 is the version a header gets without one.
            Assert.Equal("1000", DynamicMethod.GetDynamicContent("cust.read").Version);
            // One action entry per EB_JSONMODEL_TABLE row of cust.save.
            Assert.Equal(3, DynamicMethod.GetDynamicAction("cust.save").li_action.Count);
            Assert.Equal("T_CUSTOMER", DynamicMethod.GetModule("cust").EB_MAIN_TABLE);
            // Unknown ids fail with a plain Exception here, while CustMethodState.GetInfo fails
            // with EX.
            Assert.Throws<Exception>(() => DynamicMethod.GetDynamicContent("nope"));
            Assert.Throws<Exception>(() => DynamicMethod.GetModule("nope"));

            Assert.True(CustMethodState.IsReadMethod("cust.read"));
            Assert.False(CustMethodState.IsReadMethod("cust.save"));
            // 没有操作表的操作接口加载失败，仍记为操作接口
            var broken = CustMethodState.GetInfo("cust.broken");
            Assert.True(broken.HasError);
            Assert.False(broken.readMethod);
            Assert.Contains("当前接口没有执行任何操作项", broken.ErrorMsg);
            Assert.Throws<EX>(() => CustMethodState.GetInfo("nope"));

            // Only @CITY and @NAME are listed as inputs: neither the expression placeholder
            // @NAMEFILTER nor the parent-bound @CUST appears.
            var param = JArray.Parse(DynamicMethod.GetDynamicContent("cust.read").InParamTmp);
            Assert.Equal(new[] { "@CITY", "@NAME" }, param.Select(o => (string)o["key"]).OrderBy(o => o));
        }

        [Fact]
        public void ReadMethodFillsTheModelWithParameterExpressionAndNestedLevel()
        {
            Seed();
            // Parameters arrive as a JSON array of key/value pairs whose keys keep the @ sign.
            var all = (JToken)DynamicMethod.GetDynamicResult("cust.read", "[{key:'@CITY',value:'SH'}]");
            var customers = (JArray)all["CUSTOMERS"];
            Assert.Equal(new[] { "C1", "C2" }, customers.Select(o => (string)o["ID"]));
            // Worked case: C1 gets O1 and O2, and C2's single order O3 carries the amount 7.
            Assert.Equal(new[] { "O1", "O2" }, customers[0]["ORDERS"].Select(o => (string)o["ORDER_NO"]));
            Assert.Equal(7m, (decimal)customers[1]["ORDERS"][0]["AMOUNT"]);

            var filtered = (JToken)DynamicMethod.GetDynamicResult("cust.read", "[{key:'@CITY',value:'SH'},{key:'@NAME',value:'B'}]");
            Assert.Equal("Bob", (string)filtered["CUSTOMERS"].Single()["NAME"]);

            var list = (JToken)DynamicMethod.GetDynamicResult("cust.list", "[]");
            Assert.Equal(3, list["ROWS"].Count());
            Assert.Equal(3, (int)list["TOTAL"]);

            // A missing required parameter raises EX with its name in the message; an unknown
            // method raises a plain Exception.
            var ex = Assert.Throws<EX>(() => DynamicMethod.GetDynamicResult("cust.read", "[]"));
            Assert.Contains("@CITY", ex.Message);
            Assert.Throws<Exception>(() => DynamicMethod.GetDynamicResult("nope", "[]"));

            // This overload takes a JArray and calls the lambda for each SQL step. Returning text
            // replaces that step's query (ROWS), and returning null keeps the configured one
            // (TOTAL).
            JToken replaced = DynamicMethod.GetDynamicResult("cust.list", new JArray(), d => d.EB_PROPERTY == "ROWS" ? "select ID,NAME from T_CUSTOMER where ID='C3'" : null);
            Assert.Equal("Carl", (string)replaced["ROWS"].Single()["NAME"]);
        }

        [Fact]
        public void ProxyTakesAnObjectRequestAndRunsTheInjectedHooks()
        {
            Seed();
            DynamicMethod.Init();
            var calls = new List<string>();
            var hooks = new List<InjectDyMethod>
            {
                new InjectDyMethod { key = "cust.read", before = r => calls.Add("before:" + r[0]["key"]), after = r => calls.Add("after:" + r["CUSTOMERS"].Count()) },
            };
            // The proxy takes plain field names; the before hook already sees them as a key/value
            // array whose first key is @CITY. The after hook sees the finished result, which holds
            // only Carl, the single BJ customer.
            var res = (JToken)DynamicMethod.DyMethodProxy("cust.read", "{CITY:'BJ'}", hooks);
            Assert.Equal("Carl", (string)res["CUSTOMERS"][0]["NAME"]);
            Assert.Equal(new[] { "before:@CITY", "after:1" }, calls);

            // A hook whose condition matches the method id returns its replace value as the
            // result; a null request is accepted here.
            hooks.Add(new InjectDyMethod { condition = (r, id) => id == "cust.list", replace = (r, id) => new { ROWS = new[] { "x" } } });
            var replaced = (JToken)DynamicMethod.DyMethodProxy("cust.list", null, hooks);
            Assert.Equal("x", (string)replaced["ROWS"][0]);
            // Malformed request JSON is reported as EX with the code InvalidCustMethodParam.
            Assert.Equal("InvalidCustMethodParam", Assert.Throws<EX>(() => DynamicMethod.DyMethodProxy("cust.list", "{bad", null)).Code);
        }

        [Fact]
        public void ActionMethodInsertsUpdatesAndDeletesInOneTransaction()
        {
            Seed();
            // The insert property takes an array of rows.
            DynamicMethod.GetDynamicResult("cust.save", "{CUSTOMER_INSERT:[{ID:'C9',NAME:'Nina',CITY:'GZ'}]}");
            Assert.Equal("Nina", ds.GetStringValue("select NAME from T_CUSTOMER where ID='C9'"));
            // The update property takes a single object and writes only the columns it carries, so
            // CITY keeps GZ.
            DynamicMethod.GetDynamicResult("cust.save", "{CUSTOMER_UPDATE:{ID:'C9',NAME:'Nora'}}");
            Assert.Equal("Nora|GZ", ds.GetStringValue("select concat(NAME,'|',CITY) from T_CUSTOMER where ID='C9'"));
            // The delete of C9 and the duplicate insert of C1 run in one transaction. The insert
            // fails, so the delete is rolled back and C9 is still there.
            Assert.ThrowsAny<Exception>(() => DynamicMethod.GetDynamicResult("cust.save", "{CUSTOMER_DELETE:[{ID:'C9'}],CUSTOMER_INSERT:[{ID:'C1',NAME:'dup'}]}"));
            Assert.Equal("Nora", ds.GetStringValue("select NAME from T_CUSTOMER where ID='C9'"));
        }

        [Fact]
        public void ModulePageAndHotRefresh()
        {
            Seed();
            DynamicMethod.Init();
            // The page object bundles the module row, the config method result and the list-data
            // result.
            var page = JObject.FromObject(DynamicMethod.DyModulePageInit("cust"));
            Assert.Equal("cust", (string)page["module"]["EB_MODULE_CODE"]);
            Assert.Equal("编号", (string)page["config"][0]["ColDesc"]);
            Assert.Equal(3, page["data"]["ROWS"].Count());

            // Changes the stored SQL and description directly; the next call still returns three
            // rows because the cached method is unchanged.
            ds.RunQuery("update EB_JSONMODEL_D set EB_SQL='select ID,NAME from T_CUSTOMER where ID=''C2''' where EB_SQL_ID='cust.list.1'");
            ds.RunQuery("update EB_MODULE_DYNAMIC set EB_MODULE_DESC='客户2' where EB_MODULE_CODE='cust'");
            Assert.Equal(3, ((JToken)DynamicMethod.GetDynamicResult("cust.list", "[]"))["ROWS"].Count());
            // RefreshModule reloads the module row and its list method from the database.
            DynamicMethod.RefreshModule(ds, "cust");
            Assert.Equal("客户2", DynamicMethod.GetModule("cust").EB_MODULE_DESC);
            Assert.Equal("Bob", (string)((JToken)DynamicMethod.GetDynamicResult("cust.list", "[]"))["ROWS"].Single()["NAME"]);

            ds.RunQuery("update EB_JSONMODEL_D set EB_SQL='select ID,NAME from T_CUSTOMER where ID=''C3''' where EB_SQL_ID='cust.list.1'");
            // RefreshMethod reloads a single method, picking up the newer SQL.
            DynamicMethod.RefreshMethod(ds, "cust.list");
            Assert.Equal("Carl", (string)((JToken)DynamicMethod.GetDynamicResult("cust.list", "[]"))["ROWS"].Single()["NAME"]);
            Assert.Throws<Exception>(() => DynamicMethod.RefreshModule(ds, "nope"));
        }

        [Fact]
        public void ExportedMethodsAndModulesImportBack()
        {
            Seed();
            ds.RunQuery("update EB_JSONMODEL_H set EB_VERSION = 1001 where EB_ID = 'cust.save'");
            ds.RunQuery("update EB_JSONMODEL_TABLE set EB_VERSION = 1001 where EB_ID = 'cust.save'");
            // Two detail rows, both from cust.read; cust.save has none.
            var methods = DynamicMethod.Exp_Method(new List<string> { "cust.read", "cust.save" });
            Assert.Equal(2, methods.EB_JSONMODEL_D_LI.Count);
            var module = DynamicMethod.Exp_Module(new List<string> { "cust" });
            // The module export pulls in all four methods it names: config, list, read and save.
            Assert.Equal(4, module.EB_JSONMODEL_H_LI.Count);
            Assert.Equal("cust", module.EB_PERMITINFO_DY_LI.Single().STR_PERMIT_CODE);

            // Wipes the configuration again, so everything found afterwards comes from the import.
            foreach (var t in new[] { "EB_JSONMODEL_H", "EB_JSONMODEL_D", "EB_JSONMODEL_PARAM", "EB_JSONMODEL_EXP", "EB_JSONMODEL_TABLE", "EB_MODULE_DYNAMIC", "EB_PERMITINFO" })
                ds.RunQuery("delete from " + t);
            DynamicMethod.Imp_Method(methods);
            // One expression row and one parameter row, both from cust.read, come back with the
            // methods.
            Assert.Equal("1", ds.GetStringValue("select count(*) from EB_JSONMODEL_EXP"));
            Assert.Equal("1", ds.GetStringValue("select count(*) from EB_JSONMODEL_PARAM"));
            // Drops the cached actions so that cust.save is rebuilt from the imported table rows.
            DynamicMethod.DyAction = null;
            DynamicMethod.GetDynamicResult("cust.save", "{CUSTOMER_INSERT:[{ID:'C8',NAME:'Max',CITY:'GZ'}]}");
            Assert.Equal("Max", ds.GetStringValue("select NAME from T_CUSTOMER where ID='C8'"));
            // Importing the module over methods already imported leaves four headers and three
            // table rows, without duplicates.
            DynamicMethod.Imp_Module(module);
            Assert.Equal("4", ds.GetStringValue("select count(*) from EB_JSONMODEL_H"));
            Assert.Equal("3", ds.GetStringValue("select count(*) from EB_JSONMODEL_TABLE"));
            Assert.Equal("cust.list", ds.GetStringValue("select EB_LISTDATA_JMID from EB_MODULE_DYNAMIC where EB_MODULE_CODE='cust'"));

            // Reloads read methods; Alice alone matching @NAME=A shows that the expression and the
            // parent binding were restored.
            DynamicMethod.DyContent = null;
            var res = (JToken)DynamicMethod.GetDynamicResult("cust.read", "[{key:'@CITY',value:'SH'},{key:'@NAME',value:'A'}]");
            Assert.Equal("Alice", (string)res["CUSTOMERS"].Single()["NAME"]);
        }

        [Fact]
        public void DocumentDescribesInputAndOutput()
        {
            Seed();
            var docs = DynamicMethod.GetDynamicDoc(new List<string> { "cust.read", "cust.save" });
            var read = docs.Single(o => o.EB_ID == "cust.read");
            // IN_JSON is the key/value template, so it still holds @CITY.
            Assert.Contains("@CITY", read.IN_JSON);
            // The input documentation table names the column without its @ sign.
            Assert.Contains("<td>CITY</td>", read.IN_DOC.Single().HTML);
            // One output table per array level of the model, each named with the suffix (多行).
            Assert.Equal(new[] { "CUSTOMERS(多行)", "ORDERS(多行)" }, read.OUT_DOC.Select(o => o.NAME));
            Assert.Matches("<td>NAME</td>(<td>[^<]*</td>){3}<td>是</td>", read.OUT_DOC[0].HTML);
            Assert.Contains("<td>ORDER_NO</td>", read.OUT_DOC[1].HTML);
            Assert.Contains("{CUSTOMERS", read.OUT_JSON);
            var save = docs.Single(o => o.EB_ID == "cust.save");
            // For an action method the input template is the data model itself; there is no output
            // doc, and EB_DATA_MODEL comes back empty.
            Assert.Equal("{CUSTOMER:{ID:'',NAME:'',CITY:''}}", save.IN_JSON);
            Assert.Null(save.OUT_DOC);
            Assert.Equal("", save.EB_DATA_MODEL);
        }

        [Fact]
        public void SchemaHelpersAndTemplates()
        {
            Seed();
            // Column types from the schema: varchar becomes string, datetime becomes date, and
            // decimal becomes float.
            var cols = DynamicMethod.GetColTmp("T_CUSTOMER").ToDictionary(o => o.ColID, o => o.ColType);
            Assert.Equal("string", cols["NAME"]);
            Assert.Equal("date", cols["CREATED"]);
            Assert.Equal("float", DynamicMethod.GetColTmp("T_ORDER").Single(o => o.ColID == "AMOUNT").ColType);
            // A lower-case table name still yields the primary key ID.
            Assert.Equal(new[] { "ID" }, DynamicMethod.GetTablePK("t_customer"));
            // Builds an object with an empty string for each selected column, in select order.
            Assert.Equal("{\"ORDER_NO\":\"\",\"AMOUNT\":\"\"}", DynamicMethod.SqlToJson("select ORDER_NO,AMOUNT from T_ORDER").ToString(Newtonsoft.Json.Formatting.None));

            string cfg = "[{ColID:'ID'},{ColID:'NAME'}]";
            // A list config becomes an array holding one template row built from its ColID values.
            Assert.Equal("[{\"ID\":\"\",\"NAME\":\"\"}]", JToken.Parse(DynamicMethod.GetListDataTmp(cfg)).ToString(Newtonsoft.Json.Formatting.None));
            // Same template row, wrapped in an array under the given property name.
            Assert.Equal("{\"T\":[{\"ID\":\"\",\"NAME\":\"\"}]}", JToken.Parse(DynamicMethod.GetListDeleteTmp(cfg, "T")).ToString(Newtonsoft.Json.Formatting.None));
            // A section with ISGRID false becomes an object of its FIELD names; a section with
            // true becomes an array built from ColID.
            string detail = "[{ISGRID:'false',HEAD:[{FIELD:'ID',TYPE:''}]},{ISGRID:'true',LINES:[{ColID:'SKU'}]}]";
            Assert.Equal("{\"HEAD\":{\"ID\":\"\"},\"LINES\":[{\"SKU\":\"\"}]}", JToken.Parse(DynamicMethod.GetDetailDataTmp(detail)).ToString(Newtonsoft.Json.Formatting.None));
            var action = JObject.Parse(DynamicMethod.GetDetailActionTmp(detail));
            // Grid sections expand into _INSERT, _UPDATE and _DELETE properties, while the head
            // section keeps its name.
            Assert.Equal(new[] { "HEAD", "LINES_INSERT", "LINES_UPDATE", "LINES_DELETE" }, action.Properties().Select(o => o.Name));

            var content = JArray.Parse("[{EB_CONTENT_KEY:'title',EB_CONTENT_VALUE:'a',EB_CONTENT_DESC:'',EB_LASTMODIFY_DATETIME:''},{EB_CONTENT_KEY:'title||v2',EB_CONTENT_VALUE:'b',EB_CONTENT_DESC:'d2',EB_LASTMODIFY_DATETIME:'t'},{EB_CONTENT_KEY:'x||v3',EB_CONTENT_VALUE:'c',EB_CONTENT_DESC:'',EB_LASTMODIFY_DATETIME:''}]");
            // ElVersion changes the array in place. The v2 row "title||v2" replaces the base
            // "title" row, and the v3-only row "x||v3" is dropped, leaving one row with the value
            // b.
            content.ElVersion("v2");
            Assert.Equal("b", (string)content.Single()["EB_CONTENT_VALUE"]);
        }
    }
}
