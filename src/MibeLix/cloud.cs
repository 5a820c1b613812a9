/*
 * Syncs table data for API users between a cloud endpoint and a local database. GetKeyByUser reads
 * the static UserList, which RefreshUserListData loads or merges on the shared "UserList"
 * background thread. RefreshLocalData posts the local EB_TABLE_UPDATE rows through cloudpost and
 * applies each DownData it gets back. cloudpost encrypts the JSON payload with the user's key and
 * decrypts the reply. GetServerData builds DownData from a TableStatus list by comparing each
 * table's latest change time for the user's apps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using EB_CORE;
using EB_CORE.Transform;
using MibeLix.SqlParse;

namespace MibeLix
{
    public class Cloud
    {
        public static List<CloudUser> UserList;
        public static List<TableStatus> Cloud_TS_li = null;
        public static string TTCloudUrl = System.Configuration.ConfigurationSettings.AppSettings["TTCloudUrl"] == null ? "0" : System.Configuration.ConfigurationSettings.AppSettings["TTCloudUrl"];
        public static string TTCloudKey = System.Configuration.ConfigurationSettings.AppSettings["TTCloudKey"] == null ? "" : System.Configuration.ConfigurationSettings.AppSettings["TTCloudKey"];


        //已知道用户，需要获取对应的key
        public static string GetKeyByUser(string curuser)
        {
            // On first use the list loads on the background thread while this call polls every 200
            // ms. When i reaches 150, after about 30 seconds, that condition is passed to
            // CheckExp.
            if (UserList == null)
            {
                //查询用户列表（与RefreshUserListData共用"UserList"后台线程）
                RefreshUserListData();

                //后台加载失败时不无限等待
                for (int i = 0; UserList == null; i++)
                {
                    Validation.Validation.CheckExp(i >= 150, "API用户列表加载失败");
                    Thread.Sleep(200);
                }
            }

            CloudUser cloudUser;
            // This is the same lock the merge path of RefreshUserListData takes, so a lookup waits
            // while a merge is in progress.
            lock (common.GetLocker("UserList"))
            {
                cloudUser = UserList.Where(o => o.EB_USER_ID == curuser).FirstOrDefault();
            }
            if (cloudUser != null)
            {
                return cloudUser.EB_USER_KEY;
            }
            else
            {
                // Stopped users are removed from the list, so a stopped user also ends up here.
                throw new Exception("API用户不存在");
            }
        }

        //增量更新全局UserList
        public static void RefreshUserListData()
        {
            // Runs on the background thread with the DataAccess that was passed through set_arg.
            Action<DataAccess> load = (DataAccess ds) =>
            {
                List<EB_APP_INFO> app_info_li = ds.GetTable("select * from EB_APP_INFO").ToList<EB_APP_INFO>();

                List<CloudUser> new_UserList = ds.GetTable("select * from eb_app_user ").ToList<CloudUser>();
                // The first load builds and filters a fresh list and then publishes it in a single
                // assignment, which is what the polling loop in GetKeyByUser waits for.
                if (UserList == null)
                {
                    new_UserList.ForEach((CloudUser o) => { o.APPS_LI = app_info_li.Where(r => r.EB_USER_ID == o.EB_USER_ID).ToList(); });
                    new_UserList.RemoveAll(o => o.EB_ISSTOP == 1);
                    UserList = new_UserList;
                }
                else
                {
                    lock (common.GetLocker("UserList"))
                    {
                        new_UserList.ForEach(delegate(CloudUser o)
                        {
                            List<EB_APP_INFO> new_app_li = app_info_li.Where(r => r.EB_USER_ID == o.EB_USER_ID).ToList();
                            // Existing entries are updated in place rather than replaced, so the
                            // list keeps the same CloudUser objects.
                            CloudUser existing = UserList.Where(r => r.EB_USER_ID == o.EB_USER_ID).FirstOrDefault();
                            if (existing == null)
                            {
                                o.APPS_LI = app_info_li.Where(r => r.EB_USER_ID == o.EB_USER_ID).ToList();
                                UserList.Add(o);
                            }
                            else
                            {
                                existing.EB_USER_KEY = o.EB_USER_KEY;
                                existing.APPS_LI = new_app_li;
                                existing.EB_ISSTOP = o.EB_ISSTOP;
                            }

                        });
                        // Users whose fresh row has EB_ISSTOP equal to 1 are dropped after the
                        // merge. Users no longer present in eb_app_user stay in the list.
                        UserList.RemoveAll(o => o.EB_ISSTOP == 1);
                    }
                }


            };

            // The fixed key "UserList" means repeated calls reuse one thread. Each call makes this
            // instance the owner, and load reruns every RunSpan, 10 seconds by default.
            BackgroundThread BT = new BackgroundThread("UserList");
            BT.dg = load;

            BT.set_arg(new DataAccess());
            
            BT.trigger();
            

        }

        //获取服务器端表数据
        public static List<DownData> GetServerData(List<TableStatus> TS_li)
        {
            string user = common.GetTHitem<string>("user");


            DataAccess ds = DBHelper.dataaccess;


            List<TableStatus> New_TS_li = new List<TableStatus>();

            //查询我的开发者列表
            List<string> appids = ds.GetTable("select EB_TT_APPID from EB_APP_INFO where EB_USER_ID = " + SqlParse.SqlParse.ToText(user)).ToList<string>("EB_TT_APPID");
            string insql_text = SqlParse.SqlParse.ToInSql(appids);

            //判断服务器端表更新是否有变化
            TS_li.ForEach(delegate(TableStatus o)
            {
                // Table names come from the incoming list and are placed into SQL text, so only
                // names made of word characters and dots are accepted. Any other name is skipped
                // without notice.
                if (!Regex.IsMatch(o.EB_TABLENAME ?? "", @"^[\w\.]+$"))
                {
                    return;
                }
                string newlastupdate = ds.GetStringValue("select max(EB_LASTMODIFY_DATETIME) from " + o.EB_TABLENAME.Replace("'", "") + @" where EB_TT_APPID in " + insql_text);
                // An empty result means the table has no rows for these apps, so it is left out.
                if (newlastupdate != "")
                {
                    // A table is included when it has never been synced or when its stored time
                    // differs from the server maximum in either direction.
                    if (String.IsNullOrEmpty(o.EB_LASTUPDATE) || Convert.ToDateTime(o.EB_LASTUPDATE) != Convert.ToDateTime(newlastupdate))
                    {
                        // EB_MAXTIME carries the server maximum to the second; RefreshLocalData
                        // writes it back as the table's new EB_LASTUPDATE.
                        New_TS_li.Add(new TableStatus() { EB_TABLENAME = o.EB_TABLENAME, EB_LASTUPDATE = o.EB_LASTUPDATE, EB_MAXTIME = Convert.ToDateTime(newlastupdate).ToString("yyyy-MM-dd HH:mm:ss") });
                    }
                }
            });



            //更新本地表数据
            List<DownData> data_li = new List<DownData>();
            New_TS_li.ForEach(delegate(TableStatus o)
            {
                // Using >= re-sends rows stamped exactly at the last sync time. Tables that have
                // never been synced use a fixed early floor date.
                data_li.Add(new DownData() { EB_TABLENAME = o.EB_TABLENAME, EB_MAXTIME = o.EB_MAXTIME, data = ds.GetDynamicList("select * from " + o.EB_TABLENAME +
                    @" where EB_LASTMODIFY_DATETIME >= " + (String.IsNullOrEmpty(o.EB_LASTUPDATE) ? SqlParse.SqlParse.ToDateTime("1980-01-01") : SqlParse.SqlParse.ToDateTime(o.EB_LASTUPDATE)) + " and EB_TT_APPID in " + insql_text) });
            });
            return data_li;

        }

        //刷新本地表数据
        public static void RefreshLocalData(string user, string key, string logpath, string url = null)
        {
            try
            {
                using (DataAccess ds = new DataAccess())
                {

                    List<TableStatus> TS_li = ds.GetTable("select * from EB_TABLE_UPDATE").ToList<TableStatus>();
                    // When url is null, cloudpost falls back to TTCloudUrl.
                    List<DownData> downloads = cloudpost<List<DownData>>(TS_li, user, key, url);
                    downloads.ForEach(delegate(DownData o)
                    {
                        D2DTransfer tf = new D2DTransfer();
                        tf.Table = o.EB_TABLENAME;

                        // The callback adds one more statement that stamps EB_TABLE_UPDATE with
                        // this table's EB_MAXTIME, and it is handed to Transfer together with the
                        // rows.
                        tf.Transfer(o.data, ds, null, null,
                            (List<tablefield> tb_field) =>
                            {
                                return new List<TransParams>() { new TransParams("update EB_TABLE_UPDATE set EB_LASTUPDATE = " + SqlParse.SqlParse.ToDateTime(o.EB_MAXTIME) + " where EB_TABLENAME = " + SqlParse.SqlParse.ToText(o.EB_TABLENAME), null) };
                            });
                    });
                }

            }
            catch (Exception ex)
            {
                // Any failure, including an error returned by the cloud, stops the remaining
                // tables and is only logged; the caller gets no exception.
                common.WriteLog(logpath, "RefreshLocalData", ex.Message);
            }
        }

        //云端访问帮助方法
        public static T cloudpost<T>(object postdata, string user, string key, string url = null)
        {
            //组装请求
            CloudRequest request = new CloudRequest() { crc = "", user = user, data = common.Encrypt(Transform.ObjectToJsonString(postdata), key) };

            // Only data is encrypted. The user goes unencrypted, and crc is sent empty.
            string strdata = Transform.ObjectToJsonString(request);
            if (url == null)
            {
                if (TTCloudUrl != "")
                {
                    url = TTCloudUrl;
                }
            }

            string resstr = common.webpost(strdata, url);
            CloudResponse response = Transform.JsonToObject<CloudResponse>(resstr);
            // An errcode of "0" means success, and the decrypted data is parsed as T; any other
            // code throws with errmsg as the message.
            if (response.errcode == "0")
            {
                string resdecrypt = common.Decrypt(response.data, key);
                return Transform.JsonToObject<T>(resdecrypt);
            }
            else
            {
                throw new Exception(response.errmsg);
            }
        }



    }
}
