/*
 * Tests dytree, which builds a tree whose nodes in EB_TREE point at records of other tables.
 * EB_TREE_CONFIG gives each such table a description, an ID column and a name column. The test
 * seeds two regions with three stores under them. It then checks lookups of children, lookups of
 * ancestors and a flattened view. T_REGION and T_STORE serve both as the seeded tables and as the
 * row types for the generic lookups.
 */
using System.Linq;
using Xunit;

namespace MibeLix.Tests
{
    /// <summary>
    /// The property names match the column names, so the generic dytree methods can map rows onto
    /// this class.
    /// </summary>
    public class T_REGION
    {
        public string REGION_ID { get; set; }
        public string REGION_NAME { get; set; }
    }

    public class T_STORE
    {
        public string STORE_ID { get; set; }
        public string STORE_NAME { get; set; }
    }

    public class TreeTests
    {
        [Fact]
        public void TreeOfTwoConfiguredTables()
        {
            var ds = new DataAccess();
            // "if not exists" together with the deletes below lets the test run against tables
            // left from an earlier run.
            ds.RunQuery("create table if not exists T_REGION(REGION_ID varchar(10) primary key, REGION_NAME varchar(20))");
            ds.RunQuery("create table if not exists T_STORE(STORE_ID varchar(10) primary key, STORE_NAME varchar(20))");
            foreach (var t in new[] { "T_REGION", "T_STORE", "EB_TREE", "EB_TREE_CONFIG" })
                ds.RunQuery("delete from " + t);
            ds.RunQuery("insert into T_REGION values('N','华北'),('E','华东')");
            ds.RunQuery("insert into T_STORE values('S1','北京店'),('S2','天津店'),('S3','上海店')");
            ds.RunQuery("insert into EB_TREE_CONFIG values('T_REGION','区域','REGION_ID','REGION_NAME'),('T_STORE','门店','STORE_ID','STORE_NAME')");
            // The columns are tree ID, table, record ID, parent tree ID and sort sequence. Root
            // rows have a null parent.
            ds.RunQuery("insert into EB_TREE values('1','T_REGION','N',null,1),('2','T_REGION','E',null,2),('11','T_STORE','S1','1',1),('12','T_STORE','S2','1',2),('21','T_STORE','S3','2',1)");

            // A null parent ID returns the roots. EB_RECORD_DESC is read through the configured
            // name column.
            var roots = dytree.GetTreeList(null);
            Assert.Equal(new[] { "华北", "华东" }, roots.OrderBy(o => o.EB_SEQ).Select(o => o.EB_RECORD_DESC));
            var north = dytree.GetTreeList("1");
            Assert.Equal(new[] { "S1", "S2" }, north.Select(o => o.EB_RECORD_ID).OrderBy(o => o));
            // Each node carries the EB_TABLE_DESC of its table's configuration row.
            Assert.All(north, o => Assert.Equal("门店", o.EB_TABLE_DESC));

            // GetView returns SQL with one row per node (five in all). Each row has an ID column
            // for every table on its path, plus LEVEL. For example, node 12 has REGION_ID N,
            // STORE_ID S2 and LEVEL 2.
            var view = ds.GetDynamicList(dytree.GetView("T_REGION")).ToDictionary(o => o["EB_TREE_ID"].ToString());
            Assert.Equal(5, view.Count);
            Assert.Equal("N", view["12"]["REGION_ID"]);
            Assert.Equal("S2", view["12"]["STORE_ID"]);
            Assert.Equal(2, System.Convert.ToInt32(view["12"]["LEVEL"]));
            // A region node has no store on its path, so its store column is empty rather than
            // null.
            Assert.Equal("", view["2"]["STORE_ID"]);

            // Children are found by record ID (N) or by tree ID (2). All descendants of the
            // requested table type are returned as typed objects.
            Assert.Equal(new[] { "北京店", "天津店" }, dytree.GetChildrenAllByRecordID<T_STORE>("N").Select(o => o.STORE_NAME).OrderBy(o => o));
            Assert.Equal(new[] { "上海店" }, dytree.GetChildrenAllByTreeID<T_STORE>("2").Select(o => o.STORE_NAME));
            // The lookup walks up from the node to the nearest node of the requested type, and
            // returns the node itself when it already has that type.
            Assert.Equal("华东", dytree.GetCurrentOrHigherByRecordID<T_REGION>("S3").REGION_NAME);
            Assert.Equal("华北", dytree.GetCurrentOrHigherByTreeID<T_REGION>("12").REGION_NAME);
            Assert.Equal("天津店", dytree.GetCurrentOrHigherByTreeID<T_STORE>("12").STORE_NAME);
            // An unknown record ID gives null rather than an exception.
            Assert.Null(dytree.GetCurrentOrHigherByRecordID<T_REGION>("nope"));
        }
    }
}
