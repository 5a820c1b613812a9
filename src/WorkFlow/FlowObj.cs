/*
 * Describes one flow step over records of type T. It filters records by its flow code, runs a
 * detail delegate, and runs action delegates by name. Actions are added with AddAction and given a
 * target through GetSubmits(...).SubmitTo. DoAction then runs an action and passes that target as
 * its final argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MibeLix.WorkFlow
{
    public class FlowObj<T>
    {
        private string _FlowCode;
        public string FlowCode
        {
            get { return _FlowCode; }
            set { _FlowCode = value; }
        }

        private Delegate _DetailMethod;
        public Delegate DetailMethod
        {
            get { return _DetailMethod; }
            set { _DetailMethod = value; }
        }

        private List<Submits> SubmitList = new List<Submits>();

        /// <summary>
        /// 添加流程行为方法
        /// </summary>
        /// <param name="dg"></param>
        public  void AddAction(Delegate dg)
        {
            // The action code is the delegate's method name, so delegates over methods with the
            // same name share a code, and lookups find only the first.
            SubmitList.Add(new Submits() { ActionCode = dg.Method.Name, Action = dg});
        }

        /// <summary>
        /// 获得记录列表
        /// </summary>
        /// <returns></returns>
        public List<T> GetRecordList(string sql = "")
        {
            using (DataAccess dbc = new DataAccess())
            {
                // An empty sql reads the whole table named after T; any other query is wrapped as
                // a subquery. Either way, rows are kept only when EB_FlowCode equals FlowCode.
                sql = "select * from (" + (sql == "" ? "select * from " + typeof(T).Name : sql) + ") t where EB_FlowCode = " + dbc.parsetext(FlowCode);
                return EB_CORE.Transform.Transform.ToList<T>(dbc.GetTable(sql), null);
            }
        }

        /// <summary>
        /// 获得详情
        /// </summary>
        /// <returns></returns>
        public object GetRecordDetail(params object[] args)
        {
            return DetailMethod.DynamicInvoke(args);
        }

        /// <summary>
        /// 进行记录操作
        /// </summary>
        /// <param name="ActionCode"></param>
        public object DoAction(string ActionCode,params object[] args)
        {
            var submit = SubmitList.Where(o => o.ActionCode == ActionCode).FirstOrDefault();
            if (submit == null)
            {
                throw new Exception("此行为编号不存在");
            }
            var objs = args.ToList();
            objs.Add(submit.NextFlow);
            // The delegate must take one more parameter than args, because the target flow fills
            // the last slot.
            return submit.Action.DynamicInvoke(objs.ToArray());
        }

        public  Submits GetSubmits(string ActionCode)
        {
            var submit = SubmitList.Where(o => o.ActionCode == ActionCode).FirstOrDefault();
            if (submit == null)
            {
                throw new Exception("此行为编号不存在");
            }
            return submit;
        }

    }
}
