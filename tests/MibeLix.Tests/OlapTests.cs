/*
 * Covers the OLAP layer against a live database, using six orders with two cube definitions over
 * them: SALES in memory and SALES_DB stored. Tests cover range dimensions whose buckets come from
 * SQL, measures, grouping, paging and sorting, and drill-through with key snapshots. Further tests
 * cover memory tables, SQL-side grouping, JSON rendering, export and import, and scheduled simple
 * datasets. Most tests call Seed first, and DynamicOLAP keeps memory cubes and tables in static
 * collections, so tests drop leftover entries before adding their own. The amount buckets split
 * the orders into 150, 500 and 100 (sum 750) and 50, 20 and 99.99 (sum 169.99), figures many
 * assertions trace. Two tests run through WebHost so HttpContext session and HttpRuntime.Cache
 * exist.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using EB_CORE;
using EB_CORE.Transform;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MibeLix.Tests
{
    public class OlapTests
    {
        /// <summary>
        /// Static so that the static Seed and helpers share one connection object with the tests.
        /// </summary>
        static readonly DataAccess ds = new DataAccess();

        /// <summary>
        /// A sales fact table and two cubes over it: SALES in memory, SALES_DB stored. Dimensions: an amount
        /// range with a grade level (小额 0-99.99 普通, 大额 100- 重要) and the member; measures: sum of amount,
        /// count and max of quantity; drill-through to the orders.
        /// </summary>
        internal static void Seed()
        {
            ds.RunQuery("create table if not exists T_SALES(ORDER_NO varchar(10) primary key, STORE varchar(10), VIP varchar(10), AMOUNT decimal(10,2), QTY bigint, SALE_DATE datetime)");
            foreach (var t in new[] { "T_SALES", "EB_BI_CUBE", "EB_BI_DIMENSION", "EB_BI_MEASURE", "EB_BI_LINK" })
                ds.RunQuery("delete from " + t);
            ds.RunQuery("insert into T_SALES values('O1','S1','V1',150,2,'2024-01-05'),('O2','S1','V2',50,1,'2024-02-10'),('O3','S2','V1',20,3,'2024-03-15'),('O4','S2','V3',500,1,'2024-01-20'),('O5','S1','V1',100,1,'2024-02-25'),('O6','S2','V2',99.99,1,'2024-01-31')");
            foreach (var cube in new[] { "SALES", "SALES_DB" })
            {
                // The second placeholder marks SALES as in memory ('1') and SALES_DB as stored
                // ('0'). ORDER_NO is the cube key and also the link's key field.
                ds.RunQuery("insert into EB_BI_CUBE(EB_CUBE_ID,EB_SQL,EB_DESC,EB_ISMEMORY,EB_ISSIMPLE,EB_PK,EB_CYCLE,EB_CYCLE_VECTOR,EB_CAL_ONCE)values(?,'select ORDER_NO,STORE,VIP,AMOUNT,QTY,SALE_DATE from T_SALES','销售',?,'0','ORDER_NO','D',1,0)", NH.getParam(cube, cube == "SALES" ? "1" : "0"));
                // D_AMOUNT is flagged '1', loads with EB_SPECIAL true, and its bucket SQL also
                // carries a GRADE column. The bounds are cast to decimal so their type matches
                // AMOUNT, which CheckCube demands.
                ds.RunQuery("insert into EB_BI_DIMENSION values('D_AMOUNT','AMOUNT','金额段',?,?,'1'),('D_VIP','VIP','会员',?,null,'0')",
                    NH.getParam(cube, "select cast(0 as decimal(10,2)) as EB_FROM,cast(99.99 as decimal(10,2)) as EB_TO,'小额' as EB_DESCI,'普通' as GRADE union all select 100,999999,'大额','重要'", cube));
                // The aggregation code '4' loads as t_Count, as the assertion on M_CNT shows.
                ds.RunQuery("insert into EB_BI_MEASURE values(?,'M_AMOUNT','AMOUNT','金额','0'),(?,'M_CNT','QTY','单数','4'),(?,'M_MAXQ','QTY','最大数量','2')", NH.getParam(cube, cube, cube));
                ds.RunQuery("insert into EB_BI_LINK values(?,'select ORDER_NO,AMOUNT from T_SALES where 1 = 1','ORDER_NO',null,'订单')", NH.getParam(cube));
            }
        }

        /// <summary>
        /// Builds a grouping on the amount dimension with the named measures; an id outside the
        /// three seeded ones throws from the dictionary lookup.
        /// </summary>
        static MemoryGroup ByAmount(params string[] measures)
        {
            var all = new Dictionary<string, Aggregation> { { "M_AMOUNT", Aggregation.t_Sum }, { "M_CNT", Aggregation.t_Count }, { "M_MAXQ", Aggregation.t_Max } };
            return new MemoryGroup { Keys = new List<string> { "D_AMOUNT" }, Summary = measures.Select(m => new BI_Measure { EB_MEASURE_ID = m, EB_AG_TYPE = all[m] }).ToList() };
        }

        /// <summary>
        /// Flattens rows to "a:b,c:d" text using invariant culture, so decimals print with a dot on
        /// any machine; a key missing from a row throws.
        /// </summary>
        static string Rows(IEnumerable<Dictionary<string, object>> rows, params string[] keys)
        {
            return string.Join(",", rows.Select(r => string.Join(":", keys.Select(k => Convert.ToString(r[k], System.Globalization.CultureInfo.InvariantCulture)))));
        }

        [Fact]
        public void LoadAndCheckACubeDefinition()
        {
            Seed();
            var cube = DynamicOLAP.GetCubeConfig("SALES", ds);
            Assert.True(cube.EB_ISMEMORY);
            Assert.Equal(new[] { "D_AMOUNT", "D_VIP" }, cube.Dimension.Select(o => o.EB_DIMENSION_ID).OrderBy(o => o));
            Assert.True(cube.Dimension.Single(o => o.EB_DIMENSION_ID == "D_AMOUNT").EB_SPECIAL);
            Assert.Equal(Aggregation.t_Count, cube.Measure.Single(o => o.EB_MEASURE_ID == "M_CNT").EB_AG_TYPE);
            Assert.Equal("ORDER_NO", cube.LinkConfig.Single().EB_FK);
            // An unknown cube id yields null, not an exception.
            Assert.Null(DynamicOLAP.GetCubeConfig("NOPE", ds));
            DynamicOLAP.CheckCube(ds, cube);

            // Each broken case is checked on a fresh load because the previous edit stays on the
            // object.
            cube.Measure[0].EB_FIELD = "NOPE";
            Assert.Contains("并不包含量度", Assert.Throws<Exception>(() => DynamicOLAP.CheckCube(ds, cube)).Message);
            cube = DynamicOLAP.GetCubeConfig("SALES", ds);
            cube.Dimension.Single(o => o.EB_DIMENSION_ID == "D_VIP").EB_FIELD = "NOPE";
            Assert.Contains("并不包含维度", Assert.Throws<Exception>(() => DynamicOLAP.CheckCube(ds, cube)).Message);
            cube = DynamicOLAP.GetCubeConfig("SALES", ds);
            // Plain integer bounds no longer match the decimal AMOUNT column.
            cube.Dimension.Single(o => o.EB_DIMENSION_ID == "D_AMOUNT").EB_DIMENSION_SQL = "select 0 as EB_FROM,1 as EB_TO,'x' as EB_DESCI";
            Assert.Contains("数据类型不一致", Assert.Throws<Exception>(() => DynamicOLAP.CheckCube(ds, cube)).Message);
        }

        [Fact]
        public void MemoryCubeBucketsRangesAndSlicesWithConditionsGroupingSortingAndPaging()
        {
            Seed();
            // D_QTY buckets run from min(QTY), here 1, to 1 and from 2 to 99; the month buckets
            // are listed last month first.
            ds.RunQuery("insert into EB_BI_DIMENSION values('D_QTY','QTY','件数','SALES',?,'1'),('D_MONTH','SALE_DATE','月份','SALES',?,'1')", NH.getParam(
                "select min(QTY) as EB_FROM,min(QTY) as EB_TO,'单件' as EB_DESCI from T_SALES union all select 2,99,'多件'",
                "select timestamp'2024-03-01 00:00:00' as EB_FROM,timestamp'2024-03-31 00:00:00' as EB_TO,'3月' as EB_DESCI union all select timestamp'2024-02-01 00:00:00',timestamp'2024-02-29 00:00:00','2月' union all select timestamp'2024-01-01 00:00:00',timestamp'2024-01-31 00:00:00','1月'"));
            // memory_cube outlives single tests, so a SALES cube left by another test is dropped
            // before adding.
            DynamicOLAP.memory_cube.RemoveAll(o => o.EB_CUBE_ID == "SALES");
            DynamicOLAP.AddCube(DynamicOLAP.GetCubeConfig("SALES", ds), true);
            // Adding the same id again without the second argument is refused.
            Assert.Equal("该内存数据立方编号已经存在！", Assert.Throws<Exception>(() => DynamicOLAP.AddCube(DynamicOLAP.GetCubeConfig("SALES", ds))).Message);
            var cube = DynamicOLAP.GetMemoryCube("SALES");
            Assert.True(cube.EB_HASLINK_DATA);

            var all = cube.GetCubeResult(Groupping: ByAmount("M_AMOUNT", "M_CNT"), Sorting: new List<MemorySorting> { new MemorySorting { Field = "M_AMOUNT", SortDirection = Direction.desc } });
            // Big: 150 + 500 + 100 = 750, small: 50 + 20 + 99.99 = 169.99, three orders each.
            // GRADE comes from the bucket SQL, and descending amount puts big first.
            Assert.Equal("大额:重要:750.00:3,小额:普通:169.99:3", Rows(all, "D_AMOUNT", "GRADE", "M_AMOUNT", "M_CNT"));
            // With no grouping, one row per order comes back.
            Assert.Equal(6, cube.GetCubeResult().Count);
            Func<string, string> count = dim => Rows(cube.GetCubeResult(Groupping: new MemoryGroup { Keys = new List<string> { dim }, Summary = ByAmount("M_CNT").Summary }, Sorting: new List<MemorySorting> { new MemorySorting { Field = dim, SortDirection = Direction.asc } }), dim, "M_CNT");
            // QTY values 2, 1, 3, 1, 1, 1 put four orders in the 1..1 bucket and two in 2..99.
            Assert.Equal("单件:4,多件:2", count("D_QTY"));
            // An order on the first month's last day, stored at midnight, equals that bucket's
            // upper bound and still counts, giving 3. Ascending sort lists that month first even
            // though the SQL listed it last.
            Assert.Equal("1月:3,2月:2,3月:1", count("D_MONTH"));

            var v1 = new List<MemoryCondition> { new MemoryCondition { Field = "D_VIP", Operator = MOperator.Equal, Type = MType.String, value = "V1" } };
            var paging = new MemoryPaging { PageSize = 1, PageIndex = 1 };
            var page = cube.GetCubeResult(v1, ByAmount("M_AMOUNT", "M_MAXQ"), paging, new List<MemorySorting> { new MemorySorting { Field = "D_AMOUNT", SortDirection = Direction.asc } });
            // V1 has 150 and 100 (big) and 20 with QTY 3 (small). Ascending labels put big at
            // position 0, so PageIndex 1 is the second page: the small bucket with sum 20 and max
            // 3.
            Assert.Equal("小额:20.00:3", Rows(page, "D_AMOUNT", "M_AMOUNT", "M_MAXQ"));
            // The paging object is filled in place: 2 groups at 1 per page make 2 pages.
            Assert.Equal("2/2", paging.RecordCount + "/" + paging.PageCount);

            // V2 holds 50 and 99.99, so the sum is 149.99; with the last argument true the
            // filtered key is left out of each row.
            var vip = cube.GetCubeResult_filter("D_VIP", "V2", new MemoryGroup { Keys = new List<string> { "D_VIP" }, Summary = ByAmount("M_AMOUNT").Summary }, true);
            Assert.Equal("149.99", Rows(vip, "M_AMOUNT"));
            Assert.False(vip[0].ContainsKey("D_VIP"));

            var big = cube.Dimension.Single(o => o.EB_DIMENSION_ID == "D_AMOUNT").division.Single(o => o.EB_DESC == "大额");
            // 100 falls in the big bucket and 99.99 does not, so its lower bound is inclusive.
            Assert.True(big.GetFun()(new Dictionary<string, object> { { "AMOUNT", 100m } }));
            Assert.False(big.GetExp().Compile()(new Dictionary<string, object> { { "AMOUNT", 99.99m } }));

            DynamicOLAP.RemoveCube("SALES");
            // Removing an id that is already gone throws.
            Assert.Throws<Exception>(() => DynamicOLAP.RemoveCube("SALES"));
            Assert.Equal("该编号的数据立方不存在", Assert.Throws<Exception>(() => DynamicOLAP.GetMemoryCube("SALES")).Message);
        }

        [Fact]
        public void NightJobStoresTheCubeThatIsDueAndQueriesReadIt()
        {
            Seed();
            // SALES is marked as already computed once, with a cycle code other than 'D'.
            ds.RunQuery("update EB_BI_CUBE set EB_CAL_ONCE = 1, EB_CYCLE = 'X' where EB_CUBE_ID = 'SALES'");
            // After the job, SALES_DB is marked done and its link data carries bucket labels,
            // while SALES reads back with no stored data.
            DynamicOLAP.NightJobCalData(ds);
            Assert.Equal("1", ds.GetStringValue("select EB_CAL_ONCE from EB_BI_CUBE where EB_CUBE_ID = 'SALES_DB'"));
            Assert.Equal("", ds.GetStringValue("select EB_DATA from EB_BI_CUBE where EB_CUBE_ID = 'SALES'"));
            Assert.Contains("大额", ds.GetStringValue("select EB_LINK_DATA from EB_BI_CUBE where EB_CUBE_ID = 'SALES_DB'"));

            var cube = DynamicOLAP.CalculateCube(ds, DynamicOLAP.GetCubeConfig("SALES_DB", ds));
            // EB_DATA is null on the returned cube, yet grouping still works; amounts print here
            // as 750 rather than 750.00.
            Assert.Null(cube.EB_DATA);
            var rows = cube.GetCubeResult(Groupping: ByAmount("M_AMOUNT", "M_CNT"), Sorting: new List<MemorySorting> { new MemorySorting { Field = "D_AMOUNT", SortDirection = Direction.asc } });
            Assert.Equal("大额:重要:750:3,小额:普通:169.99:3", Rows(rows, "D_AMOUNT", "GRADE", "M_AMOUNT", "M_CNT"));
        }

        [Fact]
        public void MemoryTables()
        {
            Seed();
            // memory_table is static, so an ORDERS table left by another test is dropped first.
            if (DynamicOLAP.memory_table.ContainsKey("ORDERS"))
                DynamicOLAP.RemoveTable("ORDERS");
            DynamicOLAP.AddMemory(new MemoryObjConfigModel { Code = "ORDERS", MainView = "select ORDER_NO,VIP,AMOUNT,QTY from T_SALES" });
            Assert.Equal(6, DynamicOLAP.GetMemoryTable("ORDERS").Count);
            // A duplicate code is refused even with different SQL.
            Assert.Throws<Exception>(() => DynamicOLAP.AddMemory(new MemoryObjConfigModel { Code = "ORDERS", MainView = "select 1" }));

            var filter = new List<MemoryCondition> { new MemoryCondition { Field = "AMOUNT", Operator = MOperator.GreaterOrEqual, Type = MType.Decimal, value = 50 } };
            var group = new MemoryGroup { Keys = new List<string> { "VIP" }, Summary = new List<BI_Measure> { new BI_Measure { EB_MEASURE_ID = "AMOUNT", EB_AG_TYPE = Aggregation.t_Sum } } };
            var rows = DynamicOLAP.GetMemoryResult("ORDERS", filter, group, null, new List<MemorySorting> { new MemorySorting { Field = "VIP", SortDirection = Direction.asc } });
            // AMOUNT >= 50 drops only the 20 order: V1 150 + 100 = 250, V2 50 + 99.99 = 149.99, V3
            // 500.
            Assert.Equal("V1:250.00,V2:149.99,V3:500.00", Rows(rows, "VIP", "AMOUNT"));

            DynamicOLAP.RemoveTable("ORDERS");
            Assert.Equal("该编号的内存表不存在", Assert.Throws<Exception>(() => DynamicOLAP.GetMemoryResult("ORDERS")).Message);
            Assert.Throws<Exception>(() => DynamicOLAP.RemoveTable("ORDERS"));
        }

        [Fact]
        public void DrillThroughAMemoryCube()
        {
            Seed();
            // D_STORE maps each store to a name and a PROVINCE column, and drill-through
            // conditions can filter on that column.
            ds.RunQuery("insert into EB_BI_DIMENSION values('D_STORE','STORE','门店','SALES',\"select 'S1' as EB_PK,'一店' as EB_DESCI,'浙江' as PROVINCE union all select 'S2','二店','江苏'\",'0')");
            var cube = DynamicOLAP.CalculateCube(ds, DynamicOLAP.GetCubeConfig("SALES", ds));
            var paging = new MemoryPaging { PageSize = 3 };
            var grade = new List<MemoryCondition> { new MemoryCondition { Field = "GRADE", Operator = MOperator.Equal, Type = MType.String, value = "重要" } };
            // GRADE, a column of the amount buckets, picks the orders of 100 and over: O1, O4, O5.
            // A page size of 3 holds all three, giving 3 records on 1 page.
            Assert.Equal("O1,O4,O5", string.Join(",", cube.GetLinkData(grade, paging).Select(o => o["ORDER_NO"]).OrderBy(o => o)));
            Assert.Equal("3/1", paging.RecordCount + "/" + paging.PageCount);
            var zhejiang = new List<MemoryCondition> { new MemoryCondition { Field = "PROVINCE", Operator = MOperator.Equal, Type = MType.String, value = "浙江" } };
            // S1 is the only store in that province, so its orders O1, O2 and O5 come back.
            Assert.Equal("O1,O2,O5", string.Join(",", cube.GetLinkData(zhejiang, "ORDER_NO", paging).Select(o => o["ORDER_NO"]).OrderBy(o => o)));

            var vip = new List<MemoryCondition> { new MemoryCondition { Field = "D_VIP", Operator = MOperator.Equal, Type = MType.String, value = "V2" } };
            Assert.Equal("O2,O6", string.Join(",", cube.GetLinkData(vip, "ORDER_NO", paging).Select(o => o["ORDER_NO"]).OrderBy(o => o)));
            // The two V2 orders fit on one page of 10, so index 3 lies past the end.
            Assert.StartsWith("请求页数超过了最大页数", Assert.Throws<Exception>(() => cube.GetLinkData(vip, "ORDER_NO", new MemoryPaging { PageSize = 10, PageIndex = 3 })).Message);
            // A key field that is not a link column throws.
            Assert.ThrowsAny<Exception>(() => cube.GetLinkData(vip, "NOPE", paging));

            // The snapshot writes the drilled keys to EB_TAG_SNAPSHOT under the returned key; here
            // these are the small-bucket orders of 50, 20 and 99.99.
            string key = cube.GetLinkData_Snapshot(new List<MemoryCondition> { new MemoryCondition { Field = "GRADE", Operator = MOperator.Equal, Type = MType.String, value = "普通" } }, "ORDER_NO", "小额订单");
            Assert.Equal("O2,O3,O6", ds.GetStringValue("select group_concat(EB_PK order by EB_PK) from EB_TAG_SNAPSHOT where EB_TAG_KEY = ?", NH.getParam(key)));
            key = cube.GetLinkData_Snapshot(new List<MemoryCondition> { new MemoryCondition { Field = "PROVINCE", Operator = MOperator.Equal, Type = MType.String, value = "江苏" } }, "ORDER_NO", "江苏订单");
            Assert.Equal("O3,O4,O6", ds.GetStringValue("select group_concat(EB_PK order by EB_PK) from EB_TAG_SNAPSHOT where EB_TAG_KEY = ?", NH.getParam(key)));
        }

        /// <summary>
        /// Runs inside a web request started by WebHost.NewRequest, so session and cache exist when
        /// the stored cube, calculated with the last argument true, reads its link data.
        /// </summary>
        static string StoredDrillThrough()
        {
            WebHost.NewRequest();
            var ds = DBHelper.dataaccess;
            var cube = DynamicOLAP.CalculateCube(ds, DynamicOLAP.GetCubeConfig("SALES_DB", ds), true);
            var paging = new MemoryPaging { PageSize = 2 };
            var grade = new List<MemoryCondition> { new MemoryCondition { Field = "GRADE", Operator = MOperator.Equal, Type = MType.String, value = "重要" } };
            // Three orders grade as important; a page of 2 returns two of them, with a record
            // count of 3.
            var first = cube.GetLinkData(grade, paging).Count + "/" + paging.RecordCount;
            // 会话仍在而链接数据缓存已过期
            Action expire = () => HttpRuntime.Cache.Remove(HttpContext.Current.Session["EB_LINK_DATA_SALES_DB"].ToString());
            // The session keeps the cache key, so removing that entry leaves the session naming an
            // entry that is gone.
            expire();
            // The V1 orders still come back after expiry, so the link data is rebuilt when it is
            // missing.
            var again = string.Join(",", cube.GetLinkData(new List<MemoryCondition> { new MemoryCondition { Field = "D_VIP", Operator = MOperator.Equal, Type = MType.String, value = "V1" } }, "ORDER_NO", new MemoryPaging { PageSize = 10 }).Select(o => o["ORDER_NO"]).OrderBy(o => o));
            expire();
            // After a second expiry, the snapshot still finds V3's only order, O4.
            string key = cube.GetLinkData_Snapshot(new List<MemoryCondition> { new MemoryCondition { Field = "D_VIP", Operator = MOperator.Equal, Type = MType.String, value = "V3" } }, "ORDER_NO", "V3");
            return first + "|" + again + "|" + ds.GetStringValue("select EB_PK from EB_TAG_SNAPSHOT where EB_TAG_KEY = ?", NH.getParam(key));
        }

        [Fact]
        public void DrillThroughAStoredCubeKeepsTheLinkDataInSessionAndCache()
        {
            Seed();
            Assert.Equal("2/3|O1,O3,O5|O4", WebHost.Run(StoredDrillThrough));
        }

        [Fact]
        public void GroupInSqlRenderExportAndImport()
        {
            Seed();
            // InString with a comma list matches V1 or V2, which leaves out O4.
            var filter = new List<MemoryCondition> { new MemoryCondition { Field = "VIP", Operator = MOperator.InString, Type = MType.String, value = "V1,V2" } };
            var group = new MemoryGroup { Keys = new List<string> { "STORE" }, Summary = new List<BI_Measure> { new BI_Measure { EB_MEASURE_ID = "AMOUNT_SUM", EB_FIELD = "AMOUNT", EB_AG_TYPE = Aggregation.t_Sum } } };
            var paging = new MemoryPaging { PageSize = 1, PageIndex = 1 };
            // S1: 150 + 50 + 100 = 300, S2: 20 + 99.99 = 119.99. Descending store order puts S2
            // first, so zero-based PageIndex 1 of size 1 picks S1, out of 2 pages.
            var rows = DynamicOLAP.GetSqlResult("select * from T_SALES", filter, group, paging, new List<MemorySorting> { new MemorySorting { Field = "STORE", SortDirection = Direction.desc } });
            Assert.Equal("S1:300.00|2", Rows(rows, "STORE", "AMOUNT_SUM") + "|" + paging.PageCount);

            var cube = DynamicOLAP.CalculateCube(ds, DynamicOLAP.GetCubeConfig("SALES", ds));
            var data = cube.GetCubeResult(Groupping: ByAmount("M_AMOUNT"), Sorting: new List<MemorySorting> { new MemorySorting { Field = "D_AMOUNT", SortDirection = Direction.asc } });
            // The first data row holds titles: the dimension and measure descriptions, plus GRADE
            // under its own name since no description covers it.
            var render = JObject.Parse(DynamicOLAP.JSrender(data, cube.Dimension, cube.Measure));
            Assert.Equal("金额段|金额|GRADE", string.Join("|", render["data"][0].Select(o => (string)o)));
            Assert.Equal("GRADE", (string)render["header"][1]["GRADE"]);
            // Rendering an empty result throws.
            Assert.Equal("结果中没有任何数据！", Assert.Throws<Exception>(() => DynamicOLAP.JSrender(new List<Dictionary<string, object>>(), cube.Dimension)).Message);

            var export = DynamicOLAP.CubeExport(new List<string> { "SALES" });
            Assert.Equal(2, export.dim.Count);
            ds.RunQuery("delete from EB_BI_MEASURE where EB_CUBE_ID = 'SALES'");
            ds.RunQuery("update EB_BI_CUBE set EB_DESC = 'x' where EB_CUBE_ID = 'SALES'");
            // Import restores the description and the three measures deleted above from the
            // exported rows.
            DynamicOLAP.CubeImport(export);
            Assert.Equal("销售|3|2|1", ds.GetStringValue("select concat(EB_DESC,'|',(select count(*) from EB_BI_MEASURE where EB_CUBE_ID='SALES'),'|',(select count(*) from EB_BI_DIMENSION where EB_CUBE_ID='SALES'),'|',(select count(*) from EB_BI_LINK where EB_CUBE_ID='SALES')) from EB_BI_CUBE where EB_CUBE_ID = 'SALES'"));
        }

        [Fact]
        public void SimpleDatasetsAreComputedWhenDue()
        {
            Seed();
            ds.RunQuery("delete from EB_BI_SIMPLEDATA");
            // SD1 has SQL, SD2 has none and relies on the callback, and SD3 is already marked done
            // with cycle 'X'.
            ds.RunQuery("insert into EB_BI_SIMPLEDATA(EB_SIMPLEDATA_CODE,EB_CYCLE,EB_CYCLE_VECTOR,EB_CAL_ONCE,EB_SQL)values('SD1','D',1,0,'select count(*) as N from T_SALES'),('SD2','D',1,0,null),('SD3','X',1,1,'select 1 as N')");
            // The callback supplies an object only for SD2 and returns null for any other code.
            SimpleBI.CalSimpleData(ds, code => code == "SD2" ? new { total = 42 } : null);
            var data = ds.GetDynamicList("select EB_SIMPLEDATA_CODE,EB_DATA,EB_CAL_ONCE from EB_BI_SIMPLEDATA order by EB_SIMPLEDATA_CODE");
            // SD1's query result is stored as a JSON array: six orders.
            Assert.Equal(6, (int)JArray.Parse(data[0]["EB_DATA"].ToString())[0]["N"]);
            Assert.Equal("{\"total\":42}", data[1]["EB_DATA"]);
            // SD3 is not computed, yet all three end up marked done.
            Assert.Equal(DBNull.Value, data[2]["EB_DATA"]);
            Assert.Equal("1,1,1", string.Join(",", data.Select(o => o["EB_CAL_ONCE"])));
        }

        [Fact]
        public void ConditionSubGroupJoinedByOr()
        {
            // 子条件组以Or与前一个条件连接：内存与SQL选出同样的行
            var rows = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "N", 1 }, { "S", "a" } },
                new Dictionary<string, object> { { "N", 5 }, { "S", "bc" } },
                new Dictionary<string, object> { { "N", 9.5 }, { "S", null } },
            };
            // Inside the group the two conditions join by And: joined by Or, N > 0 would let every
            // row through.
            var sub = new List<MemoryCondition> { new MemoryCondition { Field = "S", Operator = MOperator.Equal, Type = MType.String, value = "a" }, new MemoryCondition { Field = "N", Operator = MOperator.Greater, Type = MType.num, value = 0 } };
            var conditions = new List<MemoryCondition> { new MemoryCondition { Field = "N", Operator = MOperator.GreaterOrEqual, Type = MType.num, value = 9 }, new MemoryCondition { Type = MType.SubCon, subCondition = new SubCondition { toParentLogic = MLogic.Or, l_Condition = sub } } };
            string parms = null;
            // Converting to double keeps the SQL decimal from printing a trailing ".0", so both
            // routes format alike.
            var fromSql = ds.GetDynamicList("select * from (select 1 as N,'a' as S union all select 5,'bc' union all select 9.5,null) t" + ORMCommon.getwhere(conditions, ref parms)).Select(r => Convert.ToDouble(r["N"]).ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Both routes keep N = 1 (S = 'a' and N > 0) and N = 9.5 (N >= 9); 5 with 'bc' fails
            // both, and the last row's null S does not break the memory filter.
            Assert.Equal("1,9.5|1,9.5", string.Join(",", rows.Where(ORMCommon.DynamicExp(conditions).Compile()).Select(r => Convert.ToString(r["N"], System.Globalization.CultureInfo.InvariantCulture))) + "|" + string.Join(",", fromSql));
        }
    }
}
