/*
 * Tests Tagging against real tables. The constructor empties the member, tag and marketing-action
 * tables and seeds three members, six tag dimensions and their value clauses. RunTag computes each
 * due dimension, and the results are checked in the snapshot, dynamic and custom tables and in the
 * member column that the grade tag writes back. Pairs turns a query into one sorted string so that
 * each expectation fits in a single assertion. Later tests cover the query helpers, deleting
 * results, free tags, snapshots, export and import. The last test covers scheduled marketing
 * actions, which send WeChat messages through the local WechatServer or call back the caller for
 * SMS, and record each send in EB_BI_ACTION_LEDGER.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace MibeLix.Tests
{
    public class TaggingTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so the constructor reseeds the tables before
        /// every test.
        /// </summary>
        readonly DataAccess ds = new DataAccess();

        public TaggingTests()
        {
            // EB_BI_ACTION_LEDGER and the other action tables are cleared as well, because the
            // ledger assertions count rows.
            foreach (var t in new[] { "xf_vip", "XF_VIPMEDIALIST", "EB_TAG_DIMENSION", "EB_TAG_DIMENSION_VALUE", "EB_TAG_SNAPSHOT", "EB_TAG_DYNAMIC", "EB_TAG_CUSTOM", "EB_TAG_CUSTOM_DIC", "EB_BI_ACTION", "EB_BI_ACTION_DETAIL", "EB_BI_ACTION_LEDGER" })
                ds.RunQuery("delete from " + t);
            ds.RunQuery("insert into xf_vip(XF_VIPCODE,XF_NAME,XF_SEX,XF_GROUPID1,XF_AMOUNT)values('V1','Ann','F','G1',150),('V2','Ben','M','G2',20),('V3','Cat','F','G1',90)");
            string view = "select XF_VIPCODE from xf_vip where";
            // The result ranges from 2 to 8, and 8 is wrapped to 1 below. For example, Saturday
            // gives 6+2=8, which becomes 1. The value always differs from DayOfWeek and from
            // DayOfWeek+1, so T_LATER's weekly vector never matches today under either weekday
            // numbering.
            int notToday = (int)DateTime.Today.DayOfWeek % 7 + 2;
            // The tag types decide where results go. Type 1 goes to EB_TAG_SNAPSHOT, type 4 goes
            // to EB_TAG_DYNAMIC with the second view column as weight, type 0 writes the value key
            // into EB_INTOTABLE.EB_INTOFIELD matched on EB_INTOKEY, and type 3 goes to
            // EB_TAG_CUSTOM. A view ending in "where" has each value clause appended to it. The
            // four view placeholders are filled in order, and the fifth placeholder is the weekday
            // that is not today.
            ds.RunQuery("insert into EB_TAG_DIMENSION(EB_TAGKEY,EB_TAGTYPE,EB_TAGDESC,EB_TAGVIEW,EB_INTOTABLE,EB_INTOFIELD,EB_INTOKEY,EB_TAG_CYCLE,EB_TAG_CYCLE_VECTOR,EB_CAL_ONCE)values" +
                "('T_SEX','1','性别',?,null,null,null,'D',1,0)," +
                "('T_RICH','4','高消费','select XF_VIPCODE,XF_AMOUNT from xf_vip where',null,null,null,'D',1,0)," +
                "('T_GRADE','0','等级',?,'xf_vip','XF_GRADE','XF_VIPCODE','D',1,0)," +
                "('T_LIB','3','标签库',?,null,null,null,'D',1,0)," +
                "('T_GROUP','1','分组','select XF_VIPCODE,1 as W,XF_GROUPID1 as EB_GROUP from xf_vip',null,null,null,'D',1,0)," +
                "('T_LATER','1','不到期',?,null,null,null,'W',?,1)", EB_CORE.NH.getParam(view, view, view, view, notToday > 7 ? 1 : notToday));
            // The double-quoted MySQL strings let clauses contain single quotes. T_GROUP gets no
            // value rows, because its groups come from the EB_GROUP column of its view.
            ds.RunQuery("insert into EB_TAG_DIMENSION_VALUE(EB_TAGKEY,EB_VALUEKEY,EB_VALUEDESC,EB_VALUECLAUSE)values" +
                "('T_SEX','SEX_F','女',\"XF_SEX='F'\"),('T_SEX','SEX_M','男',\"XF_SEX='M'\"),('T_RICH','RICH','高消费','XF_AMOUNT >= 100')," +
                "('T_GRADE','GOLD','金卡','XF_AMOUNT >= 100'),('T_GRADE','NORMAL','普通','XF_AMOUNT < 100'),('T_LIB','老客户','老客户',\"XF_VIPCODE in ('V1','V2')\"),('T_LATER','LATER','',\"XF_SEX='F'\")");
        }

        string Pairs(string sql)
        {
            // Values within a row are joined in column order with ':', and rows are sorted and
            // joined with ','. For example, two rows (V1,SEX_F) and (V3,SEX_F) give
            // "V1:SEX_F,V3:SEX_F". An empty result gives "".
            return string.Join(",", ds.GetDynamicList(sql).Select(o => string.Join(":", o.Values)).OrderBy(o => o));
        }

        [Fact]
        public void RunTagComputesEveryKindOfTagThatIsDue()
        {
            Tagging.RunTag();
            Assert.Equal("V1:SEX_F,V2:SEX_M,V3:SEX_F", Pairs("select EB_PK,EB_VALUE_KEY from EB_TAG_SNAPSHOT where EB_TAG_KEY='T_SEX'"));
            // Only V1 has XF_AMOUNT >= 100. The weight is the second view column, stored as
            // 150.00.
            Assert.Equal("V1:150.00:RICH", Pairs("select EB_PK,EB_WEIGHTS,EB_VALUE_KEY from EB_TAG_DYNAMIC"));
            // XF_GRADE is set on xf_vip itself, with GOLD for amounts of 100 or more and NORMAL
            // otherwise.
            Assert.Equal("V1:GOLD,V2:NORMAL,V3:NORMAL", Pairs("select XF_VIPCODE,XF_GRADE from xf_vip"));
            // For the type-3 tag the custom table stores the value description, not the key.
            Assert.Equal("V1:老客户,V2:老客户", Pairs("select EB_PK,EB_TAG_DESCI from EB_TAG_CUSTOM"));
            // With no value clauses, each member's EB_GROUP value becomes its value key.
            Assert.Equal("V1:G1,V2:G2,V3:G1", Pairs("select EB_PK,EB_VALUE_KEY from EB_TAG_SNAPSHOT where EB_TAG_KEY='T_GROUP'"));
            Assert.Equal("", Pairs("select EB_PK from EB_TAG_SNAPSHOT where EB_TAG_KEY='T_LATER'"));
            // Each dimension that was computed had its EB_CAL_ONCE switched from 0 to 1. T_LATER
            // was seeded with 1 and was not computed, which is why it has no snapshot rows.
            Assert.Equal("T_GRADE:1,T_GROUP:1,T_LATER:1,T_LIB:1,T_RICH:1,T_SEX:1", Pairs("select EB_TAGKEY,EB_CAL_ONCE from EB_TAG_DIMENSION"));

            // 调用方给出分组的标签；快照重算时先清掉旧值
            ds.RunQuery("update EB_TAG_DIMENSION set EB_CAL_ONCE = 0 where EB_TAGKEY = 'T_SEX'");
            var groups = new Dictionary<string, string> { { "T_SEX", "select XF_VIPCODE,2 as W,XF_SEX as G from xf_vip" }, { "T_RICH", "select XF_VIPCODE,XF_AMOUNT,'RICH' as G from xf_vip where XF_AMOUNT >= 90" } };
            // The callback returns the grouped rows for a dimension, or null to leave it to
            // RunTag. The group key becomes the value key, and for T_SEX the second column, W,
            // becomes the weight.
            Tagging.RunTag(ds, tag => groups.ContainsKey(tag.EB_TAGKEY) ? ds.GetDynamicList(groups[tag.EB_TAGKEY]).GroupBy(o => o["G"].ToString()).ToList() : null);
            // The earlier SEX_F and SEX_M rows are gone and the new F and M rows carry weight 2.
            Assert.Equal("V1:2:F,V2:2:M,V3:2:F", Pairs("select EB_PK,EB_WEIGHTS,EB_VALUE_KEY from EB_TAG_SNAPSHOT where EB_TAG_KEY='T_SEX'"));
            // Lowering the threshold to 90 adds V3, and its amount is stored as the weight.
            Assert.Equal("V1:150.00:RICH,V3:90.00:RICH", Pairs("select EB_PK,EB_WEIGHTS,EB_VALUE_KEY from EB_TAG_DYNAMIC"));

            // InsertTagValue writes a prepared grouping directly. The group key "新客户" is stored as
            // V3's description, and the existing rows are kept.
            Tagging.InsertTagValue(ds, new TagDimension { EB_TAGKEY = "T_LIB", EB_TAGTYPE = "3", IG = ds.GetDynamicList("select XF_VIPCODE,1 as W from xf_vip where XF_VIPCODE='V3'").GroupBy(o => "新客户").ToList() });
            Assert.Equal("V1:老客户,V2:老客户,V3:新客户", Pairs("select EB_PK,EB_TAG_DESCI from EB_TAG_CUSTOM"));
        }

        [Fact]
        public void QueryAndManageTags()
        {
            Tagging.RunTag();
            // The sub-SQL is the view and the value clause joined by one space.
            Assert.Equal("select XF_VIPCODE from xf_vip where XF_SEX='F'", Tagging.GetTagSubSql(ds, "SEX_F"));
            Assert.Equal(new[] { "V1", "V3" }, Tagging.GetTagResult(ds, "SEX_F").OrderBy(o => o));
            Assert.Equal("标签语句不存在！", Assert.Throws<Exception>(() => Tagging.GetTagResult(ds, "NOPE")).Message);
            // Both GetInSql helpers return text that is valid right after "in". Realtime runs the
            // clause against xf_vip, while Snapshot reads the stored results.
            Assert.Equal("2", ds.GetStringValue("select count(*) from xf_vip where XF_VIPCODE in " + Tagging.GetInSql_Realtime(ds, "SEX_F")));
            Assert.Equal("Ben", ds.GetStringValue("select XF_NAME from xf_vip where XF_VIPCODE in " + Tagging.GetInSql_Snapshot(ds, "SEX_M")));

            // Each extra argument narrows the deletion: here one member of one value, then the
            // whole value, then the whole tag.
            Tagging.DeleteTagResult(ds, "T_SEX", "SEX_F", "V1");
            Assert.Equal("V2:SEX_M,V3:SEX_F", Pairs("select EB_PK,EB_VALUE_KEY from EB_TAG_SNAPSHOT where EB_TAG_KEY='T_SEX'"));
            Tagging.DeleteTagResult(ds, "T_SEX", "SEX_F");
            Assert.Equal("V2:SEX_M", Pairs("select EB_PK,EB_VALUE_KEY from EB_TAG_SNAPSHOT where EB_TAG_KEY='T_SEX'"));
            Tagging.DeleteTagResult(ds, "T_SEX");
            Assert.Equal("", Pairs("select EB_PK from EB_TAG_SNAPSHOT where EB_TAG_KEY='T_SEX'"));

            // The description is trimmed, so the second call adds neither a second custom row nor
            // a second dictionary entry.
            Tagging.FreeTag("V3", " 爱旅游 ");
            Tagging.FreeTag("V3", "爱旅游");
            Assert.Equal("V1:老客户,V2:老客户,V3:爱旅游", Pairs("select EB_PK,EB_TAG_DESCI from EB_TAG_CUSTOM"));
            Assert.Equal("1", ds.GetStringValue("select count(*) from EB_TAG_CUSTOM_DIC where EB_TAG_CUSTOM_DESCI='爱旅游'"));

            // Create_Snapshot takes no DataAccess. It returns the key of a new dimension of type 2
            // that holds exactly the given members.
            string key = Tagging.Create_Snapshot(new List<string> { "V1", "V2" }, "活动人群");
            Assert.Equal("Ann,Ben", ds.GetStringValue("select group_concat(XF_NAME order by XF_NAME) from xf_vip where XF_VIPCODE in " + Tagging.GetInSql_Snapshot(ds, key)));
            Assert.Equal("2", ds.GetStringValue("select EB_TAGTYPE from EB_TAG_DIMENSION where EB_TAGKEY = ?", EB_CORE.NH.getParam(key)));

            // Three keys are passed but only two tags come back, so the snapshot-type dimension is
            // left out. The four values are the two sex values and the two grade values.
            var export = Tagging.ChartExport(new List<string> { "T_SEX", "T_GRADE", key });
            Assert.Equal(2, export.tag.Count);
            Assert.Equal(4, export.tagvalue.Count);
            // The test damages both tables before the import, so the assertions can only pass if
            // TagImport restores the description and recreates the deleted values.
            ds.RunQuery("delete from EB_TAG_DIMENSION_VALUE where EB_TAGKEY in ('T_SEX','T_GRADE')");
            ds.RunQuery("update EB_TAG_DIMENSION set EB_TAGDESC='x' where EB_TAGKEY='T_SEX'");
            Tagging.TagImport(export);
            Assert.Equal("性别", ds.GetStringValue("select EB_TAGDESC from EB_TAG_DIMENSION where EB_TAGKEY='T_SEX'"));
            Assert.Equal("XF_SEX='M'", ds.GetStringValue("select EB_VALUECLAUSE from EB_TAG_DIMENSION_VALUE where EB_VALUEKEY='SEX_M'"));
        }

        [Fact]
        public void MarketingActionsSendWechatMessagesAndCallTheCallersAction()
        {
            // Reading Server starts the local WechatServer and inserts the svc1 row that the
            // WECHAT_SERVICE detail below refers to.
            Assert.NotNull(WechatApi.Server);
            // V1 and V3 are the female members and both have a WX entry under wx1. V2's entry is
            // of another media type.
            ds.RunQuery("insert into XF_VIPMEDIALIST values('V1','oA','WX','wx1'),('V3','oB','WX','wx1'),('V2','oX','WB','wx1')");
            // Data source type 0 selects members with EB_DATA_SQL. The start and end dates span
            // now, so the daily action is due.
            ds.RunQuery("insert into EB_BI_ACTION(EB_ACTION_ID,EB_ACTION_DESCI,EB_DATA_SOURCE_TYPE,EB_DATA_SQL,EB_START_DATE,EB_END_DATE,EB_CYCLE,EB_CYCLE_VECTOR,EB_ACTION_ONCE)values" +
                "('A1','女会员微信',0,\"select XF_VIPCODE from xf_vip where XF_SEX='F'\",date_sub(now(),interval 1 day),date_add(now(),interval 1 day),'D',1,0)");
            ds.RunQuery("insert into EB_BI_ACTION_DETAIL values('A1','WECHAT','WECHAT_SERVICE','svc1'),('A1','WECHAT','WECHAT_TYPE','text'),('A1','WECHAT','WECHAT_CONTENT','新品上市')");
            string basesql = "select XF_VIPCODE,XF_NAME from xf_vip where XF_VIPCODE in ";

            var tagging = new Tagging();
            // A WECHAT action is sent through the WeChat API, so the callback is not needed here.
            // The last argument limits the run to action A1.
            tagging.ActionSchedule(ds, basesql, (type, data) => { }, "A1");
            var ledger = ds.GetDynamicList("select * from EB_BI_ACTION_LEDGER").Single();
            Assert.Equal("WECHAT|1|新品上市|A1", ledger["EB_ACTION_TYPE"] + "|" + ledger["EB_ACTION_STATUS"] + "|" + ledger["EB_ACTION_BODY"] + "|" + ledger["EB_ACTION_PK"].ToString().Trim('|'));
            // The remark holds the API's JSON reply.
            Assert.Contains("\"errcode\":\"0\"", ledger["EB_ACTION_REMARK"].ToString());
            // After one run EB_ACTION_ONCE is 1, and the second call below adds no ledger row.
            Assert.Equal("1", ds.GetStringValue("select EB_ACTION_ONCE from EB_BI_ACTION where EB_ACTION_ID='A1'"));
            tagging.ActionSchedule(ds, basesql, (type, data) => { }, "A1");
            Assert.Equal("1", ds.GetStringValue("select count(*) from EB_BI_ACTION_LEDGER"));

            string snapshot = Tagging.Create_Snapshot(new List<string> { "V2", "V3" }, "短信人群");
            // Data source type 1 takes its members from the snapshot key in EB_DATA_SNAPSHOT.
            ds.RunQuery("insert into EB_BI_ACTION(EB_ACTION_ID,EB_ACTION_DESCI,EB_DATA_SOURCE_TYPE,EB_DATA_SNAPSHOT,EB_START_DATE,EB_END_DATE,EB_CYCLE,EB_CYCLE_VECTOR,EB_ACTION_ONCE)values" +
                "('A2','短信',1,?,date_sub(curdate(),interval 3 day),curdate(),'D',1,0)", EB_CORE.NH.getParam(snapshot));
            // The detail name, here SMS_TEXT, becomes an extra field of each member row passed to
            // the callback.
            ds.RunQuery("insert into EB_BI_ACTION_DETAIL values('A2','SMS','SMS_TEXT','您好')");
            var sent = new List<string>();
            var progress = new List<string>();
            tagging.ProgressEvent += (current, max, desc) => progress.Add(current + "/" + max + " " + desc);
            // ActionSchedule2 is given no action ID. A1 has already run once, so only A2 sends. An
            // exception thrown for V3 is recorded in the ledger, and sending continues.
            tagging.ActionSchedule2(ds, basesql, (type, data) =>
            {
                if (data["XF_VIPCODE"].ToString() == "V3")
                    throw new Exception("号码无效");
                sent.Add(type + ":" + data["XF_NAME"] + ":" + data["SMS_TEXT"]);
            });
            Assert.Equal(new[] { "SMS:Ben:您好" }, sent);
            // ProgressEvent is raised once, before sending, with the count of members and a
            // description formed as "desc(TYPE)".
            Assert.Equal(new[] { "0/2 短信(SMS)" }, progress);
            // The ledger stores status 1 with "Succeed" on success, and status 0 with the
            // exception message on failure.
            Assert.Equal("V2:1:Succeed,V3:0:号码无效", Pairs("select EB_ACTION_PK,EB_ACTION_STATUS,EB_ACTION_REMARK from EB_BI_ACTION_LEDGER where EB_ACTION_ID='A2'"));
        }
    }
}
