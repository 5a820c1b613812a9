/*
 * Keeps two shared in-memory pools, each guarded by a named lock from common.GetLocker. One is a
 * short-lived cache of API responses keyed by user, crc and request text. The other is a queue of
 * CRM log entries that the "LogTask" background thread writes to the database one at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using EB_CORE;

namespace MibeLix
{
    public class CloudApi
    {

        public static List<ApiCache> ApiCacheList = new List<ApiCache>();

        //根据CRC查询返回结果,如果有同样的字符，返回结果,没有返回空字符串
        public static string GetDataByCrc(string user, string crc, string reqdata)
        {
            ApiCache obj;
            lock (common.GetLocker("APICACHE"))
            {
                // A hit needs user, crc and reqdata all to match exactly; if duplicates exist, the
                // first added entry wins.
                obj = ApiCacheList.Where(o => o.user == user && o.crc == crc && o.reqdata == reqdata).FirstOrDefault();
            }
            if (obj != null)
            {
                return obj.resdata;
            }
            else
            {
                return "";
            }
        }

        //缓存请求字符
        public static void AddDataByCrc(string user, string crc, string reqdata, string resdata)
        {
            lock (common.GetLocker("APICACHE"))
            {
                ApiCacheList.Add(new ApiCache() { user = user, crc = crc, reqtime = System.DateTime.Now, reqdata = reqdata, resdata = resdata });
                // Expiry runs only when an entry is added. Entries older than 60 seconds are
                // dropped, and the entry just added always survives.
                ApiCacheList.RemoveAll(o => (System.DateTime.Now - o.reqtime).TotalSeconds > 60);
            }
        }

        public static Queue<CRMLogInfo> LogList = new Queue<CRMLogInfo>();

        public static void AddLogPool(CRMLogInfo  obj)
        {
            lock (common.GetLocker("AddLogPool"))
            {
                LogList.Enqueue(obj);
            }
        }
        public static void RunLogPool(DataAccess ds)
        {
            CRMLogInfo logobj = null;
            lock (common.GetLocker("AddLogPool"))
            {
                // At most one entry is taken per call. The database write happens outside the
                // lock, so AddLogPool is not held up while it runs.
                if (LogList.Count > 0)
                {
                    logobj = LogList.Dequeue();
                }
            }
            if (logobj != null)
            {
                common.WriteDBLog(logobj, true,null, ds);
            }
        }
        public static void LogTask()
        {
            BackgroundThread th_task = new BackgroundThread("LogTask");
            DataAccess ds = new DataAccess();
            th_task.dg = new Action<DataAccess>(RunLogPool);
            th_task.set_arg(ds);
            // With a RunSpan of 1 ms the pool drains about one entry per millisecond, and the same
            // DataAccess is reused on every pass.
            th_task.RunSpan = 1;
            th_task.trigger();
        }
    }
}
