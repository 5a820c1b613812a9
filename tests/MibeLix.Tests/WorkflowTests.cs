/*
 * Tests for the workflow library, each reading its results back from the database. The first seeds
 * step definitions and a T_PO table, then places a DataAccess in the logical call context under
 * "DS". It then runs ActionStep transitions and checks the detail and ledger rows, the error for
 * an unknown step and the step SQL fragments. The second seeds object, action and relation rows
 * that name Detail and Approve. It drives a typed flow over T_LEAVE inside WebHost.Run and
 * compares every observation, joined by "|", with one expected string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using MibeLix.WorkFlow;
using Xunit;

namespace MibeLix.Tests
{
    /// <summary>
    /// Row type for the T_LEAVE table that DelegateFlow creates; its property names match that
    /// table's columns.
    /// </summary>
    public class T_LEAVE
    {
        public string ID { get; set; }
        public string WHO { get; set; }
        public string EB_FlowCode { get; set; }
    }

    /// <summary>
    /// The host application's method pool, as a web application's Global hands it in.
    /// </summary>
    public class Global
    {
        /// <summary>
        /// The expected output lists methods as "Detail,Approve", which is this order.
        /// </summary>
        public static List<Delegate> MethodPool { get; } = new List<Delegate>
        {
            new Func<string, string>(LeaveMethods.Detail),
            new Func<string, string, string>(LeaveMethods.Approve),
        };
    }

    public static class LeaveMethods
    {
        public static string Detail(string id)
        {
            // For "L2" this yields "Ben" from the seeded rows.
            return DBHelper.dataaccess.GetStringValue("select WHO from T_LEAVE where ID = ?", EB_CORE.NH.getParam(id));
        }

        public static string Approve(string id, string nextFlow)
        {
            // The expected output shows DoAction("Approve","L1") returning "L1->approved", so
            // nextFlow arrives as the relation row's target step.
            DBHelper.dataaccess.RunQuery("update T_LEAVE set EB_FlowCode = ? where ID = ?", EB_CORE.NH.getParam(nextFlow, id));
            return id + "->" + nextFlow;
        }
    }

    public class WorkflowTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own DataAccess.
        /// </summary>
        readonly DataAccess ds = new DataAccess();

        [Fact]
        public void ActionStepMovesARecordAndWritesTheLedger()
        {
            // Clearing first lets the row counts asserted below start from zero.
            foreach (var t in new[] { "EB_WORKFLOW_H", "EB_WORKFLOW_D", "EB_WORKFLOW_DETAIL", "EB_WORKFLOW_LEDGER" })
                ds.RunQuery("delete from " + t);
            ds.RunQuery("insert into EB_WORKFLOW_H values('PO','采购单','PO_NO')");
            ds.RunQuery("insert into EB_WORKFLOW_D values('PO','DRAFT','草稿'),('PO','CHECK','审核'),('PO','DONE','完成')");
            ds.RunQuery("create table if not exists T_PO(PO_NO varchar(10) primary key, AMOUNT int)");
            ds.RunQuery("delete from T_PO");
            ds.RunQuery("insert into T_PO values('P1',10),('P2',20),('P3',30)");
            // The FlowObject calls take no data-access argument, so this slot must be set before
            // ActionStep runs.
            CallContext.LogicalSetData("DS", ds);

            // P1 and P2 enter DRAFT, then P1 moves to CHECK with value "ok". That leaves 2 detail
            // rows, one per record, and 3 ledger rows, one per ActionStep.
            new FlowObject { EB_FLOW_ID = "PO", EB_RECORD_PK = "P1", EB_TARGET_STEP = "DRAFT" }.ActionStep();
            new FlowObject { EB_FLOW_ID = "PO", EB_RECORD_PK = "P2", EB_TARGET_STEP = "DRAFT" }.ActionStep();
            new FlowObject { EB_FLOW_ID = "PO", EB_RECORD_PK = "P1", EB_ORIGINAL_STEP = "DRAFT", EB_TARGET_STEP = "CHECK", EB_TARGET_VALUE = "ok" }.ActionStep();
            Assert.Equal("CHECK", ds.GetStringValue("select EB_CURRENT_STEP from EB_WORKFLOW_DETAIL where EB_RECORD_PK='P1'"));
            Assert.Equal("2", ds.GetStringValue("select count(*) from EB_WORKFLOW_DETAIL"));
            Assert.Equal("DRAFT>CHECK:ok", ds.GetStringValue("select concat(EB_ORIGINAL_STEP,'>',EB_TARGET_STEP,':',EB_TARGET_VALUE) from EB_WORKFLOW_LEDGER where EB_RECORD_PK='P1' and EB_TARGET_STEP='CHECK'"));
            Assert.Equal("3", ds.GetStringValue("select count(*) from EB_WORKFLOW_LEDGER"));

            // The failed step leaves P3 without a detail row, so the step queries below return
            // only P1 and P2.
            var ex = Assert.Throws<Exception>(() => new FlowObject { EB_FLOW_ID = "PO", EB_RECORD_PK = "P3", EB_TARGET_STEP = "NOPE" }.ActionStep());
            Assert.Equal("流程或步骤编号不存在", ex.Message);

            // With only DRAFT, P2 matches because P1 has moved on to CHECK.
            string part = MibeLix.WorkFlow.WorkFlow.GetStepSqlPart(new List<string> { "DRAFT" }, "PO");
            Assert.Equal("P2", ds.GetStringValue("select PO_NO from T_PO where PO_NO in " + part));
            string full = MibeLix.WorkFlow.WorkFlow.GetStepSqlFull("select * from T_PO", new List<string> { "DRAFT", "CHECK" }, "PO");
            // Results are sorted because the query gives no row order.
            Assert.Equal(new[] { "P1", "P2" }, ds.GetDynamicList(full).Select(o => o["PO_NO"].ToString()).OrderBy(o => o));
        }

        /// <summary>
        /// Collects every observation into one "|"-joined string so that a single assertion covers
        /// them all.
        /// </summary>
        static string DelegateFlow()
        {
            var ds = DBHelper.dataaccess;
            ds.RunQuery("create table if not exists T_LEAVE(ID varchar(10) primary key, WHO varchar(20), EB_FlowCode varchar(20))");
            ds.RunQuery("delete from T_LEAVE");
            ds.RunQuery("insert into T_LEAVE values('L1','Ann','apply'),('L2','Ben','apply')");
            foreach (var t in new[] { "EB_WORKFLOW_OBJECT", "EB_WORKFLOW_ACTION", "EB_WORKFLOW_RELA" })
                ds.RunQuery("delete from " + t);
            // Both steps map to Detail, apply offers the Approve action, and the relation row
            // sends apply plus Approve to approved.
            ds.RunQuery("insert into EB_WORKFLOW_OBJECT values('LEAVE','apply','Detail'),('LEAVE','approved','Detail')");
            ds.RunQuery("insert into EB_WORKFLOW_ACTION values('LEAVE','apply','Approve')");
            ds.RunQuery("insert into EB_WORKFLOW_RELA values('LEAVE','apply','Approve','approved')");

            var flow = FlowHelper.GetWorkFlowByID<T_LEAVE>("LEAVE");
            flow.bindsubmit();
            var apply = flow.GetFlowObj("apply");
            var res = new List<string>
            {
                string.Join(",", apply.GetRecordList().Select(o => o.ID)),
                (string)apply.GetRecordDetail("L2"),
                (string)apply.DoAction("Approve", "L1"),
                string.Join(",", flow.GetFlowObj("approved").GetRecordList("select * from T_LEAVE").Select(o => o.WHO)),
                (FlowHelper.GetWorkFlowByID<T_LEAVE>("LEAVE") == flow).ToString(),
                string.Join(",", FlowHelper.GetMethodList()),
                FlowHelper.GetMethod("Detail").Method.Name,
            };
            // Each call's exception message is recorded, or "no error" if it returns. SetAction
            // with an unknown name gives the same message as GetMethod.
            foreach (var bad in new Action[] { () => apply.DoAction("Nope"), () => FlowHelper.GetMethod("Nope"), () => flow.GetFlowObj("nope"), () => apply.SetAction("Nope") })
            {
                try { bad(); res.Add("no error"); }
                catch (Exception e) { res.Add(e.Message); }
            }

            var pool = BSobjPool.GetMethodList(typeof(LeaveMethods).AssemblyQualifiedName);
            // The second lookup returns the same dictionary instance, and System.String yields a
            // "Format" entry.
            res.Add(pool.ContainsKey("Approve") + "," + (BSobjPool.GetMethodList(typeof(LeaveMethods).AssemblyQualifiedName) == pool) + "," + BSobjPool.GetMethodList(typeof(string).AssemblyQualifiedName).ContainsKey("Format"));
            var dic = new Dictionary<string, Delegate>();
            // The delegate is keyed by its method name, giving the key "Detail".
            dic.KVP_DG(new Func<string, string>(LeaveMethods.Detail));
            res.Add(string.Join(",", dic.Keys));
            return string.Join("|", res);
        }

        [Fact]
        public void DelegateWorkflowRunsTheHostsMethodsInsideTheWebHost()
        {
            Assert.Equal("L1,L2|Ben|L1->approved|Ann|True|Detail,Approve|Detail|此行为编号不存在|方法池中不存在该方法|流程名称不存在！|方法池中不存在该方法|True,True,True|Detail",
                WebHost.Run(DelegateFlow));
        }
    }
}
