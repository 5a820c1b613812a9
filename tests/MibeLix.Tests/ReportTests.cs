/*
 * Covers the report designer and renderer against a live database. Seed builds an order table with
 * commented columns and saves report R1 from its column layout. The tests design, edit and delete
 * reports, render grouped, summed and cross-tab tables with filters and per-user data permission,
 * and render from parameters kept in a session. They also run DIY reports with parameters, column
 * renaming, export and import. Orders are 100 and 50 for S1 and 30 for S2, and rendered tables are
 * compared as text flattened by Table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using EB_CORE;
using EB_CORE.Transform;
using MibeLix.DIYReport;
using MibeLix.DynamicContent;
using Xunit;

namespace MibeLix.Tests
{
    public class ReportTests
    {
        static readonly DataAccess ds = new DataAccess();
        const string Sql = "select ORDER_NO,STORE,AMOUNT,SALE_DATE from T_RPT";

        /// <summary>
        /// The column comments become the default titles; saving R1 as new also registers its
        /// permission row.
        /// </summary>
        static void Seed()
        {
            ds.RunQuery("create table if not exists T_RPT(ORDER_NO varchar(10) primary key comment '单号', STORE varchar(10) comment '门店', AMOUNT decimal(10,2) comment '金额', SALE_DATE datetime, QTY int)");
            foreach (var t in new[] { "T_RPT", "EB_REPORT_DYNAMIC", "EB_REPORT_DYNAMIC_COL", "EB_PERMITINFO", "XF_MENUTREERPT", "eb_userinfo", "eb_userrole", "eb_datapermit_rule", "eb_condition", "xf_sysconfigdef" })
                ds.RunQuery("delete from " + t);
            ds.RunQuery("insert into T_RPT values('R1','S1',100,'2024-01-01',2),('R2','S1',50,'2024-01-02',1),('R3','S2',30,'2024-01-01',1)");
            DynamicReport.SaveReportConfig(new EB_REPORT_DYNAMIC { EB_REPORT_ID = "R1", EB_REPORT_DESC = "销售报表", EB_REPORT_SQL = Sql, EB_ISNEW = true, ColData_li = DynamicReport.InitColConfig(Sql) });
        }

        /// <summary>
        /// Groups by store ascending and sums AMOUNT with a total row; each call returns new
        /// objects, so a test may edit them freely.
        /// </summary>
        static List<ColumnsData> Grouped()
        {
            return new List<ColumnsData>
            {
                new ColumnsData { Field = "STORE", Desc = "门店", Visable = true, Option = FieldOption.GroupBy, Sort = OrderByType.asc, Type = MType.Text },
                new ColumnsData { Field = "AMOUNT", Desc = "金额", Visable = true, Converge = ConvergeOption.sum, BottomSum = true, Type = MType.Int },
            };
        }

        /// <summary>
        /// Joins cells with commas and rows with bars using invariant culture, so decimals print
        /// with a dot.
        /// </summary>
        static string Table(DataTable dt)
        {
            return string.Join("|", dt.Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray.Select(o => Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture)))));
        }

        [Fact]
        public void DesignADynamicReport()
        {
            Seed();
            var cols = DynamicReport.InitColConfig(Sql).ToDictionary(o => o.Field);
            Assert.Equal("门店|金额", cols["STORE"].Desc + "|" + cols["AMOUNT"].Desc);
            // decimal, datetime and varchar columns map to Decimal, Date and Text, and int maps to
            // Int.
            Assert.Equal(new[] { MType.Decimal, MType.Date, MType.Text }, new[] { cols["AMOUNT"].Type, cols["SALE_DATE"].Type, cols["STORE"].Type });
            Assert.Equal(MType.Int, DynamicReport.InitColConfig("select QTY from T_RPT").Single().Type);

            Assert.Equal("销售报表", DynamicReport.GetReportList(null).Single().EB_REPORT_DESC);
            // Saving a new report adds permission DYRP_ plus the id under CustomReport.
            Assert.Equal("DYRP_R1|CustomReport", ds.GetStringValue("select concat(STR_PERMIT_CODE,'|',STR_PARENTCODE) from EB_PERMITINFO"));
            var config = DynamicReport.GetReportConfig("R1");
            Assert.Equal(Sql, config.EB_REPORT_SQL);
            Assert.Equal(4, config.ColData_li.Count);

            config.EB_ISNEW = false;
            config.EB_REPORT_DESC = "销售日报";
            config.ColData_li[1].DropDownSql = "select 'S1','一店' union all select 'S2','二店'";
            DynamicReport.SaveReportConfig(config);
            var action = DynamicReport.GetReportAction("R1");
            // The action view carries the new description but an empty SQL.
            Assert.Equal("销售日报|", action.EB_REPORT_DESC + "|" + action.EB_REPORT_SQL);
            // The dropdown SQL is run into key and value pairs, the last being S2; the SQL text
            // itself is blanked in this view.
            Assert.Equal("S2:二店", action.ColData_li[1].DropDownList.Select(o => o.key + ":" + o.value).Last());
            Assert.Equal("", action.ColData_li[1].DropDownSql);

            config.ColData_li[0].Desc = "单 号";
            // A space in a title is refused on save.
            Assert.Contains("列标题包含非法字符", Assert.Throws<Exception>(() => DynamicReport.SaveReportConfig(config)).Message);
            DynamicReport.DeleteReport("R1");
            Assert.Equal("报表编号不存在", Assert.Throws<Exception>(() => DynamicReport.GetReportConfig("R1")).Message);
            Assert.Empty(DynamicReport.GetReportList(null));
            // After deletion the same id can be saved as new again.
            DynamicReport.SaveReportConfig(new EB_REPORT_DYNAMIC { EB_REPORT_ID = "R1", EB_REPORT_DESC = "新销售报表", EB_REPORT_SQL = Sql, EB_ISNEW = true, ColData_li = DynamicReport.InitColConfig(Sql) });
            Assert.Equal("新销售报表", DynamicReport.GetReportList(null).Single().EB_REPORT_DESC);
        }

        [Fact]
        public void RenderGroupsSumsCrossColumnsTotalsAndDataPermission()
        {
            Seed();
            var grouped = DynamicReport.RanderData("R1", Grouped(), new List<MemoryCondition>(), "nobody");
            // S1 is 100 + 50 = 150 and S2 is 30, followed by the total row with an empty group and
            // 180.
            Assert.Equal("S1,150.00|S2,30.00|,180.00", Table(grouped));
            var bySum = Grouped();
            bySum[0].Sort = OrderByType.none;
            bySum[1].Sort = OrderByType.asc;
            // Sorting on the sum instead puts 30 before 150.
            Assert.Equal("S2,30.00|S1,150.00|,180.00", Table(DynamicReport.RanderData("R1", bySum, new List<MemoryCondition>(), "nobody")));

            var cross = new List<ColumnsData>
            {
                new ColumnsData { Field = "SALE_DATE", Desc = "日期", Visable = true, Option = FieldOption.GroupBy, Sort = OrderByType.asc, Type = MType.Date },
                new ColumnsData { Field = "STORE", Desc = "门店", Visable = true, Option = FieldOption.CrossColumn },
                new ColumnsData { Field = "AMOUNT", Desc = "金额", Visable = true, Option = FieldOption.CrossValue, Converge = ConvergeOption.sum },
            };
            var dt = DynamicReport.RanderData("R1", cross, new List<MemoryCondition>(), "nobody");
            // Store values become columns, followed by a row-total column named after them.
            Assert.Equal("日期,S1,S2,(S1,S2)合计", string.Join(",", dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
            // First day: S1 100 and S2 30, total 130. Second day: S1 50 and no S2 sale, shown as
            // 0.00. The last row holds only the grand total of 180.
            Assert.Equal("2024-01-01,100.00,30.00,130.00|2024-01-02,50.00,0.00,50.00|,,,180.00", Table(dt));

            var filter = new List<MemoryCondition> { new MemoryCondition { Field = "AMOUNT", Operator = MOperator.GreaterOrEqual, Type = MType.Decimal, value = 50 } };
            // The 30 order is filtered out, leaving S1 alone with 150.
            Assert.Equal("S1,150.00|,150.00", Table(DynamicReport.RanderData("R1", Grouped(), filter, "nobody")));

            ds.RunQuery("insert into eb_userinfo values('U1','Ann')");
            ds.RunQuery("insert into eb_userrole values('U1','STORE_S2')");
            ds.RunQuery("insert into eb_datapermit_rule values('STORE_S2','DYRP_R1','C1')");
            ds.RunQuery("insert into eb_condition values('C1',\"[{Field:'STORE',Operator:'Equal',Type:'String',value:'S2'}]\")");
            // U1's role ties this report's permission to condition C1, STORE = S2, so only S2
            // remains; "nobody" has no rules and sees every row.
            Assert.Equal("S2,30.00|,30.00", Table(DynamicReport.RanderData("R1", Grouped(), new List<MemoryCondition>(), "U1")));

            var bad = new List<ColumnsData> { Grouped()[0], new ColumnsData { Field = "ORDER_NO", Desc = "单号", Visable = true } };
            // ORDER_NO is neither grouped nor aggregated.
            Assert.Contains("必须是分组或聚合", Assert.Throws<Exception>(() => DynamicReport.RanderData("R1", bad, new List<MemoryCondition>(), "")).Message);
            // A cross column without a cross value is refused.
            Assert.Contains("必须配对使用", Assert.Throws<Exception>(() => DynamicReport.RanderData("R1", cross.Take(2).ToList(), new List<MemoryCondition>(), "")).Message);
            Assert.Equal("报表编号不存在", Assert.Throws<Exception>(() => DynamicReport.RanderData("NOPE", Grouped(), new List<MemoryCondition>(), "")).Message);

            // 标题只能是名称，聚合列同样检查
            var spaced = Grouped();
            spaced[1].Desc = "合计 金额";
            Assert.Contains("列标题包含非法字符", Assert.Throws<Exception>(() => DynamicReport.RanderData("R1", spaced, new List<MemoryCondition>(), "")).Message);
            spaced = Grouped();
            spaced[0].Field = "STORE NAME";
            Assert.Contains("列字段或标题包含非法字符", Assert.Throws<Exception>(() => DynamicReport.RanderData("R1", spaced, new List<MemoryCondition>(), "")).Message);

            // 带小数的金额合计不取整；交叉列的值带引号
            ds.RunQuery("update T_RPT set AMOUNT = AMOUNT + 0.4");
            // Each amount gains 0.4: S1 100.4 + 50.4 = 150.80, S2 30.40, total 181.20; the Int
            // type on the sum column does not round it.
            Assert.Equal("S1,150.80|S2,30.40|,181.20", Table(DynamicReport.RanderData("R1", Grouped(), new List<MemoryCondition>(), "")));
            ds.RunQuery("update T_RPT set STORE = 'O''K' where STORE = 'S2'");
            var quoted = DynamicReport.RanderData("R1", cross, new List<MemoryCondition>(), "");
            // With the quote in the store value, the cross-tab still computes the first row.
            Assert.Equal("2024-01-01,100.40,30.40,130.80", Table(quoted).Split('|')[0]);
            Assert.Contains("O'K", quoted.Columns.Cast<DataColumn>().Select(c => c.ColumnName));

            ds.RunQuery("insert into xf_sysconfigdef values('_6xmispath','http://localhost/61/')");
            // Returns the value stored in xf_sysconfigdef.
            Assert.Equal("http://localhost/61/", DynamicReport.get61domain(null));
        }

        /// <summary>
        /// Runs in a fresh web request. RanderReportParam stores req and GetReportParam returns it,
        /// and rendering through req and through the id alone gives the same table.
        /// </summary>
        static string SessionRender()
        {
            WebHost.NewRequest();
            var req = new ReadDataReq { EB_REPORT_ID = "R1", ColData_li = Grouped(), mcli = new List<MemoryCondition>(), EB_USERID = "" };
            var res = new List<string> { DynamicReport.RanderReportParam(req).ToString(), (DynamicReport.GetReportParam("R1") == req).ToString(), Table(DynamicReport.RanderData(req)), Table(DynamicReport.RanderData("R1")) };
            // A second id-only render finds no session parameters; the message is collected rather
            // than failing the run.
            try { DynamicReport.RanderData("R1"); }
            catch (Exception e) { res.Add(e.Message); }
            return string.Join("/", res);
        }

        [Fact]
        public void RenderFromTheParametersKeptInTheSession()
        {
            Seed();
            Assert.Equal("True/True/S1,150.00|S2,30.00|,180.00/S1,150.00|S2,30.00|,180.00/没有该报表ID的会话参数", WebHost.Run(SessionRender));
        }

        [Fact]
        public void DiyReportsParametersRenderingColumnsExportAndImport()
        {
            Seed();
            DynamicMethodTests.Seed();
            ds.RunQuery("delete from EB_REPORT_DIY");
            ds.RunQuery("delete from EB_REPORT_DIY_PARAM");
            ds.RunQuery("insert into EB_REPORT_DIY values('D1','客户报表','cust.read','admin','admin',\"[{EB_FIELD:'NAME',EB_DESCI:'客户名称'}]\")");
            ds.RunQuery("insert into EB_REPORT_DIY_PARAM values('D1','@CITY','城市','string','select','1',\"select 'SH','上海' union all select 'BJ','北京'\"),('D1','@NAME','名称','string','text','0',null)");
            ds.RunQuery("insert into EB_PERMITINFO(STR_PERMIT_CODE,STR_DESC,STR_PARENTCODE)values('cust.read','客户查询','REPORTS'),('REPORTS','报表',null)");

            // Parameter configuration is looked up by the permission code, not by report id.
            var param = DIY_Report.GetReportParamConfig("cust.read").ToDictionary(o => o.EB_KEY);
            Assert.Equal("1|string|城市", param["@CITY"].EB_NECESSARY + "|" + param["@CITY"].EB_DATATYPE + "|" + param["@CITY"].EB_DESC);
            Assert.Equal("0", param["@NAME"].EB_NECESSARY);
            // An unknown code throws here, while ReportRander below returns null for an unknown
            // id.
            Assert.Equal("该自定义方法不存在", Assert.Throws<Exception>(() => DIY_Report.GetReportParamConfig("nope")).Message);

            var report = DIY_Report.ReportRander("D1");
            // The dropdown holds the SQL rows in order, SH then BJ, so skipping the first leaves
            // only BJ.
            Assert.Equal("BJ:北京", string.Join(",", report.PARAM_LI.Single(o => o.EB_KEY == "@CITY").DROPDOWN_DATA.Skip(1).Select(o => o["key"] + ":" + o["value"])));
            Assert.Null(report.PARAM_LI.Single(o => o.EB_KEY == "@NAME").DROPDOWN_DATA);
            Assert.Null(DIY_Report.ReportRander("nope"));

            // ReportProcess renames NAME to its configured title and leaves ID as is.
            var dt = ds.GetTable("select ID,NAME from T_CUSTOMER").ReportProcess("D1");
            Assert.Equal("ID,客户名称", string.Join(",", dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));

            var export = DIY_Report.ReportExport(new List<string> { "D1" });
            Assert.Equal("cust.read", export.EB_JSONMODEL_H_LI.Single().EB_ID);
            // The export carries the report's permission and its parent, REPORTS.
            Assert.Equal(2, export.EB_PERMITINFO_DY_LI.Count);
            foreach (var t in new[] { "EB_REPORT_DIY", "EB_REPORT_DIY_PARAM", "EB_JSONMODEL_H", "EB_JSONMODEL_D", "EB_PERMITINFO" })
                ds.RunQuery("delete from " + t);
            DIY_Report.ReportImport(export);
            // Import restores everything deleted above: 2 parameters, 2 JSON model detail rows and
            // 2 permissions.
            Assert.Equal("客户报表|2|2|2", ds.GetStringValue("select concat(EB_REPORT_DESC,'|',(select count(*) from EB_REPORT_DIY_PARAM),'|',(select count(*) from EB_JSONMODEL_D),'|',(select count(*) from EB_PERMITINFO)) from EB_REPORT_DIY"));
        }
    }
}
