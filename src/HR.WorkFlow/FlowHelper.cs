/*
 * Builds workflow definitions from database tables and resolves their step and action methods by
 * name from a shared delegate pool. The pool is found once, by reflection, on a static MethodPool
 * property of a type named Global in a loaded assembly. GetWorkFlowByID reads a flow's objects and
 * actions, turns each method name into a delegate, and caches the finished WorkFlow. bindsubmit
 * then wires submit transitions onto that flow, so it must run after the flow objects exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using MibeLix;
using System.Data;

namespace MibeLix.WorkFlow
{
    public static class FlowHelper
    {
        /// <summary>
        /// Stays null until MethodPool is first read, and is not rescanned after that, even when it
        /// holds an empty list because no Global type was found.
        /// </summary>
        private static List<Delegate> methodPool;
        private static List<Delegate> MethodPool
        {
            get
            {
                if (methodPool == null)
                {
                    //找全后再发布，其它线程不会读到空列表
                    List<Delegate> pool = new List<Delegate>();
                    // Any other failure, such as Global having no MethodPool property, is
                    // swallowed and leaves the empty pool in place.
                    try
                    {
                        var Assemblies = AppDomain.CurrentDomain.GetAssemblies();
                        foreach (var item in Assemblies)
                        {
                            Type GlobalType = null;
                            try
                            {
                                // Only the first type named Global is used, from the first
                                // assembly that has one; the break below stops the scan there.
                                GlobalType = item.GetTypes().Where(s => s.Name == "Global").FirstOrDefault();
                            }
                            catch (System.Reflection.ReflectionTypeLoadException)
                            {
                                //跳过无法加载类型的程序集
                            }
                            if (GlobalType != null)
                            {
                                var poolProperty = GlobalType.GetProperty("MethodPool");
                                pool = (List<Delegate>)poolProperty.GetValue(null, null);
                                break;
                            }
                        }
                    }
                    catch
                    {
                    }
                    methodPool = pool;
                }
                return methodPool;
            }
        }

        /// <summary>
        /// 为流程行为添加已定义的Action
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="fo"></param>
        /// <param name="MethodName"></param>
        public static void SetAction<T>(this FlowObj<T> fo, string MethodName)
        {
            // Matching is by method name only, so when two delegates share a name the first in
            // pool order wins; a missing name throws.
            var dg = MethodPool.Where(o => o.Method.Name == MethodName).FirstOrDefault();
            if (dg == null)
            {
                throw new Exception("方法池中不存在该方法");
            }
            fo.AddAction(dg);
        }

        /// <summary>
        /// 通过方法名称得到正确的入参方法
        /// </summary>
        /// <param name="MethodName"></param>
        /// <returns></returns>
        public static Delegate GetMethod(string MethodName)
        {
            var dg = MethodPool.Where(o => o.Method.Name == MethodName).FirstOrDefault();
            if (dg == null)
            {
                throw new Exception("方法池中不存在该方法");
            }
            return dg;
        }

        public static List<string> GetMethodList()
        {
            return MethodPool.Select(o => o.Method.Name).ToList();
        }

        public static WorkFlow<T> GetWorkFlowByID<T>(string EB_WORKFLOW_ID)
        {
            // The cache key holds only the ID and not T, so every caller of one ID must use the
            // same T or the cast below fails.
            object cached = System.Web.HttpRuntime.Cache["WorkFlow_" + EB_WORKFLOW_ID];
            if (cached == null)
            {
                using (DataAccess dbc = new DataAccess())
                {
                    WorkFlow<T> flow = new WorkFlow<T>();
                    flow.WorkFlowID = EB_WORKFLOW_ID;
                    DataTable objtable = dbc.GetTable("select * from EB_WORKFLOW_OBJECT where EB_WORKFLOW_ID = " + dbc.parsetext(EB_WORKFLOW_ID));
                    var actable = dbc.GetTable("select * from EB_WORKFLOW_ACTION where EB_WORKFLOW_ID = " + dbc.parsetext(EB_WORKFLOW_ID)).AsEnumerable();
                    string EB_FLOWCODE = "";
                    string EB_DETAILMETHOD = "";
                    for (int i = 0; i < objtable.Rows.Count; i++)
                    {
                        EB_FLOWCODE = objtable.Rows[i]["EB_FLOWCODE"].ToString();
                        EB_DETAILMETHOD = objtable.Rows[i]["EB_DETAILMETHOD"].ToString();
                        // GetMethod throws on an unknown name, which stops the build before
                        // anything is cached.
                        FlowObj<T> fo = new FlowObj<T>() { FlowCode = EB_FLOWCODE, DetailMethod = GetMethod(EB_DETAILMETHOD) };
                        // Actions attach to a flow object by matching its flow code as text, in
                        // row order.
                        var actions = actable.Where(o => o["EB_FLOWCODE"].ToString() == EB_FLOWCODE).ToList();
                        foreach (var item in actions)
                        {
                            fo.SetAction<T>(item["EB_METHOD_CODE"].ToString());
                        }
                        flow.AddFlow(fo);
                    }
                    // The expiry is absolute at 1000 minutes, so edits to the tables show only
                    // after the entry expires or is removed.
                    HttpRuntime.Cache.Insert("WorkFlow_" + EB_WORKFLOW_ID, flow, null, DateTime.Now.AddMinutes(1000), System.Web.Caching.Cache.NoSlidingExpiration);
                    return flow;
                }
            }
            else
                return (WorkFlow<T>)cached;
        }

        public static void bindsubmit<T>(this WorkFlow<T> flow)
        {
            using (DataAccess dbc = new DataAccess())
            {
                var ranges = dbc.GetTable("select * from EB_WORKFLOW_RELA where EB_WORKFLOW_ID = " + dbc.parsetext(flow.WorkFlowID));
                for (int i = 0; i < ranges.Rows.Count; i++)
                {
                    // Each relation row looks up the source flow by code, takes its submit for the
                    // method code, and points it at the next flow code.
                    flow.GetFlowObj(ranges.Rows[i]["EB_FLOWCODE"].ToString()).GetSubmits(ranges.Rows[i]["EB_METHOD_CODE"].ToString()).SubmitTo(ranges.Rows[i]["EB_NEXTFLOW"].ToString());
                }
            }
        }
    }
}
