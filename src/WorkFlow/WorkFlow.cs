/*
 * Tracks which step each record has reached in a data-defined workflow. EB_WORKFLOW_D lists the
 * valid steps of a flow, EB_WORKFLOW_DETAIL holds one current-step row per flow and record, and
 * EB_WORKFLOW_LEDGER receives one row per transition. ActionStep checks the target step, then
 * writes the detail row and the ledger row together through TransRunQuery. The two SQL helpers
 * build query text that limits records to those whose current step is in a given list.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using MibeLix.SqlParse;
using Newtonsoft.Json;

namespace MibeLix.WorkFlow
{
    /// <summary>
    /// 工作流引擎，基于数据实现。
    /// </summary>
    public static class WorkFlow
    {
        /// <summary>
        /// Extension method on FlowObject. The data access object is taken from the item stored
        /// under the key "DS".
        /// </summary>
        public static void ActionStep(this FlowObject obj)
        {
            DataAccess ds = common.GetTHitem<DataAccess>("DS");

            // The ? placeholders are positional, so the dsParams order must match the column order
            // in the text.
            string step=ds.GetStringValue("select EB_STEP_ID from EB_WORKFLOW_D where EB_FLOW_ID = ? and EB_STEP_ID = ?",
                                    new List<dsParams>()
                                    {
                                        new dsParams("EB_FLOW_ID", obj.EB_FLOW_ID),
                                        new dsParams("EB_STEP_ID", obj.EB_TARGET_STEP)
                                    },
                CommandType.Text);

            //此流程步骤ID不存在，前端可能传错值了。
            if (step == "") throw new Exception("流程或步骤编号不存在");

            // Looks for an existing detail row for this flow and record. Its presence decides
            // between insert and update.
            string recordPK = ds.GetStringValue("select EB_RECORD_PK from EB_WORKFLOW_DETAIL where EB_FLOW_ID = " + obj.EB_FLOW_ID.ToText() + " and EB_RECORD_PK = " + obj.EB_RECORD_PK.ToText(),null, CommandType.Text);

            List<TransParams> li = new List<TransParams>();

            // A null or empty result means the record has never entered this flow.
            if (string.IsNullOrEmpty(recordPK))
            {
                // The first transition stores only the flow, record and target step.
                li.Add(new TransParams("insert into EB_WORKFLOW_DETAIL(EB_FLOW_ID,EB_RECORD_PK,EB_CURRENT_STEP)values(" + obj.EB_FLOW_ID.ToText() + "," + obj.EB_RECORD_PK.ToText() + "," + obj.EB_TARGET_STEP.ToText() + ")",null, false, "生成流程状态时失败！", CommandType.Text));
            }
            else
            {
                // Later transitions overwrite the current step and stamp the last-modify date with
                // the value SqlParse.GetToday returns.
                li.Add(new TransParams("update EB_WORKFLOW_DETAIL set EB_LASTMODIFY_DATE = " + SqlParse.SqlParse.GetToday() + ",EB_CURRENT_STEP = " + obj.EB_TARGET_STEP.ToText() + " where EB_FLOW_ID = " + obj.EB_FLOW_ID.ToText() + " and EB_RECORD_PK = " + obj.EB_RECORD_PK.ToText(),null, false, "更新流程状态时失败！", CommandType.Text));
            }
            // The ledger row is appended on every transition. The original step and value are
            // recorded as the caller supplied them; nothing here compares them with the step
            // currently stored.
            li.Add(new TransParams("insert into EB_WORKFLOW_LEDGER(EB_FLOW_ID,EB_RECORD_PK,EB_ORIGINAL_STEP,EB_ORIGINAL_VALUE,EB_TARGET_STEP,EB_TARGET_VALUE)values(?,?,?,?,?,?)",
                                    new List<dsParams>() 
                                    { 
                                        new dsParams("EB_FLOW_ID", obj.EB_FLOW_ID), 
                                        new dsParams("EB_RECORD_PK",obj.EB_RECORD_PK), 
                                        new dsParams("EB_ORIGINAL_STEP", obj.EB_ORIGINAL_STEP), 
                                        new dsParams("EB_ORIGINAL_VALUE",obj.EB_ORIGINAL_VALUE), 
                                        new dsParams("EB_TARGET_STEP", obj.EB_TARGET_STEP), 
                                        new dsParams("EB_TARGET_VALUE",obj.EB_TARGET_VALUE) 
                                    },
                false, "生成流程流水记录时失败！", CommandType.Text));
            // Both statements go to TransRunQuery in one list, each with its own failure message.
            ds.TransRunQuery(li);
        }

        /// <summary>
        /// 根据步骤名称获得子查询
        /// </summary>
        /// <param name="StepCode"></param>
        /// <returns></returns>
        public static string GetStepSqlPart(List<string> StepCode,string EB_FLOW_ID)
        {
            // The subquery is wrapped in parentheses and padded with spaces so it can follow "in"
            // directly, for example "where id in" plus this result.
            return " (select EB_RECORD_PK from EB_WORKFLOW_DETAIL where EB_FLOW_ID = " + EB_FLOW_ID.ToText() + " and EB_CURRENT_STEP in " + StepCode.ToInSql() + ") ";
        }

        /// <summary>
        /// 根据步骤名称获得完整查询
        /// </summary>
        /// <param name="StepCode"></param>
        /// <returns></returns>
        public static string GetStepSqlFull(string BaseSql, List<string> StepCode, string EB_FLOW_ID)
        {
            DataAccess ds = common.GetTHitem<DataAccess>("DS");
            //获得主键
            string PK = ds.GetStringValue("select EB_PK_FIELD from EB_WORKFLOW_H where EB_FLOW_ID = " + EB_FLOW_ID.ToText(), null, CommandType.Text);

            // BaseSql becomes derived table t, and the key column name read from EB_WORKFLOW_H is
            // inserted unquoted. With PK "ORDER_ID", the result reads "select * from (BaseSql) t
            // where ORDER_ID in (select EB_RECORD_PK ... )".
            return "select * from (" + BaseSql + ") t where " + PK + " in (select EB_RECORD_PK from EB_WORKFLOW_DETAIL where EB_FLOW_ID = " + EB_FLOW_ID.ToText() + " and EB_CURRENT_STEP in " + StepCode.ToInSql() + ") ";
        }
    }


    /// <summary>
    /// 工作流引擎传输参数序列
    /// </summary>
    public class FlowObject
    {
        /// <summary>
        /// 流程主表ID
        /// </summary>
        public string EB_FLOW_ID { get; set; }
        /// <summary>
        /// 流程记录
        /// </summary>
        public string EB_RECORD_PK { get; set; }
        /// <summary>
        /// 初始步骤
        /// </summary>
        public string EB_ORIGINAL_STEP { get; set; }
        /// <summary>
        /// 初始步骤值
        /// </summary>
        public string EB_ORIGINAL_VALUE { get; set; }
        /// <summary>
        /// 目标步骤
        /// </summary>
        public string EB_TARGET_STEP { get; set; }
         /// <summary>
         /// 目标步骤值
         /// </summary>
        public string EB_TARGET_VALUE { get; set; }
    }
}
