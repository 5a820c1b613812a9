/*
 * Calls the WeChat public-platform HTTP interfaces through WebClient, taking the base addresses
 * from appSettings and fetching and caching an access token per appid and secret. Post and Get add
 * the access_token to the URL, using the default account's token unless one is passed. Download
 * and HttpUploadFile handle binary replies and multipart uploads. CheckResult parses a JSON reply
 * and checks its errcode. The token cache is one static dictionary shared by every caller in the
 * process and used only under a lock, and the optional logging appends each request and reply to a
 * file named by day.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using EB_CORE;
using EB_CORE.Transform;
using Newtonsoft.Json.Linq;

namespace MibeLix.Wechat
{
    /// <summary>
    /// 图文素材
    /// </summary>
    public class WxMaterial
    {
        public string title { get; set; }
        public string thumb_media_id { get; set; }
        public string author { get; set; }
        public string digest { get; set; }
        public int show_cover_pic { get; set; }
        public string content { get; set; }
        public string content_source_url { get; set; }
    }

    /// <summary>
    /// 微信公众平台接口客户端：地址取appSettings的WechatAddress（支付为WechatPayAddress），
    /// 默认公众号为WechatAppID/WechatAppSecret，其他公众号取eb_wechat_services
    /// </summary>
    public static class WS
    {
        public enum lang { zh_CN, zh_TW, en }
        public enum MsgType { text, image, voice, video, music, news, mpnews, wxcard, mpvideo }
        public enum FileType { image, voice, video, thumb }

        /// <summary>
        /// Every call reads the setting again, so nothing here caches an address or a credential. A
        /// missing or empty value goes to EX.Error, with the key in the message.
        /// </summary>
        static string Setting(string key)
        {
            string value = ConfigurationManager.AppSettings[key];
            EX.Error(string.IsNullOrEmpty(value), "缺少配置：" + key);
            return value;
        }

        /// <summary>
        /// Adds a slash only when one is missing, so "a/b" and "a/b/" both give "a/b/", and paths
        /// such as cgi-bin/token can be appended directly.
        /// </summary>
        static string Folder(string url)
        {
            return url.EndsWith("/") ? url : url + "/";
        }

        /// <summary>
        /// 微信接口地址，以/结尾
        /// </summary>
        public static string WcAddress
        {
            get { return Folder(Setting("WechatAddress")); }
        }

        /// <summary>
        /// 微信支付接口地址，以/结尾
        /// </summary>
        public static string PayAddress
        {
            get { return Folder(Setting("WechatPayAddress")); }
        }

        /// <summary>
        /// Token cache keyed by appid + "|" + secret. Each entry holds the token and the local time
        /// after which it is fetched again. The dictionary is used only inside lock(tokens).
        /// </summary>
        static readonly Dictionary<string, Tuple<string, DateTime>> tokens = new Dictionary<string, Tuple<string, DateTime>>();

        /// <summary>
        /// 默认公众号的access_token
        /// </summary>
        public static string getAccessToken()
        {
            return GetToken(Setting("WechatAppID"), Setting("WechatAppSecret"));
        }

        /// <summary>
        /// eb_wechat_services中公众号（EB_ID）的access_token
        /// </summary>
        public static string getAccessTokenByDB(string wechatID)
        {
            // The ? placeholder is bound to wechatID. An unknown ID gives a null row, which goes
            // to EX.Error before the indexers below read it.
            var row = DBHelper.dataaccess.GetJObject("select EB_APPID,EB_APPSECRET from eb_wechat_services where EB_ID = ?", wechatID.getParam());
            EX.Error(row == null, "公众号不存在：" + wechatID);
            return GetToken(row["EB_APPID"].GetString(), row["EB_APPSECRET"].GetString());
        }

        /// <summary>
        /// 取token，过期前5分钟重新获取
        /// </summary>
        static string GetToken(string appid, string secret)
        {
            // The lock is held across the HTTP request. Concurrent callers, for any account, wait
            // for this one fetch instead of each requesting a token.
            lock (tokens)
            {
                Tuple<string, DateTime> t;
                // A cached token is reused only while its stored time is still ahead of now; an
                // expired entry falls through and is replaced.
                if (tokens.TryGetValue(appid + "|" + secret, out t) && t.Item2 > DateTime.Now)
                {
                    return t.Item1;
                }
                // The reply passes through CheckResult before access_token and expires_in are read
                // from it.
                var jt = CheckResult(Request(WcAddress + "cgi-bin/token?grant_type=client_credential&appid=" + appid + "&secret=" + secret, null));
                // The stored time is expires_in minus 300 s, so an expires_in of 7200 keeps the
                // token for 6900 s.
                tokens[appid + "|" + secret] = Tuple.Create(jt["access_token"].ToString(), DateTime.Now.AddSeconds(jt["expires_in"].Value<int>() - 300));
                return jt["access_token"].ToString();
            }
        }

        static string Request(string url, string data)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                // A null body means a GET. Any other string, including an empty one, goes through
                // UploadString, which POSTs it.
                return data == null ? client.DownloadString(url) : client.UploadString(url, data);
            }
        }

        /// <summary>
        /// POST到微信接口
        /// </summary>
        /// <param name="token">为空时用默认公众号的token</param>
        /// <param name="isPay">为true时发往支付接口（不带token）</param>
        /// <param name="say">为true时记录请求与应答</param>
        public static string Post(string path, string data, string token = null, bool isPay = false, bool say = false)
        {
            // Pay requests get no access_token. For other requests, the path "cgi-bin/menu/create"
            // becomes WcAddress + "cgi-bin/menu/create?access_token=" + the token.
            string url = isPay ? PayAddress + path : WcAddress + path + "?access_token=" + (token ?? getAccessToken());
            // A null body is replaced by "" so that Request still sends a POST rather than a GET.
            string result = Request(url, data ?? "");
            if (say)
            {
                WriteLog(path, data, result);
            }
            return result;
        }

        public static string Post(string path, JToken data, string token = null, bool isPay = false, bool say = false)
        {
            // Serialises the JToken with Transform.JsonToString and forwards it to the string
            // overload, so both overloads share the same URL building and logging.
            return Post(path, Transform.JsonToString(data), token, isPay, say);
        }

        /// <summary>
        /// GET微信接口
        /// </summary>
        public static string Get(string path, string query = null, bool say = false, string token = null, bool needToken = true)
        {
            // The parts are joined with "&". With token T and query "openid=x" the URL ends in
            // "?access_token=T&openid=x". With needToken false and no query, no "?" is added at
            // all.
            var q = new List<string>();
            if (needToken)
            {
                q.Add("access_token=" + (token ?? getAccessToken()));
            }
            if (!string.IsNullOrEmpty(query))
            {
                q.Add(query);
            }
            string result = Request(WcAddress + path + (q.Count > 0 ? "?" + string.Join("&", q) : ""), null);
            if (say)
            {
                WriteLog(path, query, result);
            }
            return result;
        }

        /// <summary>
        /// 检查应答，errcode不为0时抛出异常（异常码为errcode）
        /// </summary>
        public static JToken CheckResult(string json)
        {
            var jt = json.JsonToJson();
            // A reply without errcode, such as a token reply, counts as success, and so does an
            // errcode of "0".
            var code = jt["errcode"];
            if (code != null && code.ToString() != "0")
            {
                // errmsg + "" turns a missing errmsg into an empty message instead of null.
                EX.Error(jt["errmsg"] + "", code.ToString());
            }
            return jt;
        }

        public static string HttpUploadFile(string filePath, string url)
        {
            // Opens the file and passes autoClose true, so the stream is disposed after the
            // upload. Only the file name, without its folder, is sent.
            return HttpUploadFile(File.OpenRead(filePath), url, Path.GetFileName(filePath), true);
        }

        /// <summary>
        /// 以multipart/form-data上传文件（字段media；info不为空时附加字段description）
        /// </summary>
        public static string HttpUploadFile(Stream stream, string url, string fileName, bool autoClose, string info = null)
        {
            try
            {
                // The boundary is "----" plus the current tick count in hex, so it changes from
                // call to call.
                string boundary = "----" + DateTime.Now.Ticks.ToString("x");
                var body = new MemoryStream();
                Action<string> write = s => { var b = Encoding.UTF8.GetBytes(s); body.Write(b, 0, b.Length); };
                if (info != null)
                {
                    write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"description\"\r\n\r\n" + info + "\r\n");
                }
                // The description part, when present, comes before the media part. The stream's
                // bytes follow the header's blank line unchanged.
                write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"media\"; filename=\"" + fileName + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                stream.CopyTo(body);
                // The CRLF ends the file content; the closing boundary carries the trailing "--"
                // that marks the end of the body.
                write("\r\n--" + boundary + "--\r\n");
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    client.Headers[HttpRequestHeader.ContentType] = "multipart/form-data; boundary=" + boundary;
                    // The whole body is built in memory before sending. The reply bytes are
                    // decoded as UTF-8 whatever charset the server declares.
                    return Encoding.UTF8.GetString(client.UploadData(url, body.ToArray()));
                }
            }
            finally
            {
                // Runs even when building or sending fails, so a stream passed with autoClose is
                // disposed in every case.
                if (autoClose)
                {
                    stream.Dispose();
                }
            }
        }

        /// <summary>
        /// POST后把返回的文件保存到dir/fileName；返回的是错误信息时为false
        /// </summary>
        public static bool Download(string path, JToken postData, string fileName, string dir, string token)
        {
            using (var client = new WebClient())
            {
                var bytes = client.UploadData(WcAddress + path + "?access_token=" + (token ?? getAccessToken()), Encoding.UTF8.GetBytes(Transform.JsonToString(postData)));
                // A Content-Type containing "json" is taken as an error reply: false is returned
                // and nothing is written. A missing header counts as a file.
                if ((client.ResponseHeaders[HttpResponseHeader.ContentType] ?? "").Contains("json"))
                {
                    return false;
                }
                // CreateDirectory does nothing when dir already exists. WriteAllBytes overwrites a
                // file of the same name.
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(Path.Combine(dir, fileName), bytes);
                return true;
            }
        }

        /// <summary>
        /// 记录接口调用（程序目录下Log/Wechat/）
        /// </summary>
        public static void WriteLog(string title, string request, string result)
        {
            // The file name is Wechat_ followed by the local date as yyyyMMdd, giving one file per
            // day. Each entry is title | request | result.
            common.WriteLog(NH.GetFilePath("Log/Wechat/"), "Wechat_" + DateTime.Now.ToString("yyyyMMdd"), title + " | " + request + " | " + result);
        }
    }
}
