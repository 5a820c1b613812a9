/*
 * Exercises cloud synchronisation end to end. The server-side tests load the API user list and
 * check key lookup and changed-row selection. A loopback HttpListener plays the cloud endpoint: it
 * looks up the user's key, decrypts the request and answers with an encrypted GetServerData reply.
 * The client test uses that endpoint for RefreshLocalData, which pulls rows into local tables and
 * logs failures. The remaining tests cover the API reply cache, the CRM log pool and the socket
 * request/reply API. SeedServer and the static Cloud.UserList are shared by several tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Threading;
using EB_CORE.Transform;
using Xunit;

namespace MibeLix.Tests
{
    public class CloudTests
    {
        /// <summary>
        /// Binding to port 0 makes the OS choose a free loopback port; the listener is stopped so
        /// the caller can bind that port itself.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Seeds two users, u1 with apps A and B and u2 with app C, whose third column differs (0
        /// and 1), plus four items; items 1 and 4 belong to A, 2 to B and 3 to C.
        /// </summary>
        static void SeedServer(DataAccess ds)
        {
            ds.RunQuery("create table if not exists T_CLOUD_ITEM(ID varchar(10) primary key, NAME varchar(20), EB_TT_APPID varchar(10), EB_LASTMODIFY_DATETIME datetime)");
            foreach (var t in new[] { "eb_app_user", "EB_APP_INFO", "T_CLOUD_ITEM" })
                ds.RunQuery("delete from " + t);
            ds.RunQuery("insert into eb_app_user values('u1','k1',0),('u2','k2',1)");
            ds.RunQuery("insert into EB_APP_INFO(EB_USER_ID,EB_TT_APPID)values('u1','A'),('u1','B'),('u2','C')");
            ds.RunQuery("insert into T_CLOUD_ITEM values('1','one','A','2024-01-01 08:00:00'),('2','two','B','2024-02-01 08:00:00'),('3','three','C','2024-03-01 08:00:00'),('4','four','A','2024-01-10 08:00:00')");
        }

        [Fact]
        public void ServerSideUsersKeysAndChangedRows()
        {
            var ds = new DataAccess();
            SeedServer(ds);
            // A stale list holding only u2 lets the loop below tell when the refresh has replaced
            // it, by waiting up to 100 × 50 ms for u1 to appear.
            Cloud.UserList = new List<CloudUser> { new CloudUser { EB_USER_ID = "u2", EB_USER_KEY = "old" } };
            Cloud.RefreshUserListData();
            for (int i = 0; i < 100 && !Cloud.UserList.Any(o => o.EB_USER_ID == "u1"); i++)
                Thread.Sleep(50);
            // After the refresh only u1 is listed, with apps A and B, so u2 (third column 1) is
            // left out and its key lookup throws.
            Assert.Equal(new[] { "u1" }, Cloud.UserList.Select(o => o.EB_USER_ID));
            Assert.Equal(new[] { "A", "B" }, Cloud.UserList[0].APPS_LI.Select(o => o.EB_TT_APPID));
            Assert.Equal("k1", Cloud.GetKeyByUser("u1"));
            Assert.Equal("API用户不存在", Assert.Throws<Exception>(() => Cloud.GetKeyByUser("u2")).Message);

            // GetServerData is given the current user through the logical call context, as the
            // HTTP handler below also does per request.
            CallContext.LogicalSetData("user", "u1");
            // Worked case: u1 owns apps A and B, so items 1, 2 and 4 qualify; with last update
            // 2024-01-15 only item 2 (Feb 1) is newer, and EB_MAXTIME is its time. The name with
            // ";drop" produces no entry, so Single finds one.
            var down = Cloud.GetServerData(new List<TableStatus>
            {
                new TableStatus { EB_TABLENAME = "T_CLOUD_ITEM", EB_LASTUPDATE = "2024-01-15 00:00:00" },
                new TableStatus { EB_TABLENAME = "T_CLOUD_ITEM;drop" },
            });
            var item = down.Single();
            Assert.Equal("2024-02-01 08:00:00", item.EB_MAXTIME);
            Assert.Equal(new[] { "2" }, item.data.Select(o => o["ID"].ToString()));
            // Passing back the returned max time yields nothing, so only strictly newer rows are
            // sent.
            Assert.Empty(Cloud.GetServerData(new List<TableStatus> { new TableStatus { EB_TABLENAME = "T_CLOUD_ITEM", EB_LASTUPDATE = "2024-02-01 08:00:00" } }));
            // 空的最后更新时间：全部下载
            Assert.Equal(new[] { "1", "2", "4" }, Cloud.GetServerData(new List<TableStatus> { new TableStatus { EB_TABLENAME = "T_CLOUD_ITEM", EB_LASTUPDATE = "" } }).Single().data.Select(o => o["ID"].ToString()).OrderBy(o => o));

            // 用户列表加载失败时报错而不是一直等待
            ds.RunQuery("rename table eb_app_user to eb_app_user_off");
            // With the user table renamed and UserList cleared, the lookup must fail with an error
            // instead of waiting; the finally restores the table so later tests still find it.
            try
            {
                Cloud.UserList = null;
                Assert.Equal("API用户列表加载失败", Assert.Throws<Exception>(() => Cloud.GetKeyByUser("u1")).Message);
            }
            finally
            {
                ds.RunQuery("rename table eb_app_user_off to eb_app_user");
            }
        }

        /// <summary>
        /// The cloud side as a site runs it: decrypts the request with the user's key, answers with GetServerData.
        /// </summary>
        static string StartCloudServer()
        {
            SeedServer(DBHelper.dataaccess);
            int port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                // Serves one request at a time forever on a background thread, so it ends with the
                // test process. Every reply is JSON: errcode 0 with encrypted data, or errcode 1
                // with the exception message.
                while (true)
                {
                    var ctx = listener.GetContext();
                    var res = new CloudResponse { errcode = "0" };
                    try
                    {
                        var req = new StreamReader(ctx.Request.InputStream).ReadToEnd().JsonToObject<CloudRequest>();
                        // The key lookup runs before decryption, so an unknown user such as u2
                        // fails here and the client receives that message.
                        string key = Cloud.GetKeyByUser(req.user);
                        CallContext.LogicalSetData("user", req.user);
                        var ts = common.Decrypt(req.data, key).JsonToObject<List<TableStatus>>();
                        res.data = common.Encrypt(Cloud.GetServerData(ts).ObjectToJsonString(), key);
                    }
                    catch (Exception e)
                    {
                        res.errcode = "1";
                        res.errmsg = e.Message;
                    }
                    var bytes = Encoding.UTF8.GetBytes(res.ObjectToJsonString());
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return "http://127.0.0.1:" + port + "/";
        }

        [Fact]
        public void ClientDownloadsChangedRowsFromTheCloudOverEncryptedPosts()
        {
            var ds = new DataAccess();
            ds.RunQuery("drop database if exists mibelix_cloud");
            ds.RunQuery("create database mibelix_cloud");
            foreach (var t in new[] { "eb_app_user", "EB_APP_INFO" })
                ds.RunQuery("create table mibelix_cloud." + t + " like " + t);
            // WebHost.Run receives the start routine and the mibelix_cloud database, prepared with
            // tables copied from the user tables' structure; the URL it returns is the endpoint
            // the client posts to.
            string url = WebHost.Run(StartCloudServer, "mibelix_cloud");

            ds.RunQuery("create table if not exists T_CLOUD_ITEM(ID varchar(10) primary key, NAME varchar(20), EB_TT_APPID varchar(10), EB_LASTMODIFY_DATETIME datetime)");
            ds.RunQuery("delete from T_CLOUD_ITEM");
            // Item 1 starts stale and the stored last update is null, so the first refresh
            // downloads every row u1 may see (1, 2, 4) and overwrites item 1 by key.
            ds.RunQuery("insert into T_CLOUD_ITEM values('1','stale','A','2023-01-01')");
            ds.RunQuery("delete from EB_TABLE_UPDATE");
            ds.RunQuery("insert into EB_TABLE_UPDATE values('T_CLOUD_ITEM',null)");
            string logs = Path.Combine(Path.GetTempPath(), "mibelix_cloud_" + Guid.NewGuid().ToString("N"));

            Cloud.RefreshLocalData("u1", "k1", logs, url);
            Assert.Equal("1:one,2:two,4:four", ds.GetStringValue("select group_concat(concat(ID,':',NAME) order by ID) from T_CLOUD_ITEM"));
            // The stored last update becomes the newest downloaded time, Feb 1.
            Assert.Equal("2024-02-01", ds.GetStringValue("select date_format(EB_LASTUPDATE,'%Y-%m-%d') from EB_TABLE_UPDATE"));
            // 云端没有变化时不再下载
            ds.RunQuery("update T_CLOUD_ITEM set NAME = 'local' where ID = '4'");
            Cloud.RefreshLocalData("u1", "k1", logs, url);
            Assert.Equal("local", ds.GetStringValue("select NAME from T_CLOUD_ITEM where ID = '4'"));
            Assert.False(Directory.Exists(logs));

            // A wrong key and the excluded user u2 each add one non-empty line to
            // RefreshLocalData.log instead of throwing.
            Cloud.RefreshLocalData("u1", "wrong", logs, url);
            Cloud.RefreshLocalData("u2", "k2", logs, url);
            string log = File.ReadAllText(Path.Combine(logs, "RefreshLocalData.log"));
            Assert.Equal(2, log.Split('\n').Count(o => o.Trim() != ""));
            Assert.Contains("API用户不存在", log);
        }

        [Fact]
        public void ApiReplyCacheKeepsEntriesForSixtySeconds()
        {
            // The seeded entry is 61 seconds old and is no longer returned. Lookups match user,
            // crc and request data together, and any miss returns an empty string.
            CloudApi.ApiCacheList.Clear();
            CloudApi.ApiCacheList.Add(new ApiCache { user = "u", crc = "old", reqdata = "q", resdata = "r0", reqtime = DateTime.Now.AddSeconds(-61) });
            CloudApi.AddDataByCrc("u", "c1", "q", "r1");
            Assert.Equal("r1", CloudApi.GetDataByCrc("u", "c1", "q"));
            Assert.Equal("", CloudApi.GetDataByCrc("u", "c1", "other"));
            Assert.Equal("", CloudApi.GetDataByCrc("u", "old", "q"));
            // 多个请求同时缓存和读取
            System.Threading.Tasks.Parallel.For(0, 3000, i =>
            {
                // 3000 parallel adds and reads under distinct users check that each reader gets
                // its own reply while the list is being written concurrently.
                CloudApi.AddDataByCrc("p" + i, "c", "q", "r" + i);
                Assert.Equal("r" + i, CloudApi.GetDataByCrc("p" + i, "c", "q"));
            });
        }

        [Fact]
        public void LogPoolWritesQueuedLogsToTheDatabase()
        {
            var ds = new DataAccess();
            ds.RunQuery("delete from EB_CRM_LOG");
            // RunLogPool writes the queued entries through the DataAccess it is given.
            CloudApi.AddLogPool(new CRMLogInfo { EB_USER = "u1", EB_METHOD = "m1", EB_STATUS = "1" });
            CloudApi.RunLogPool(ds);
            Assert.Equal("u1:m1", ds.GetStringValue("select concat(EB_USER,':',EB_METHOD) from EB_CRM_LOG"));

            CloudApi.AddLogPool(new CRMLogInfo { EB_USER = "u2", EB_METHOD = "m2" });
            CloudApi.AddLogPool(new CRMLogInfo { EB_USER = "u3", EB_METHOD = "m3" });
            // LogTask does the same in the background, so the test polls up to 100 × 50 ms for
            // three rows and then expects the queue to be empty.
            CloudApi.LogTask();
            for (int i = 0; i < 100 && ds.GetStringValue("select count(*) from EB_CRM_LOG") != "3"; i++)
                Thread.Sleep(50);
            Assert.Equal("3", ds.GetStringValue("select count(*) from EB_CRM_LOG"));
            Assert.Empty(CloudApi.LogList);
        }

        [Fact]
        public void SocketApiExchangesARequestAndItsReply()
        {
            int port = FreePort();
            // Listen blocks, so it runs on a background thread. Send is retried on
            // SocketException, up to 50 × 100 ms, until the listener accepts.
            new Thread(() => SocketApi.Listen(port, req => "pong:" + req)) { IsBackground = true }.Start();
            string reply = null;
            for (int i = 0; i < 50 && reply == null; i++)
            {
                try { reply = SocketApi.Send("127.0.0.1", port, "ping 你好"); }
                catch (SocketException) { Thread.Sleep(100); }
            }
            Assert.Equal("pong:ping 你好", reply);

            // 分段到达的请求读到对方关闭发送为止
            using (var client = new TcpClient("127.0.0.1", port))
            {
                // Sends 5 + 1019 = 1024 bytes in two writes 300 ms apart, then half-closes. The
                // full echo shows the server kept reading until the client's send side closed, not
                // just the first chunk.
                var stream = client.GetStream();
                var head = Encoding.UTF8.GetBytes("ping ");
                stream.Write(head, 0, head.Length);
                Thread.Sleep(300);
                var tail = Encoding.UTF8.GetBytes(new string('x', 1019));
                stream.Write(tail, 0, tail.Length);
                client.Client.Shutdown(SocketShutdown.Send);
                Assert.Equal("pong:ping " + new string('x', 1019), new StreamReader(stream).ReadToEnd());
            }

            // 处理失败的请求不影响后续请求
            int port2 = FreePort();
            // For "bad" the handler throws, since Substring(5) is past the end of a
            // three-character string. The listener still replies with an empty string and serves
            // the next connection.
            new Thread(() => SocketApi.Listen(port2, req => req == "bad" ? req.Substring(5) : "ok:" + req)) { IsBackground = true }.Start();
            string first = null;
            for (int i = 0; i < 50 && first == null; i++)
            {
                try { first = SocketApi.Send("127.0.0.1", port2, "bad"); }
                catch (SocketException) { Thread.Sleep(100); }
            }
            Assert.Equal("", first);
            Assert.Equal("ok:good", SocketApi.Send("127.0.0.1", port2, "good"));
        }
    }
}
