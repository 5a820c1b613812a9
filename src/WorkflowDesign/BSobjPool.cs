/*
 * Maps the public method names of a class, given by type name, to their MethodInfo, and caches the
 * map in the web cache for 100 minutes under the class name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web;

namespace MibeLix.WorkFlow
{
    public static class BSobjPool
    {
        private static Dictionary<string, MethodInfo> InitFlowPool(string ClassName)
        {
            Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
            // throwOnError is true, so an unresolvable class name throws instead of returning
            // null.
            Type t = Type.GetType(ClassName, true);
            foreach (var m in t.GetMethods())
            {
                //重载方法按名称只保留一个
                methods[m.Name] = m;
            }
            return methods;
        }

        public static void KVP_DG(this Dictionary<string, Delegate> dic, Delegate dg)
        {
            // Dictionary.Add throws on a name already present, so two delegates with the same
            // method name cannot both be added.
            dic.Add(dg.Method.Name, dg);
        }

        /// <summary>
        /// 获取类的方法和方法名
        /// </summary>
        /// <param name="ClassName"></param>
        /// <returns></returns>
        public static Dictionary<string, MethodInfo> GetMethodList(string ClassName)
        {
            Dictionary<string, MethodInfo> flow;
            if (HttpRuntime.Cache[ClassName] == null)
            {
                flow = InitFlowPool(ClassName);
                HttpRuntime.Cache.Insert(ClassName, flow, null, DateTime.Now.AddMinutes(100), System.Web.Caching.Cache.NoSlidingExpiration);
            }
            else
            {
                flow = (HttpRuntime.Cache[ClassName] as Dictionary<string, MethodInfo>);
            }
            return flow;
        }
    }
}
