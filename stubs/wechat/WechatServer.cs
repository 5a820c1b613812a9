// Local replacement of the WeChat public-account API (https://api.weixin.qq.com/...) and of the
// red-packet payment endpoint (mmpaymkttransfers/sendredpack), for running MibeLix's WSCommon/WS here.
// It answers only the paths WSCommon calls, on 127.0.0.1, from its own in-memory state: it issues and
// checks access tokens per appid/secret, stores what is created (menu, groups, followers' remarks,
// service accounts, materials and uploads, templates, stores, cards and codes, QR tickets, short links),
// records the messages it is asked to send and answers reads, lists, counts and statistics from that.
// Store categories and card colours come from lists that the caller of this server fills.
// The payment endpoint is a billing stand-in: it checks the request's signature and pays nothing
// unless the caller of this server has set PayRedPacks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace WechatStub
{
    public class WechatServer : IDisposable
    {
        class ApiError : Exception
        {
            public readonly int Code;
            public ApiError(int code, string msg) : base(msg) { Code = code; }
        }

        class Media
        {
            public string Id, Type, Name, Url, Title, Description;
            public byte[] Data;
            public JArray News;
            public bool Permanent;
            public DateTime Created = DateTime.Now;
        }

        class Account
        {
            public string Secret;
            public JToken Menu;
            public int NextGroup = 100;
            public readonly Dictionary<int, string> Groups = new Dictionary<int, string> { { 0, "未分组" }, { 1, "黑名单" }, { 2, "星标组" } };
            public readonly Dictionary<string, JObject> Followers = new Dictionary<string, JObject>();
            public readonly Dictionary<string, JObject> Kf = new Dictionary<string, JObject>();
            public readonly Dictionary<string, Media> Media = new Dictionary<string, Media>();
            public readonly Dictionary<string, JObject> Messages = new Dictionary<string, JObject>();
            public JObject Industry;
            public readonly Dictionary<string, JObject> Templates = new Dictionary<string, JObject>();
            public readonly Dictionary<string, JObject> Tickets = new Dictionary<string, JObject>();
            public readonly Dictionary<string, JObject> Pois = new Dictionary<string, JObject>();
            public readonly Dictionary<string, JObject> Cards = new Dictionary<string, JObject>();
            public readonly Dictionary<string, JObject> Codes = new Dictionary<string, JObject>();
            public readonly Dictionary<string, JObject> Rules = new Dictionary<string, JObject>();
            public readonly Dictionary<string, JObject> Forms = new Dictionary<string, JObject>();
            public readonly Dictionary<string, JObject> FilledForms = new Dictionary<string, JObject>();
            public readonly List<Tuple<DateTime, string>> Events = new List<Tuple<DateTime, string>>();
        }

        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        readonly Dictionary<string, Tuple<Account, DateTime>> tokens = new Dictionary<string, Tuple<Account, DateTime>>();
        readonly Dictionary<string, string> merchants = new Dictionary<string, string>();
        readonly JArray categories = new JArray(), colors = new JArray();
        long seq = 1000;

        /// <summary>
        /// Base address, ending in "/".
        /// </summary>
        public string Address { get; private set; }

        /// <summary>
        /// Red packets are paid only while this is set (by the caller of this server, never by a request).
        /// </summary>
        public bool PayRedPacks { get; set; }

        public WechatServer(int port)
        {
            Address = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Address);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try { var ctx = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Handle(ctx)); }
                    catch (HttpListenerException) { }
                    catch (ObjectDisposedException) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        public void AddAccount(string appid, string secret)
        {
            lock (this) accounts[appid] = new Account { Secret = secret };
        }

        public void AddMerchant(string mchId, string key)
        {
            lock (this) merchants[mchId] = key;
        }

        /// <summary>
        /// A store category, as getwxcategory lists it ("美食,江浙菜").
        /// </summary>
        public void AddCategory(string text)
        {
            lock (this) categories.Add(text);
        }

        /// <summary>
        /// A card colour, as getcolors lists it.
        /// </summary>
        public void AddColor(string name, string value)
        {
            lock (this) colors.Add(new JObject { { "name", name }, { "value", value } });
        }

        /// <summary>
        /// A user follows the account.
        /// </summary>
        public void AddFollower(string appid, string openid, string nickname, DateTime subscribed)
        {
            lock (this)
            {
                accounts[appid].Followers[openid] = new JObject { { "openid", openid }, { "nickname", nickname }, { "remark", "" }, { "groupid", 0 }, { "subscribe_time", Unix(subscribed) } };
                accounts[appid].Events.Add(Tuple.Create(subscribed, "user"));
            }
        }

        /// <summary>
        /// A user takes a card code into their card bag.
        /// </summary>
        public void ReceiveCard(string appid, string openid, string cardId, string code)
        {
            lock (this) accounts[appid].Codes[code] = new JObject { { "card_id", cardId }, { "code", code }, { "openid", openid }, { "status", "NORMAL" } };
        }

        /// <summary>
        /// A user fills the card's activation form; returns the activate_ticket WeChat hands the merchant.
        /// </summary>
        public string FillActivateForm(string appid, string openid, JObject fields)
        {
            lock (this)
            {
                string ticket = "at" + ++seq;
                accounts[appid].FilledForms[ticket] = new JObject { { "openid", openid }, { "info", new JObject { { "common_field_list", new JArray(fields.Properties().Select(p => new JObject { { "name", p.Name }, { "value", p.Value } })) } } } };
                return ticket;
            }
        }

        /// <summary>
        /// What the account was asked to send under the message id (kind, touser, content).
        /// </summary>
        public JObject SentMessage(string appid, string msgId)
        {
            lock (this) return (JObject)accounts[appid].Messages[msgId].DeepClone();
        }

        static long Unix(DateTime t)
        {
            return (long)(t.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        static JObject Ok(JObject o = null)
        {
            var r = new JObject { { "errcode", 0 }, { "errmsg", "ok" } };
            if (o != null)
                r.Merge(o);
            return r;
        }

        static void Must(bool ok, int code, string msg)
        {
            if (!ok)
                throw new ApiError(code, msg);
        }

        void Handle(HttpListenerContext ctx)
        {
            object reply;
            string path = ctx.Request.Url.AbsolutePath.Trim('/');
            var q = ctx.Request.QueryString;
            var body = new MemoryStream();
            ctx.Request.InputStream.CopyTo(body);
            try
            {
                lock (this)
                {
                    if (path == "cgi-bin/token")
                        reply = Token(q["appid"], q["secret"]);
                    else if (path == "mmpaymkttransfers/sendredpack")
                        reply = RedPack(Encoding.UTF8.GetString(body.ToArray()));
                    else
                    {
                        Tuple<Account, DateTime> t;
                        Must(q["access_token"] != null && tokens.TryGetValue(q["access_token"], out t) && t.Item2 > DateTime.Now, 40001, "invalid credential, access_token is invalid or not latest");
                        var acc = tokens[q["access_token"]].Item1;
                        acc.Events.Add(Tuple.Create(DateTime.Now, "interface"));
                        reply = Api(acc, path, q, body.ToArray(), ctx.Request.ContentType ?? "");
                    }
                }
            }
            catch (ApiError e)
            {
                reply = new JObject { { "errcode", e.Code }, { "errmsg", e.Message } };
            }
            catch (Exception e)
            {
                reply = new JObject { { "errcode", 47001 }, { "errmsg", "data format error: " + e.Message } };
            }
            var bytes = reply as byte[] ?? Encoding.UTF8.GetBytes(reply.ToString());
            ctx.Response.ContentType = reply is byte[] ? "application/octet-stream" : reply is string ? "text/xml; charset=utf-8" : "application/json; charset=utf-8";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        JObject Token(string appid, string secret)
        {
            Account acc;
            Must(appid != null && accounts.TryGetValue(appid, out acc), 40013, "invalid appid");
            Must(accounts[appid].Secret == secret, 40125, "invalid appsecret");
            string token = Guid.NewGuid().ToString("N");
            // Each token request here adds a new token and leaves the earlier ones valid for their
            // full 7200 s. WeChat instead lets the previously issued access_token lapse shortly
            // after a new one is fetched.
            tokens[token] = Tuple.Create(accounts[appid], DateTime.Now.AddSeconds(7200));
            return new JObject { { "access_token", token }, { "expires_in", 7200 } };
        }

        /// <summary>
        /// multipart/form-data: the part named "media" (file) and any other fields.
        /// </summary>
        static Dictionary<string, Tuple<string, byte[]>> Multipart(byte[] body, string contentType)
        {
            var parts = new Dictionary<string, Tuple<string, byte[]>>();
            string boundary = "--" + contentType.Split(new[] { "boundary=" }, StringSplitOptions.None).Last().Trim('"');
            var latin = Encoding.GetEncoding("ISO-8859-1");
            foreach (var chunk in latin.GetString(body).Split(new[] { boundary }, StringSplitOptions.None))
            {
                int headEnd = chunk.IndexOf("\r\n\r\n");
                if (headEnd < 0)
                    continue;
                string head = Encoding.UTF8.GetString(latin.GetBytes(chunk.Substring(0, headEnd)));
                string content = chunk.Substring(headEnd + 4);
                if (content.EndsWith("\r\n"))
                    content = content.Substring(0, content.Length - 2);
                string name = Between(head, "name=\"", "\""), file = Between(head, "filename=\"", "\"");
                parts[name] = Tuple.Create(file, latin.GetBytes(content));
            }
            return parts;
        }

        static string Between(string s, string from, string to)
        {
            int i = s.IndexOf(from);
            return i < 0 ? null : s.Substring(i + from.Length, s.IndexOf(to, i + from.Length) - i - from.Length);
        }

        Media Upload(Account acc, byte[] body, string contentType, string type, bool permanent)
        {
            var parts = Multipart(body, contentType);
            Must(parts.ContainsKey("media") && parts["media"].Item2.Length > 0, 41005, "media data missing");
            var m = new Media { Id = "m" + ++seq, Type = type, Name = parts["media"].Item1, Data = parts["media"].Item2, Permanent = permanent };
            m.Url = Address + "media/" + m.Id;
            if (parts.ContainsKey("description"))
            {
                var d = JObject.Parse(Encoding.UTF8.GetString(parts["description"].Item2));
                m.Title = (string)d["title"];
                m.Description = (string)d["introduction"];
            }
            acc.Media[m.Id] = m;
            return m;
        }

        static JObject Follower(Account acc, string openid)
        {
            Must(openid != null && acc.Followers.ContainsKey(openid), 40003, "invalid openid");
            return acc.Followers[openid];
        }

        static JObject Find(Dictionary<string, JObject> store, string id, int code, string what)
        {
            Must(id != null && store.ContainsKey(id), code, "invalid " + what);
            return store[id];
        }

        JObject Message(Account acc, string kind, JObject req, IEnumerable<string> to)
        {
            string type = (string)req["msgtype"];
            Must(type != null && req[type] != null, 43004, "invalid msgtype");
            var mediaId = (string)req[type]["media_id"];
            Must(mediaId == null || acc.Media.ContainsKey(mediaId), 40007, "invalid media_id");
            string id = (++seq).ToString();
            // Messages are only recorded, never delivered, and get status SEND_SUCCESS at once. On
            // WeChat a mass send is processed asynchronously, and its final status is known only
            // later.
            acc.Messages[id] = new JObject { { "msg_id", id }, { "kind", kind }, { "msgtype", type }, { "touser", new JArray(to) }, { "content", req[type] }, { "status", "SEND_SUCCESS" }, { "time", Unix(DateTime.Now) }, { "worker", req["customservice"]?["kf_account"] } };
            acc.Events.Add(Tuple.Create(DateTime.Now, type == "mpnews" ? "article" : "message"));
            return acc.Messages[id];
        }

        object Api(Account acc, string path, System.Collections.Specialized.NameValueCollection q, byte[] body, string contentType)
        {
            JObject req = contentType.StartsWith("multipart") || body.Length == 0 ? new JObject() : JObject.Parse(Encoding.UTF8.GetString(body));
            switch (path)
            {
                // 自定义菜单
                case "cgi-bin/menu/create":
                    acc.Menu = req;
                    return Ok();
                case "cgi-bin/menu/get":
                    return new JObject { { "menu", acc.Menu } };
                case "cgi-bin/menu/delete":
                    acc.Menu = null;
                    return Ok();
                case "cgi-bin/get_current_selfmenu_info":
                    return new JObject { { "is_menu_open", acc.Menu == null ? 0 : 1 }, { "selfmenu_info", acc.Menu } };

                // 分组与用户
                case "cgi-bin/groups/create":
                    {
                        int id = acc.NextGroup++;
                        acc.Groups[id] = (string)req["group"]["name"];
                        return new JObject { { "group", new JObject { { "id", id }, { "name", acc.Groups[id] } } } };
                    }
                case "cgi-bin/groups/get":
                    return new JObject { { "groups", new JArray(acc.Groups.Select(g => new JObject { { "id", g.Key }, { "name", g.Value }, { "count", acc.Followers.Values.Count(f => (int)f["groupid"] == g.Key) } })) } };
                case "cgi-bin/groups/getid":
                    return new JObject { { "groupid", Follower(acc, (string)req["openid"])["groupid"] } };
                case "cgi-bin/groups/update":
                    Must(acc.Groups.ContainsKey((int)req["group"]["id"]), 40050, "invalid group id");
                    acc.Groups[(int)req["group"]["id"]] = (string)req["group"]["name"];
                    return Ok();
                case "cgi-bin/groups/members/update":
                case "cgi-bin/groups/members/batchupdate":
                    {
                        int to = (int)req["to_groupid"];
                        Must(acc.Groups.ContainsKey(to), 40050, "invalid group id");
                        var users = req["openid_list"] != null ? req["openid_list"].Select(o => (string)o).ToList() : new List<string> { (string)req["openid"] };
                        users.ForEach(u => Follower(acc, u)["groupid"] = to);
                        return Ok();
                    }
                case "cgi-bin/groups/delete":
                    {
                        int id = (int)req["group"]["id"];
                        Must(id > 2 && acc.Groups.Remove(id), 40050, "invalid group id");
                        acc.Followers.Values.Where(f => (int)f["groupid"] == id).ToList().ForEach(f => f["groupid"] = 0);
                        return Ok();
                    }
                case "cgi-bin/user/info/updateremark":
                    Follower(acc, (string)req["openid"])["remark"] = req["remark"];
                    return Ok();
                case "cgi-bin/user/info":
                    {
                        var u = (JObject)Follower(acc, q["openid"]).DeepClone();
                        // subscribe is always 1 here, and language just echoes the lang parameter.
                        // WeChat reports the follower's own language and gives subscribe 0 for a
                        // user who has unfollowed.
                        u["subscribe"] = 1;
                        u["language"] = q["lang"] ?? "zh_CN";
                        return u;
                    }
                case "cgi-bin/user/info/batchget":
                    return new JObject { { "user_info_list", new JArray(req["user_list"].Select(o => { var u = (JObject)Follower(acc, (string)o["openid"]).DeepClone(); u["subscribe"] = 1; u["language"] = o["lang"]; return u; })) } };
                case "cgi-bin/user/get":
                    {
                        var all = acc.Followers.Keys.OrderBy(o => o, StringComparer.Ordinal).ToList();
                        var page = all.SkipWhile(o => q["next_openid"] != null && string.CompareOrdinal(o, q["next_openid"]) <= 0).Take(10000).ToList();
                        return new JObject { { "total", all.Count }, { "count", page.Count }, { "data", new JObject { { "openid", new JArray(page) } } }, { "next_openid", page.LastOrDefault() ?? "" } };
                    }

                // 客服
                case "customservice/kfaccount/add":
                    {
                        string account = (string)req["kf_account"];
                        Must(account != null && account.Contains("@"), 65400, "invalid kf_account");
                        Must(!acc.Kf.ContainsKey(account), 65406, "kf_account exsited");
                        acc.Kf[account] = new JObject { { "kf_account", account }, { "kf_nick", req["nickname"] }, { "kf_id", ++seq }, { "kf_headimgurl", "" } };
                        return Ok();
                    }
                case "customservice/kfaccount/update":
                    Find(acc.Kf, (string)req["kf_account"], 65401, "kf_account")["kf_nick"] = req["nickname"];
                    return Ok();
                case "customservice/kfaccount/inviteworker":
                    {
                        var kf = Find(acc.Kf, (string)req["kf_account"], 65401, "kf_account");
                        kf["kf_wx"] = req["invite_wx"];
                        // The invitation counts as accepted at once here. On WeChat the invite
                        // stays pending until the invited user accepts it.
                        kf["invite_status"] = "accepted";
                        return Ok();
                    }
                case "customservice/kfaccount/del":
                    Must(q["kf_account"] != null && acc.Kf.Remove(q["kf_account"]), 65401, "invalid kf_account");
                    return Ok();
                case "customservice/kfaccount/uploadheadimg":
                    {
                        var kf = Find(acc.Kf, q["kf_account"], 65401, "kf_account");
                        kf["kf_headimgurl"] = Upload(acc, body, contentType, "image", false).Url;
                        return Ok();
                    }
                case "cgi-bin/customservice/getkflist":
                    return new JObject { { "kf_list", new JArray(acc.Kf.Values) } };
                case "cgi-bin/customservice/getonlinekflist":
                    // Every service account with a kf_wx is listed as online, with status 1 and no
                    // accepted cases. WeChat lists only the accounts that are actually logged in,
                    // with their real session counts.
                    return new JObject { { "kf_online_list", new JArray(acc.Kf.Values.Where(k => k["kf_wx"] != null).Select(k => new JObject { { "kf_account", k["kf_account"] }, { "status", 1 }, { "kf_id", k["kf_id"] }, { "accepted_case", 0 } })) } };
                case "customservice/msgrecord/getmsglist":
                    {
                        long from = (long)req["starttime"], to = (long)req["endtime"];
                        int start = (int)req["msgid"], number = Math.Min((int)req["number"], 10000);
                        // Only custom messages sent through this stub are returned, all with
                        // opercode 2002. WeChat's record also holds the messages users send and
                        // other operation codes.
                        var records = acc.Messages.Values.Where(m => (string)m["kind"] == "custom" && (long)m["time"] >= from && (long)m["time"] <= to)
                            .Skip(start - 1).Take(number).Select(m => new JObject { { "openid", m["touser"][0] }, { "opercode", 2002 }, { "text", m["content"].ToString(Newtonsoft.Json.Formatting.None) }, { "time", m["time"] }, { "worker", m["worker"] } }).ToList();
                        return new JObject { { "recordlist", new JArray(records) }, { "number", records.Count }, { "msgid", start + records.Count } };
                    }

                // 消息
                case "cgi-bin/message/custom/send":
                    Follower(acc, (string)req["touser"]);
                    Message(acc, "custom", req, new[] { (string)req["touser"] });
                    return Ok();
                case "cgi-bin/media/uploadimg":
                    return new JObject { { "url", Upload(acc, body, contentType, "image", false).Url } };
                case "cgi-bin/media/uploadnews":
                case "cgi-bin/material/add_news":
                    {
                        var m = new Media { Id = "m" + ++seq, Type = "news", News = (JArray)req["articles"], Permanent = path.Contains("material") };
                        Must(m.News != null && m.News.Count > 0, 40003, "invalid articles");
                        acc.Media[m.Id] = m;
                        return m.Permanent ? new JObject { { "media_id", m.Id } } : new JObject { { "type", "news" }, { "media_id", m.Id }, { "created_at", Unix(m.Created) } };
                    }
                case "cgi-bin/message/mass/sendall":
                    {
                        bool all = (bool?)req["filter"]?["is_to_all"] ?? false;
                        int group = (int?)req["filter"]?["group_id"] ?? 0;
                        var m = Message(acc, "mass", req, acc.Followers.Values.Where(f => all || (int)f["groupid"] == group).Select(f => (string)f["openid"]));
                        return Ok(new JObject { { "errmsg", "send job submission success" }, { "msg_id", m["msg_id"] }, { "msg_data_id", m["msg_id"] } });
                    }
                case "cgi-bin/message/mass/send":
                    {
                        var to = req["touser"].Select(o => (string)o).ToList();
                        to.ForEach(o => Follower(acc, o));
                        return Ok(new JObject { { "errmsg", "send job submission success" }, { "msg_id", Message(acc, "mass", req, to)["msg_id"] } });
                    }
                case "cgi-bin/message/mass/preview":
                    Follower(acc, (string)req["touser"]);
                    return Ok(new JObject { { "msg_id", Message(acc, "preview", req, new[] { (string)req["touser"] })["msg_id"] } });
                case "cgi-bin/message/mass/delete":
                    Find(acc.Messages, (string)req["msg_id"], 40008, "msg_id")["status"] = "DELETE";
                    return Ok();
                case "cgi-bin/message/mass/get":
                    {
                        var m = Find(acc.Messages, (string)req["msg_id"], 40008, "msg_id");
                        return new JObject { { "msg_id", m["msg_id"] }, { "msg_status", m["status"] } };
                    }

                // 模板消息
                case "cgi-bin/template/api_set_industry":
                    acc.Industry = new JObject { { "primary_industry", new JObject { { "industry_id", req["industry_id1"] } } }, { "secondary_industry", new JObject { { "industry_id", req["industry_id2"] } } } };
                    return Ok();
                case "cgi-bin/template/get_industry":
                    Must(acc.Industry != null, 40102, "industry not set");
                    return acc.Industry;
                case "cgi-bin/template/api_add_template":
                    {
                        string id = "t" + ++seq;
                        // Any template_id_short is accepted and stored as the title. WeChat looks
                        // the short id up in its template library, rejects unknown ones, and gives
                        // the template its own title and content.
                        acc.Templates[id] = new JObject { { "template_id", id }, { "title", req["template_id_short"] } };
                        return Ok(new JObject { { "template_id", id } });
                    }
                case "cgi-bin/template/del_private_template":
                    Must(acc.Templates.Remove((string)req["template_id"] ?? ""), 40037, "invalid template_id");
                    return Ok();
                case "cgi-bin/template/get_all_private_template":
                    return new JObject { { "template_list", new JArray(acc.Templates.Values) } };
                case "cgi-bin/message/template/send":
                    {
                        Find(acc.Templates, (string)req["template_id"], 40037, "template_id");
                        Follower(acc, (string)req["touser"]);
                        Must(req["data"] is JObject, 47003, "argument invalid! data is empty");
                        string id = (++seq).ToString();
                        acc.Messages[id] = new JObject { { "msg_id", id }, { "kind", "template" }, { "touser", new JArray(req["touser"]) }, { "content", req["data"] }, { "status", "SEND_SUCCESS" }, { "time", Unix(DateTime.Now) } };
                        acc.Events.Add(Tuple.Create(DateTime.Now, "message"));
                        return Ok(new JObject { { "msgid", long.Parse(id) } });
                    }

                // 素材
                case "cgi-bin/media/upload":
                    {
                        var m = Upload(acc, body, contentType, q["type"], false);
                        return new JObject { { "type", m.Type }, { "media_id", m.Id }, { "created_at", Unix(m.Created) } };
                    }
                case "cgi-bin/material/add_material":
                    {
                        var m = Upload(acc, body, contentType, q["type"], true);
                        var r = new JObject { { "media_id", m.Id } };
                        if (m.Type == "image")
                            r["url"] = m.Url;
                        return r;
                    }
                case "cgi-bin/media/uploadvideo":
                    {
                        Must(acc.Media.ContainsKey((string)req["media_id"] ?? "") && acc.Media[(string)req["media_id"]].Type == "video", 40007, "invalid media_id");
                        var m = new Media { Id = "m" + ++seq, Type = "mpvideo", Title = (string)req["title"], Description = (string)req["description"], Data = acc.Media[(string)req["media_id"]].Data };
                        acc.Media[m.Id] = m;
                        return new JObject { { "type", "video" }, { "media_id", m.Id }, { "created_at", Unix(m.Created) } };
                    }
                case "cgi-bin/material/get_material":
                    {
                        Media m;
                        Must(acc.Media.TryGetValue((string)req["media_id"] ?? "", out m) && m.Permanent, 40007, "invalid media_id");
                        if (m.Type == "news")
                            return new JObject { { "news_item", m.News } };
                        if (m.Type == "video")
                            return new JObject { { "title", m.Title }, { "description", m.Description }, { "down_url", m.Url } };
                        return m.Data;
                    }
                case "cgi-bin/material/del_material":
                    Must(acc.Media.ContainsKey((string)req["media_id"] ?? "") && acc.Media[(string)req["media_id"]].Permanent && acc.Media.Remove((string)req["media_id"]), 40007, "invalid media_id");
                    return Ok();
                case "cgi-bin/material/update_news":
                    {
                        Media m;
                        Must(acc.Media.TryGetValue((string)req["media_id"] ?? "", out m) && m.Type == "news" && m.Permanent, 40007, "invalid media_id");
                        int index = (int)req["index"];
                        m.News[index] = req["articles"];
                        return Ok();
                    }
                case "cgi-bin/material/get_materialcount":
                    {
                        var p = acc.Media.Values.Where(m => m.Permanent).ToList();
                        return new JObject { { "voice_count", p.Count(m => m.Type == "voice") }, { "video_count", p.Count(m => m.Type == "video") }, { "image_count", p.Count(m => m.Type == "image") }, { "news_count", p.Count(m => m.Type == "news") } };
                    }
                case "cgi-bin/material/batchget_material":
                    {
                        var p = acc.Media.Values.Where(m => m.Permanent && m.Type == (string)req["type"]).ToList();
                        var items = p.Skip((int)req["offset"]).Take((int)req["count"]).Select(m => m.Type == "news"
                            ? new JObject { { "media_id", m.Id }, { "content", new JObject { { "news_item", m.News } } }, { "update_time", Unix(m.Created) } }
                            : new JObject { { "media_id", m.Id }, { "name", m.Name }, { "update_time", Unix(m.Created) }, { "url", m.Url } }).ToList();
                        return new JObject { { "total_count", p.Count }, { "item_count", items.Count }, { "item", new JArray(items) } };
                    }

                // 二维码与短链接
                case "cgi-bin/qrcode/create":
                case "card/qrcode/create":
                    {
                        if (path.StartsWith("card"))
                            Find(acc.Cards, (string)req["action_info"]?["card"]?["card_id"], 40073, "card_id");
                        string ticket = "qr" + ++seq;
                        acc.Tickets[ticket] = new JObject { { "ticket", ticket }, { "expire_seconds", req["expire_seconds"] }, { "url", Address + "q/" + ticket }, { "action_name", req["action_name"] }, { "action_info", req["action_info"] } };
                        return Ok(new JObject { { "ticket", ticket }, { "expire_seconds", req["expire_seconds"] }, { "url", Address + "q/" + ticket } });
                    }
                case "cgi-bin/showqrcode":
                    return Find(acc.Tickets, q["ticket"], 40097, "ticket");
                case "cgi-bin/shorturl":
                    Must((string)req["action"] == "long2short" && req["long_url"] != null, 40097, "invalid args");
                    // Each call returns a new link under Address, and nothing maps it back to
                    // long_url. WeChat's short link redirects to the long one.
                    return Ok(new JObject { { "short_url", Address + "s/" + ++seq } });

                // 门店
                case "cgi-bin/poi/addpoi":
                    {
                        string id = (++seq).ToString();
                        var info = (JObject)req["business"]["base_info"];
                        info["poi_id"] = id;
                        // A new store passes review at once here (available_state 3). WeChat first
                        // puts a new store under review and reports the result later.
                        info["available_state"] = 3;
                        acc.Pois[id] = info;
                        return Ok(new JObject { { "poi_id", id } });
                    }
                case "cgi-bin/poi/getpoi":
                    return Ok(new JObject { { "business", new JObject { { "base_info", Find(acc.Pois, (string)req["poi_id"], 65107, "poi_id") } } } });
                case "cgi-bin/poi/delpoi":
                    Must(acc.Pois.Remove((string)req["poi_id"] ?? ""), 65107, "invalid poi_id");
                    return Ok();
                case "cgi-bin/poi/updatepoi":
                    Find(acc.Pois, (string)req["business"]["base_info"]["poi_id"], 65107, "poi_id").Merge(req["business"]["base_info"]);
                    return Ok();
                case "cgi-bin/poi/getpoilist":
                    return Ok(new JObject { { "business_list", new JArray(acc.Pois.Values.Skip((int)req["begin"]).Take((int)req["limit"]).Select(p => new JObject { { "base_info", p } })) }, { "total_count", acc.Pois.Count } });
                case "cgi-bin/poi/getwxcategory":
                    return new JObject { { "category_list", categories.DeepClone() } };

                // 卡券
                case "card/getcolors":
                    return Ok(new JObject { { "colors", colors.DeepClone() } });
                case "card/create":
                    {
                        string type = ((string)req["card"]["card_type"] ?? "").ToLower();
                        Must(req["card"][type]?["base_info"] != null, 40078, "invalid card type");
                        string id = "c" + ++seq;
                        var card = (JObject)req["card"];
                        card[type]["base_info"]["id"] = id;
                        // A new card is approved at once here. WeChat starts it in
                        // CARD_STATUS_NOT_VERIFY until its review passes.
                        card["status"] = "CARD_STATUS_VERIFY_OK";
                        acc.Cards[id] = card;
                        return Ok(new JObject { { "card_id", id } });
                    }
                case "card/get":
                    return Ok(new JObject { { "card", Find(acc.Cards, (string)req["card_id"], 40073, "card_id") } });
                case "card/batchget":
                    {
                        var status = req["status_list"]?.Select(o => (string)o).ToList();
                        var ids = acc.Cards.Where(c => status == null || status.Contains((string)c.Value["status"])).Select(c => c.Key).ToList();
                        return Ok(new JObject { { "card_id_list", new JArray(ids.Skip((int)req["offset"]).Take((int)req["count"])) }, { "total_num", ids.Count } });
                    }
                case "card/update":
                    {
                        var card = Find(acc.Cards, (string)req["card_id"], 40073, "card_id");
                        string type = ((string)card["card_type"]).ToLower();
                        if (req[type] != null)
                            card[type].Value<JObject>().Merge(req[type]);
                        // send_check is always false here. WeChat returns true when the changed
                        // fields send the card back for review.
                        return Ok(new JObject { { "send_check", false } });
                    }
                case "card/modifystock":
                    {
                        var card = Find(acc.Cards, (string)req["card_id"], 40073, "card_id");
                        var sku = card[((string)card["card_type"]).ToLower()]["base_info"]["sku"];
                        int quantity = (int?)sku?["quantity"] ?? 0;
                        quantity += ((int?)req["increase_stock_value"] ?? 0) - ((int?)req["reduce_stock_value"] ?? 0);
                        Must(quantity >= 0, 40070, "invalid stock value");
                        card[((string)card["card_type"]).ToLower()]["base_info"]["sku"] = new JObject { { "quantity", quantity } };
                        return Ok();
                    }
                case "card/delete":
                    Must(acc.Cards.Remove((string)req["card_id"] ?? ""), 40073, "invalid card_id");
                    return Ok();
                case "card/code/deposit":
                    {
                        string card = (string)req["card_id"];
                        Find(acc.Cards, card, 40073, "card_id");
                        var codes = req["code"].Select(o => (string)o).ToList();
                        var dup = codes.Where(acc.Codes.ContainsKey).ToList();
                        codes.Except(dup).ToList().ForEach(c => acc.Codes[c] = new JObject { { "card_id", card }, { "code", c }, { "openid", "" }, { "status", "NORMAL" } });
                        return Ok(new JObject { { "succ_code", new JArray(codes.Except(dup)) }, { "duplicate_code", new JArray(dup) }, { "fail_code", new JArray() } });
                    }
                case "card/code/getdepositcount":
                    Find(acc.Cards, (string)req["card_id"], 40073, "card_id");
                    return Ok(new JObject { { "count", acc.Codes.Values.Count(c => (string)c["card_id"] == (string)req["card_id"]) } });
                case "card/code/checkcode":
                    {
                        var codes = req["code"].Select(o => (string)o).ToList();
                        var exist = codes.Where(c => acc.Codes.ContainsKey(c) && (string)acc.Codes[c]["card_id"] == (string)req["card_id"]).ToList();
                        return Ok(new JObject { { "exist_code", new JArray(exist) }, { "not_exist_code", new JArray(codes.Except(exist)) } });
                    }
                case "card/landingpage/create":
                    {
                        var cards = req["card_list"]?.Select(o => (string)o["card_id"]).ToList() ?? new List<string>();
                        cards.ForEach(c => Find(acc.Cards, c, 40073, "card_id"));
                        long page = ++seq;
                        return Ok(new JObject { { "url", Address + "landing/" + page }, { "page_id", page } });
                    }
                case "card/code/consume":
                case "card/code/get":
                    {
                        var code = Find(acc.Codes, (string)req["code"], 40056, "serial code");
                        Must(req["card_id"] == null || (string)req["card_id"] == (string)code["card_id"], 40056, "invalid serial code");
                        if (path.EndsWith("consume"))
                        {
                            code["status"] = "CONSUMED";
                            return Ok(new JObject { { "card", new JObject { { "card_id", code["card_id"] } } }, { "openid", code["openid"] } });
                        }
                        return Ok(new JObject { { "card", new JObject { { "card_id", code["card_id"] } } }, { "openid", code["openid"] }, { "can_consume", (string)code["status"] == "NORMAL" }, { "user_card_status", code["status"] } });
                    }
                case "card/user/getcardlist":
                    return Ok(new JObject { { "card_list", new JArray(acc.Codes.Values.Where(c => (string)c["openid"] == (string)req["openid"] && (req["card_id"] == null || (string)c["card_id"] == (string)req["card_id"])).Select(c => new JObject { { "code", c["code"] }, { "card_id", c["card_id"] } })) } });

                // 会员卡
                case "card/membercard/activate":
                    {
                        var code = Find(acc.Codes, (string)req["code"], 40056, "serial code");
                        code["member"] = new JObject { { "membership_number", req["membership_number"] }, { "bonus", (int?)req["init_bonus"] ?? 0 }, { "balance", (int?)req["init_balance"] ?? 0 } };
                        return Ok();
                    }
                case "card/membercard/activateuserform/set":
                    Find(acc.Cards, (string)req["card_id"], 40073, "card_id");
                    acc.Forms[(string)req["card_id"]] = req;
                    return Ok();
                case "card/membercard/activatetempinfo/get":
                    return Ok(new JObject { { "info", Find(acc.FilledForms, (string)req["activate_ticket"], 40000, "activate_ticket")["info"] } });
                case "card/membercard/userinfo/get":
                case "card/membercard/updateuser":
                    {
                        var code = Find(acc.Codes, (string)req["code"], 40056, "serial code");
                        var member = code["member"] as JObject;
                        Must(member != null, 40056, "code not activated");
                        if (path.EndsWith("updateuser"))
                        {
                            member["bonus"] = (int?)req["bonus"] ?? (int)member["bonus"] + ((int?)req["add_bonus"] ?? 0);
                            member["balance"] = (int?)req["balance"] ?? (int)member["balance"] + ((int?)req["add_balance"] ?? 0);
                            return Ok(new JObject { { "result_bonus", member["bonus"] }, { "result_balance", member["balance"] }, { "openid", code["openid"] } });
                        }
                        var info = (JObject)member.DeepClone();
                        info["openid"] = code["openid"];
                        info["user_card_status"] = code["status"];
                        info["has_active"] = true;
                        return Ok(info);
                    }
                case "card/paygiftmembercard/add":
                    {
                        string id = (++seq).ToString();
                        acc.Rules[id] = (JObject)req["rule_info"];
                        return Ok(new JObject { { "rule_id", long.Parse(id) } });
                    }
                case "card/paygiftmembercard/get":
                    return Ok(new JObject { { "rule_info", Find(acc.Rules, (string)req["rule_id"], 40000, "rule_id") } });
                case "card/paygiftmembercard/delete":
                    Must(acc.Rules.Remove((string)req["rule_id"] ?? ""), 40000, "invalid rule_id");
                    return Ok();
            }
            if (path.StartsWith("datacube/"))
                return Statistics(acc, path.Substring(9), req);
            throw new ApiError(48001, "api unauthorized: " + path);
        }

        /// <summary>
        /// Counts per day (hour, week, month) of what was recorded between begin_date and end_date.
        /// </summary>
        static JObject Statistics(Account acc, string name, JObject req)
        {
            DateTime from = DateTime.Parse((string)req["begin_date"]), to = DateTime.Parse((string)req["end_date"]).AddDays(1);
            // Each row fills one metric only, for example new_user for getusersummary without
            // cancel_user or user_source. Any datacube name is accepted, and the date span is not
            // checked against the per-interface limits WeChat enforces.
            string kind = name.Contains("user") && !name.Contains("read") && !name.Contains("share") ? "user" : name.Contains("upstream") ? "message" : name.Contains("interface") ? "interface" : "article";
            string metric = new Dictionary<string, string> { { "user", name == "getusercumulate" ? "cumulate_user" : "new_user" }, { "message", "msg_count" }, { "interface", "callback_count" }, { "article", "target_user" } }[kind];
            Func<DateTime, DateTime> period = name.EndsWith("week") ? (Func<DateTime, DateTime>)(d => d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7))) : name.EndsWith("month") ? (Func<DateTime, DateTime>)(d => new DateTime(d.Year, d.Month, 1)) : d => d.Date;
            bool hourly = name.EndsWith("hour");
            var events = acc.Events.Where(e => e.Item2 == kind && e.Item1 >= from && e.Item1 < to).ToList();
            var list = events.GroupBy(e => period(e.Item1).AddHours(hourly ? e.Item1.Hour : 0)).OrderBy(g => g.Key).Select(g =>
            {
                var o = new JObject { { "ref_date", g.Key.ToString("yyyy-MM-dd") } };
                if (hourly)
                    o["ref_hour"] = g.Key.Hour * 100;
                o[metric] = metric == "cumulate_user" ? acc.Events.Count(e => e.Item2 == kind && e.Item1 < g.Key.AddDays(1)) : g.Count();
                return o;
            });
            return new JObject { { "list", new JArray(list) } };
        }

        /// <summary>
        /// Red packets: checks the merchant's signature; pays nothing unless PayRedPacks is set.
        /// </summary>
        string RedPack(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            var fields = doc.DocumentElement.ChildNodes.Cast<XmlNode>().ToDictionary(n => n.Name, n => n.InnerText);
            Func<string, string> get = k => fields.ContainsKey(k) ? fields[k] : "";
            string key;
            var sign = new StringBuilder();
            foreach (var f in fields.Where(f => f.Key != "sign").OrderBy(f => f.Key, StringComparer.Ordinal))
                sign.Append(f.Key).Append('=').Append(f.Value).Append('&');
            // Only the MD5 signature is checked. WeChat's sendredpack also requires the merchant's
            // API client certificate on the connection, which this stub never asks for.
            bool signed = merchants.TryGetValue(get("mch_id"), out key)
                && get("sign") == BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(sign + "key=" + key))).Replace("-", "");
            Func<string, string, string> cdata = (k, v) => "<" + k + "><![CDATA[" + v + "]]></" + k + ">";
            if (!signed)
                return "<xml>" + cdata("return_code", "FAIL") + cdata("return_msg", "签名错误") + "</xml>";
            if (get("total_num") != "1")
                return "<xml>" + cdata("return_code", "SUCCESS") + cdata("result_code", "FAIL") + cdata("err_code", "PARAM_ERROR") + cdata("err_code_des", "total_num 必须为 1") + "</xml>";
            var reply = new StringBuilder("<xml>").Append(cdata("return_code", "SUCCESS")).Append(cdata("return_msg", "")).Append(PayRedPacks ? cdata("result_code", "SUCCESS") + cdata("err_code", "SUCCESS") + cdata("err_code_des", "发放成功")
                : cdata("result_code", "FAIL") + cdata("err_code", "NOTENOUGH") + cdata("err_code_des", "帐号余额不足，请到商户平台充值后再重新发起本请求。"));
            foreach (var k in new[] { "mch_billno", "mch_id", "wxappid", "re_openid" })
                reply.Append(cdata(k, get(k)));
            return reply.Append("<total_amount>" + get("total_amount") + "</total_amount></xml>").ToString();
        }

        /// <summary>
        /// WechatStub PORT [appid:secret ...] [mch:MCHID:KEY ...] [user:APPID:OPENID ...] [category:TEXT ...] [color:NAME:VALUE ...] — serves until it is stopped.
        /// </summary>
        static void Main(string[] args)
        {
            var server = new WechatServer(int.Parse(args[0]));
            foreach (var a in args.Skip(1).Select(o => o.Split(':')))
            {
                if (a[0] == "mch")
                    server.AddMerchant(a[1], a[2]);
                else if (a[0] == "user")
                    server.AddFollower(a[1], a[2], a[2], DateTime.Now);
                else if (a[0] == "category")
                    server.AddCategory(a[1]);
                else if (a[0] == "color")
                    server.AddColor(a[1], a[2]);
                else
                    server.AddAccount(a[0], a[1]);
            }
            Console.WriteLine("WeChat API replacement at " + server.Address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
