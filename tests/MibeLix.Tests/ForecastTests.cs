/*
 * Tests the machine-learning helpers: a random forest for classification and regression, a C4.5
 * tree, linear regression, Apriori association rules, basket-based recommendation and small
 * analysis utilities. Samples come either from T_BUYER, which Customers rebuilds, or from lists
 * built in memory. To test persistence, each test writes its learned model into an EB_AI_* table
 * the way a host would. It then loads the model back and checks that forecasts match, and that
 * missing or unlearned rows fail with distinct messages.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using EB_CORE;
using EB_CORE.Transform;
using MibeLix.BigData;
using Xunit;

namespace MibeLix.Tests
{
    public class ForecastTests
    {
        /// <summary>
        /// One shared static connection; tests that touch T_BUYER rebuild it first with Customers.
        /// </summary>
        static readonly DataAccess ds = new DataAccess();

        /// <summary>
        /// Customers: gender, age, income; BUY is Y exactly when the income reaches 5000; DEBT falls as the income grows.
        /// </summary>
        static void Customers()
        {
            ds.RunQuery("create table if not exists T_BUYER(ID int primary key, GENDER varchar(1), AGE int, INCOME decimal(10,2), BUY varchar(1), DEBT decimal(10,2))");
            ds.RunQuery("delete from T_BUYER");
            // IDs are i*17%40+1; because 17 and 40 share no factor this is a permutation of 1 to
            // 40, so the key stays unique. Example for i=1: ID 18, F, age 27, income 250, BUY N,
            // DEBT 975. Income is i*250, so rows 20 to 40 (21 rows) are Y.
            var rows = Enumerable.Range(1, 40).Select(i => "(" + (i * 17 % 40 + 1) + ",'" + (i % 2 == 0 ? "M" : "F") + "'," + (20 + i * 7 % 30) + "," + (i * 250) + ",'" + (i * 250 >= 5000 ? "Y" : "N") + "'," + (1000 - i * 25) + ")");
            ds.RunQuery("insert into T_BUYER values" + string.Join(",", rows));
        }

        [Fact]
        public void RandomForestClassifiesRanksFeaturesAndComesBackFromTheDatabase()
        {
            Customers();
            var sample = ds.GetDynamicList("select GENDER,AGE,INCOME,BUY from T_BUYER");
            // The 0 selects classification; the regression test passes 1.
            var rf = new RandomForest(sample, "BUY", 0, 5);
            rf.BuildTree();
            // Fixes gender and age so that only income varies between forecasts.
            Func<RandomForest, decimal, object> buy = (f, income) => f.Forecast(new Dictionary<string, object> { { "GENDER", "M" }, { "AGE", 30 }, { "INCOME", income } });
            Assert.Equal("Y", buy(rf, 9000m));
            Assert.Equal("N", buy(rf, 1000m));
            // A probability forecast works from income alone, and its first entry is Y.
            Assert.Equal("Y", rf.ProbabilityForecast(new Dictionary<string, object> { { "INCOME", 9000m } }).First().Value);
            Assert.InRange(rf.Accuracy, 50, 100);
            // Out-of-bag importances come back sorted by Value, highest first.
            Assert.Equal(rf.oobvalue_li.Select(o => o.Value).OrderByDescending(o => o), rf.oobvalue_li.Select(o => o.Value));
            // GetForest returns importances for all three features, regardless of order.
            Assert.Equal(new[] { "AGE", "GENDER", "INCOME" }, rf.GetForest().oobvalue_li.Select(o => o.FeatureName).OrderBy(o => o));
            // A string for AGE, which was learned as a number, is rejected with a type-mismatch
            // message.
            Assert.Contains("模型特征类型与待测样本类型不一致", Assert.Throws<Exception>(() => rf.Forecast(new Dictionary<string, object> { { "AGE", "thirty" } })).Message);

            // 宿主保存森林，再由 Load 读回
            ds.RunQuery("delete from EB_AI_RF");
            // The row carries the trees, accuracy, features, sample and importances; RF2 has no
            // trees, so loading it reports 尚未学习. An id with no row reports 结果不存在.
            ds.RunQuery("insert into EB_AI_RF values('RF1',?,?,?,?,?,'BUY',0),('RF2',null,0,null,null,null,'BUY',0)",
                NH.getParam(rf.tree_li.ObjectToJsonString(), rf.Accuracy, rf.Features.ObjectToJsonString(), sample.ObjectToJsonString(), rf.oobvalue_li.ObjectToJsonString()));
            var loaded = RandomForest.Load("RF1");
            Assert.Equal(rf.Accuracy, loaded.Accuracy);
            // The loaded forest must give the same answer as the original on both sides of the
            // 5000 threshold.
            foreach (var income in new[] { 500m, 4000m, 6000m, 9000m })
                Assert.Equal(buy(rf, income), buy(loaded, income));
            Assert.Contains("尚未学习", Assert.Throws<Exception>(() => RandomForest.Load("RF2")).Message);
            Assert.Contains("结果不存在", Assert.Throws<Exception>(() => RandomForest.Load("NOPE")).Message);
            Assert.Equal("当前森林为空，请重新创建森林！", Assert.Throws<Exception>(() => new RandomForest().GetForest()).Message);

            // 收入只差1元：袋外数据加噪声后必然改判，该特征的贡献为100%
            var edge = Enumerable.Range(1, 40).Select(i => new Dictionary<string, object> { { "INCOME", i <= 30 ? 4999 : 5000 }, { "BUY", i <= 30 ? "N" : "Y" } }).ToList();
            var sharp = new RandomForest(edge, "BUY", 0, 5);
            sharp.BuildTree();
            Assert.Equal(100, sharp.oobvalue_li.Single().Ratio);
        }

        [Fact]
        public void RandomForestRegression()
        {
            Customers();
            // Regression on DEBT, which falls as income rises.
            var rf = new RandomForest(ds.GetDynamicList("select AGE,INCOME,DEBT from T_BUYER"), "DEBT", 1, 5);
            rf.BuildTree();
            double low = (double)rf.Forecast(new Dictionary<string, object> { { "AGE", 25 }, { "INCOME", 1000m } });
            double high = (double)rf.Forecast(new Dictionary<string, object> { { "AGE", 55 }, { "INCOME", 9500m } });
            // Worked numbers: income 1000 is row 4, with DEBT 900; income 9500 is row 38, with
            // DEBT 50. The test only needs them on opposite sides of 500.
            Assert.True(low > 500 && high < 500, low + " / " + high);

            // 目标随特征上升，特征含负值
            var weather = Enumerable.Range(-9, 30).Select(t => new Dictionary<string, object> { { "TEMP", t }, { "SALES", 100d + 3 * t } }).ToList();
            var rising = new RandomForest(weather, "SALES", 1, 5);
            rising.BuildTree();
            double cold = (double)rising.Forecast(new Dictionary<string, object> { { "TEMP", -8 } });
            double warm = (double)rising.Forecast(new Dictionary<string, object> { { "TEMP", 19 } });
            Assert.True(warm - cold > 30, cold + " / " + warm);
            // A probability forecast on the regression forest is refused.
            Assert.Equal("回归预测不支持概率结果", Assert.Throws<Exception>(() => rf.ProbabilityForecast(new Dictionary<string, object>())).Message);
        }

        [Fact]
        public void C45TreeLearnsForecastsAndMeasuresOutOfBagError()
        {
            Customers();
            var dt = ds.GetTable("select ID,GENDER,INCOME,BUY from T_BUYER");
            var tree = new C45tree();
            // The target is given in lower case, "buy", while the column is BUY, and the tree
            // still learns it.
            tree.init(dt, "buy");
            Assert.Equal("Y", tree.Forecast(new Dictionary<string, object> { { "ID", 99 }, { "GENDER", "F" }, { "INCOME", 7000 } }));
            Assert.Equal("N", tree.Forecast(new Dictionary<string, object> { { "ID", 3 }, { "GENDER", "M" }, { "INCOME", 4800 } }));
            var actual = ds.GetDynamicList("select ID,BUY from T_BUYER").ToDictionary(o => o["ID"].ToString(), o => o["BUY"]);
            // Forecasts the whole table, keeping ID on each row; all 40 must match the training
            // labels.
            var list = tree.Forecast(ds.GetDynamicList("select ID,GENDER,INCOME from T_BUYER"), "ID");
            Assert.Equal(40, list.Count(o => actual[o["ID"].ToString()].Equals(o["BUY"])));

            // After RunOOB, every feature gets an importance, INCOME ranks first, and the ratios
            // add up to about 1.
            tree.RunOOB(dt);
            Assert.Equal(new[] { "GENDER", "ID", "INCOME" }, tree.OOB_LI.Select(o => o.FeatureName).OrderBy(o => o));
            Assert.Equal("INCOME", tree.OOB_LI.First().FeatureName);
            Assert.InRange(tree.OOB_LI.Sum(o => o.Ratio), 0.98, 1.02);
        }

        /// <summary>
        /// Twelve rows where Y = 2*X1 + 3*X2 + 10 for SH + 1 holds exactly. For i=1: X1=7.5,
        /// X2=2.5, CITY BJ, Y=23.5. Because the fit is exact, the test expects an error of about 0.
        /// </summary>
        static List<Dictionary<string, object>> RegressionSample()
        {
            return Enumerable.Range(1, 12).Select(i => new Dictionary<string, object>
            {
                { "ID", (double)i }, { "X1", i * 5 % 7 * 1.5 }, { "X2", (i * 7 % 5) + 0.5 }, { "CITY", i % 3 == 0 ? "SH" : "BJ" },
                { "Y", 2 * (i * 5 % 7 * 1.5) + 3 * ((i * 7 % 5) + 0.5) + (i % 3 == 0 ? 10 : 0) + 1 },
            }).ToList();
        }

        [Fact]
        public void LinearRegressionLearnsForecastsAndChecksStoredSamples()
        {
            // EB_SAMPLE_PK marks ID as the sample key, so it is left out of Features.
            var lr = new LinearRegression(RegressionSample(), new List<string> { "Y" }) { EB_SAMPLE_PK = "ID" };
            lr.LearnRegression();
            Assert.DoesNotContain("ID", lr.Features);
            var model = lr.EB_REGRESSION_DATA.Single();
            Assert.InRange(model.Accuracy, 0, 0.01);
            // 2*4 + 3*2 + 10 + 1 = 25 for X1=4, X2=2, CITY SH.
            double expected = 2 * 4 + 3 * 2 + 10 + 1;
            Assert.InRange(lr.Forecast(new Dictionary<string, object> { { "ID", 20d }, { "X1", 4d }, { "X2", 2d }, { "CITY", "SH" } }, "Y"), expected - 0.01, expected + 0.01);
            // Forecasting a target that was not learned names it in the message.
            Assert.Contains("尚未学习特征名为：Z", Assert.Throws<Exception>(() => lr.Forecast(new Dictionary<string, object>(), "Z")).Message);
            // Asks for the top two features plus a remainder; X2 is shown by its description 折扣,
            // and the CITY feature comes back under a name starting with CITY.
            var key = model.GetKeyfeature(2, new List<Dictionary<string, object>> { new Dictionary<string, object> { { "FIELD", "X2" }, { "DESCI", "折扣" } } });
            Assert.Equal(new[] { "CITY", "折扣 ", "其他 " }, key.Select(o => o.FeatureName.StartsWith("CITY") ? "CITY" : o.FeatureName));

            // 宿主保存模型与源数据，再由 new LinearRegression(id, ds) 读回
            var views = new List<SampleView>
            {
                new SampleView { PK = "1", Sample_Li = new List<SampleSet> { new SampleSet { SampleGroup_id = "G", SampleList = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "ID", 1d }, { "X1", 7.5 }, { "X2", 2.5 }, { "CITY", "BJ" } } } } } },
                new SampleView { PK = "2", Sample_Li = new List<SampleSet> { new SampleSet { SampleGroup_id = "G", SampleList = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "ID", 2d }, { "X1", 9d }, { "X2", 4.5 }, { "CITY", "BJ" } } } } } },
            };
            ds.RunQuery("delete from EB_AI_REGRESSION");
            ds.RunQuery("delete from EB_AI_REGRESSION_SQL");
            // Saves the coefficients, features, source views, sample and target list, with ID as
            // the key column.
            ds.RunQuery("insert into EB_AI_REGRESSION values('LR1',?,?,?,?,?,null,null,'ID')",
                NH.getParam(lr.EB_REGRESSION_DATA.ObjectToJsonString(), lr.Features.ObjectToJsonString(), views.ObjectToJsonString(), RegressionSample().ObjectToJsonString(), "[\"Y\"]"));
            // Base data for group G, linked to LR1.
            ds.RunQuery("insert into EB_AI_REGRESSION_SQL values('G','LR1','基础数据','[{\"ID\":0,\"X1\":0,\"X2\":0,\"CITY\":\"BJ\"}]')");
            var loaded = new LinearRegression("LR1", ds);
            Assert.InRange(loaded.Forecast(new Dictionary<string, object> { { "ID", 20d }, { "X1", 4d }, { "X2", 2d }, { "CITY", "SH" } }, "Y"), expected - 0.01, expected + 0.01);
            // GetOrgDataByPK finds stored views by key and throws when the key is absent.
            Assert.Equal("2", loaded.GetOrgDataByPK("2").PK);
            Assert.Equal("BJ", loaded.GetOrgSampleByPK("ID", "2")["CITY"]);
            Assert.Throws<Exception>(() => loaded.GetOrgDataByPK("9"));

            // With the rows passed through unchanged, only views that differ from the sample come
            // back. PK 1 is absent, and for PK 2 the returned group id is the differing field X1.
            var diff = loaded.CheckForecast((group, rows) => rows).ToDictionary(o => o.PK, o => string.Join(",", o.Sample_Li.Select(s => s.SampleGroup_id)));
            Assert.False(diff.ContainsKey("1"));
            Assert.Equal("X1", diff["2"]);
        }

        [Fact]
        public void AssociationRulesLearnAndForecast()
        {
            // Supports: A 4/5, B 4/5, AB 3/5. AC and BC reach only 2/5, below 0.5. So A=>B has
            // confidence 3/4 = 0.75 and lift 0.75/0.8 = 0.9375, and B=>A gives the same.
            var baskets = new[] { "T1:A|B|C", "T2:A|B", "T3:A|C", "T4:B|C", "T5:A|B" };
            var sample = baskets.Select(b => new Dictionary<string, object> { { "BATCH", b.Split(':')[0] }, { "ITEMS", b.Split(':')[1] } }).ToList();
            // The batch and item columns are named in lower case, while the sample keys are upper
            // case.
            var ap = new Apriori(sample, "batch", "items", 0.5, 0.7, "EBDataSet");
            var rules = ap.run();
            Assert.Equal(new[] { "A=>B:0.75:0.9375", "B=>A:0.75:0.9375" }, rules.Select(r => string.Join("", r.EventA) + "=>" + string.Join("", r.EventB) + ":" + r.confidence + ":" + r.lift).OrderBy(o => o));
            // TotalEvent counts the five baskets.
            Assert.Equal(5, ap.TotalEvent);

            // 各层频繁集都产生关联，前项取全部真子集且不重复
            var deep = new[] { "T1:A|B|C", "T2:A|B|C", "T3:A|B|C", "T4:D|E", "T5:D|E", "T6:D|E" };
            // ABC and DE each reach 3/6 = 0.5, above 0.4. ABC gives 6 rules, its three pairs give
            // 2 each, and DE gives 2, for 14 in all.
            var deepRules = new Apriori(deep.Select(b => new Dictionary<string, object> { { "BATCH", b.Split(':')[0] }, { "ITEMS", b.Split(':')[1] } }).ToList(), "batch", "items", 0.4, 0.7, "EBDataSet").run()
                .Select(r => string.Join("", r.EventA.OrderBy(o => o)) + "=>" + string.Join("", r.EventB.OrderBy(o => o))).ToList();
            Assert.Equal(14, deepRules.Distinct().Count());
            Assert.Equal(14, deepRules.Count);
            Assert.Contains("BC=>A", deepRules);
            Assert.Contains("D=>E", deepRules);

            ds.RunQuery("delete from EB_AI_APRIORI");
            // AP1 stores the rules, frequent sets and event list; AP2 has none and reports 尚未学习 on
            // load.
            ds.RunQuery("insert into EB_AI_APRIORI values('AP1',?,'BATCH','ITEMS',0.5,0.7,?,?,5),('AP2',null,'BATCH','ITEMS',0.5,0.7,null,null,0)",
                NH.getParam(rules.ObjectToJsonString(), ap.TotalFrequent.ObjectToJsonString(), ap.EventList.ObjectToJsonString()));
            var loaded = Apriori.Load("AP1");
            // The antecedent A yields the single consequent B, and C, which heads no rule, yields
            // nothing.
            Assert.Equal(new[] { "B" }, loaded.Forecast(new List<string> { "A" }).Single().EventB);
            Assert.Empty(loaded.Forecast(new List<string> { "C" }));
            Assert.Contains("尚未学习", Assert.Throws<Exception>(() => Apriori.Load("AP2")).Message);
            Assert.Contains("结果不存在", Assert.Throws<Exception>(() => Apriori.Load("NOPE")).Message);
        }

        [Fact]
        public void RecommendationsFromBasketsAndPromotions()
        {
            ds.RunQuery("create table if not exists T_BASKET(EB_RELATED_CODE varchar(10), EB_OBJECT_CODE varchar(10), SCORE decimal(6,2), EB_DATE datetime)");
            ds.RunQuery("delete from T_BASKET");
            ds.RunQuery("insert into T_BASKET values('C1','MILK',1,'2024-01-02'),('C1','BREAD',2,'2024-01-03'),('C2','MILK',3,'2024-01-02'),('C2','EGG',1,'2024-01-02'),('C2','BREAD',2,'2024-01-20'),('C3','EGG',2,'2024-01-05'),('C3','BREAD',2,'2024-01-05')");
            ds.RunQuery("delete from EB_BIGDATA");
            // The configuration row names the item query, the full basket query and the
            // per-customer purchase query.
            ds.RunQuery("insert into EB_BIGDATA values(null,7,'select distinct EB_OBJECT_CODE from T_BASKET','2024-01-01','select * from T_BASKET','select EB_OBJECT_CODE from T_BASKET where EB_RELATED_CODE = ?')");
            ds.RunQuery("delete from EB_BIGDATA_PROMO");
            // Both promotions are active now. The first, with no condition, covers EGG and JAM at
            // 5; the second requires GRADE GOLD for CAKE.
            ds.RunQuery("insert into EB_BIGDATA_PROMO values(date_sub(now(),interval 1 day),date_add(now(),interval 1 day),'[]','EGG|JAM',5),(date_sub(now(),interval 1 day),date_add(now(),interval 1 day),\"[{Field:'GRADE',Operator:'Equal',Type:'String',value:'GOLD'}]\",'CAKE',9)");

            // Clearing currentbd makes BaseInit rebuild the item data and store it in EB_BIGDATA.
            AI.currentbd = null;
            AI.BaseInit();
            Assert.Contains("BREAD", ds.GetStringValue("select EB_DATA from EB_BIGDATA"));
            var ai = new AI();
            // C1 bought MILK and BREAD, and EGG is the one recommendation, with score 3.00 seen
            // twice.
            Assert.Equal("EGG:3.00:2", string.Join(",", ai.GetResult("C1").Select(o => o.itemcode + ":" + o.score + ":" + o.counter)));
            // Recommends from a list of items instead of a customer code.
            Assert.Equal("BREAD:3.00:2", string.Join(",", ai.GetResult(new[] { "EGG", "MILK" }).Select(o => o.itemcode + ":" + o.score + ":" + o.counter)));

            var result = ai.GetResult("C1");
            ai.GetPromo(result);
            // EGG's score rises to 13.00 and JAM is added at 5.00. CAKE, whose promotion has a
            // GRADE condition, does not appear.
            Assert.Equal("EGG:13.00,JAM:5.00", string.Join(",", result.OrderBy(o => o.itemcode).Select(o => o.itemcode + ":" + o.score)));
            // Rebuilding from the stored EB_BIGDATA gives the same data and the same
            // recommendation.
            AI.currentbd = null;
            AI.BaseInit();
            Assert.Equal(2, AI.currentbd.data["MILK"].Count);
            Assert.Equal("EGG:3.00:2", string.Join(",", new AI().GetResult("C1").Select(o => o.itemcode + ":" + o.score + ":" + o.counter)));
        }

        [Fact]
        public void AnalysisHelpers()
        {
            // (15-10)/(20-10) = 0.25.
            Assert.Equal(0.25, AIhelper.MinMaxNormalize(15, 10, 20));
            // The mean is 5, and the squared deviations sum to 32 over 8 values, so the population
            // standard deviation 2 is returned.
            Assert.Equal(2, AIhelper.Z_score(new List<double> { 2, 4, 4, 4, 5, 5, 7, 9 }), 6);
            Assert.Equal("计算标准分的数据集合数量为0", Assert.Throws<Exception>(() => AIhelper.Z_score(new List<double>())).Message);

            var vip = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "ID", "V1" }, { "NAME", "Ann" } }, new Dictionary<string, object> { { "ID", "V2" }, { "NAME", "Ben" } } };
            var spend = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "ID", "V1" }, { "AMOUNT", 12.5m }, { "LAST", new DateTime(2024, 1, 1) } } };
            // V2 has no spend row, so it gets defaults: AMOUNT 0 and LAST DateTime.MinValue, whose
            // year is 1.
            var joined = AIhelper.LeftJoinData(vip, spend, "ID");
            Assert.Equal("V1:12.5:2024,V2:0:1", string.Join(",", joined.Select(o => o["ID"] + ":" + o["AMOUNT"] + ":" + ((DateTime)o["LAST"]).Year)));
            // 主表不被改动，可以再次连接
            Assert.Equal(2, vip[0].Count);
            Assert.Equal("12.5", AIhelper.LeftJoinData(vip, spend, "ID")[0]["AMOUNT"].ToString());

            var sales = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "STORE", "S1" }, { "MONTH", "01" }, { "AMOUNT", 10 } },
                new Dictionary<string, object> { { "STORE", "S1" }, { "MONTH", "02" }, { "AMOUNT", 20 } },
                new Dictionary<string, object> { { "STORE", "S2" }, { "MONTH", "01" }, { "AMOUNT", 5 } },
            };
            // Pivots by STORE, with MONTH and AMOUNT as columns. With these two flags, keys carry
            // the MONTH prefix and missing cells become 0, so S2 reads 5 for 01 and 0 for 02.
            var cross = sales.ConvertDic("STORE", "MONTH", new List<string> { "AMOUNT" }, false, true);
            Assert.Equal("S2|5|0", string.Join("|", cross[1].Values));
            Assert.Empty(new List<Dictionary<string, object>>().ConvertDic("STORE", "MONTH", new List<string> { "AMOUNT" }));
            Assert.Equal("MONTH|02|AMOUNT", cross[0].Keys.Last());
            // With the default flags, keys are just 02|AMOUNT, and a missing cell is DBNull.
            Assert.Equal(DBNull.Value, sales.ConvertDic("STORE", "MONTH", new List<string> { "AMOUNT" })[1]["02|AMOUNT"]);

            // Defaults by type: string "", double 0, decimal 0, int 0, DateTime MinValue, and bool
            // an empty string.
            Assert.Equal(new object[] { "", 0d, 0m, 0, DateTime.MinValue, "" }, new object[] { "x", 1d, 1m, 1, DateTime.Now, true }.Select(AIhelper.GetDefaultValue));
            // Builds one row with each value replaced by its default; a null list gives an empty
            // result.
            Assert.Equal("ID:|AMOUNT:0|LAST:" + DateTime.MinValue, string.Join("|", AIhelper.GetDefaultDic(spend).Single().Select(o => o.Key + ":" + o.Value)));
            Assert.Empty(AIhelper.GetDefaultDic(null));
        }
    }
}
