/*
 * Wraps the WeChat official-account HTTP API in static methods. Most of them build a JSON body or
 * query string and pass it, with a relative endpoint path and an optional access token, to
 * WS.Post, WS.Get, WS.Download or WS.HttpUploadFile, then return the raw response text unchanged.
 * The upload methods and link builders need a complete URL. They resolve a null token through
 * WS.getAccessToken and append it to WS.WcAddress themselves; the other methods hand a null token
 * on to WS. A few methods chain requests: the typed OpenID mass send for video reads and
 * re-uploads the material, the chat-record reader pages until a short batch arrives, and the
 * red-packet sender posts to WS.PayAddress with a client certificate and maps the XML reply onto
 * an object. The class declares no fields, so calls share nothing except what WS itself keeps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using EB_CORE;
using EB_CORE.Transform;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MibeLix.Wechat;
using System.IO;
using System.Xml;
using System.Collections.Specialized;

namespace MibeLix.WechatServices
{
    public static class WSCommon
    {
        #region 自定义菜单

        /// <summary>
        /// 自定义菜单创建接口
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string MenuCreate(string postData, string token = null)
        {
            // The menu JSON is forwarded as a string, so the caller must supply the complete body;
            // nothing here parses or checks it. Unlike most wrappers in this class, this one sets
            // both trailing WS.Post flags explicitly.
            string result = WS.Post("cgi-bin/menu/create", postData, token, false, true);

            return result;
        }

        /// <summary>
        /// 自定义菜单查询接口
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string MenuQuery(string token = null)
        {
            // The menu read sends no body and no extra query; needToken is set, so a null token is
            // left for WS to deal with.
            string result = WS.Get("cgi-bin/menu/get", say: true, token: token, needToken: true);
            // The request and its response are logged after the call returns, with the token
            // argument (possibly null) serialized under the WechatTxt field.
            WS.WriteLog("微信菜单查询", Transform.ObjectToJsonString(new { WechatTxt = token }), result);
            return result;
        }

        /// <summary>
        /// 自定义菜单删除接口
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string MenuDelete(string token = null)
        {
            // Deletion takes no parameters besides the token, so the whole menu is removed in one
            // call.
            string result = WS.Get("cgi-bin/menu/delete", say: true, token: token, needToken: true);

            return result;
        }

        /// <summary>
        /// 获取自定义菜单配置接口
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string MenuConfig(string token = null)
        {
            // This reads the self-menu configuration from a different endpoint than MenuQuery, so
            // the two results can differ in shape.
            string result = WS.Get("cgi-bin/get_current_selfmenu_info", say: true, token: token, needToken: true);

            return result;
        }
        #endregion

        #region 用户管理
        /// <summary>
        /// 创建分组
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static string UserCreateGroup(string groupName, string token = null)
        {
            // A fixed template is parsed first and the name is set through the indexer, so
            // groupName is escaped as a JSON string rather than spliced into the text; a name such
            // as A'B still yields {"group":{"name":"A'B"}}.
            JToken jt = Transform.JsonToJson("{group:{name:''}}");
            jt["group"]["name"] = groupName;
            string result = WS.Post("cgi-bin/groups/create", jt, token);

            return result;
        }

        /// <summary>
        /// 获取所有分组
        /// </summary>
        /// <returns></returns>
        public static string UserGetGroups(string token = null)
        {
            // Lists every group in one request; no paging parameters are sent.
            string result = WS.Get("cgi-bin/groups/get", say: true, token: token, needToken: true);

            return result;
        }

        /// <summary>
        /// 查询用户所在分组
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static string UserGetUserGroup(string userId, string token = null)
        {
            // The body carries only openid; the user's id is set after parsing so that any
            // characters in it are escaped by the JToken.
            JToken jt = Transform.JsonToJson("{openid:''}");
            jt["openid"] = userId;
            // The explicit false for the fourth WS.Post argument sets this call apart from the
            // other group requests, which leave it at its default.
            string result = WS.Post("cgi-bin/groups/getid", jt, token, false);

            return result;
        }

        /// <summary>
        /// 修改分组名
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static string UserEditGroup(int groupId, string newName, string token = null)
        {
            // The template holds a numeric id of 0 and an empty name, and both are replaced below;
            // groupId is stored as a JSON number, not a string.
            JToken jt = Transform.JsonToJson("{group:{id:0,name:''}}");
            jt["group"]["id"] = groupId;
            jt["group"]["name"] = newName;
            string result = WS.Post("cgi-bin/groups/update", jt, token);

            return result;
        }

        /// <summary>
        /// 移动用户分组
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static string UserEditUserGroup(string userID, int groupID, string token = null)
        {
            // to_groupid is a number and openid a string in the body, matching the types set in
            // the template.
            JToken jt = Transform.JsonToJson("{openid:'',to_groupid:0}");
            jt["openid"] = userID;
            jt["to_groupid"] = groupID;
            string result = WS.Post("cgi-bin/groups/members/update", jt, token);

            return result;
        }

        /// <summary>
        /// 批量移动用户分组
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static string UserEditUsersGroup(List<string> Users, int groupId, string token = null)
        {
            // Built from an anonymous object, so Users becomes the openid_list array as given,
            // including duplicates or an empty list.
            JToken jt = Transform.ObjectToJson(new { to_groupid = groupId, openid_list = Users });
            string result = WS.Post("cgi-bin/groups/members/batchupdate", jt, token);

            return result;
        }

        /// <summary>
        /// 删除分组
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static string UserDeleteGroup(int groupId, string token = null)
        {
            // Only the group id is needed to delete; it is written over the 0 in the template.
            JToken jt = Transform.JsonToJson("{group:{id:0}}");
            jt["group"]["id"] = groupId;
            string result = WS.Post("cgi-bin/groups/delete", jt, token);

            return result;
        }

        /// <summary>
        /// 设置用户备注名
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static string UserSetNickName(string userId, string nickName, string token = null)
        {
            // The remark field carries nickName; both values come from an anonymous object, so
            // nulls are serialized as they are.
            JToken jt = Transform.ObjectToJson(new { openid = userId, remark = nickName });
            string result = WS.Post("cgi-bin/user/info/updateremark", jt, token);

            return result;
        }

        /// <summary>
        /// 获取用户基本信息
        /// </summary>
        /// <param name="userid"></param>
        /// <param name="lang"></param>
        /// <returns></returns>
        public static string UserGetUserInfo(string userid, string lang = "zh_CN", string token = null)
        {
            // openid and lang are concatenated into the query string without URL encoding, so both
            // must already be safe to place in a URL.
            string result = WS.Get("cgi-bin/user/info", "openid=" + userid + "&lang=" + lang, say: true, token: token, needToken: true);

            return result;
        }

        /// <summary>
        /// 批量获取用户基本信息
        /// </summary>
        /// <param name="userList"></param>
        /// <returns></returns>
        public static string UserGetUserInfoList(List<string> userList, WS.lang lang = WS.lang.zh_CN, string token = null)
        {
            // Every id in userList gets the same lang; for ["a","b"] with zh_CN the body is
            // {"user_list":[{"openid":"a","lang":"zh_CN"},{"openid":"b","lang":"zh_CN"}]}. A null
            // userList throws in Select before any request is made.
            JToken postData = Transform.ObjectToJson(new { user_list = userList.Select(p => new { openid = p, lang = lang.ToString() }) });
            string result = WS.Post("cgi-bin/user/info/batchget", postData, token);

            return result;
        }

        /// <summary>
        /// 获取关注用户基本信息
        /// </summary>
        /// <param name="nextid">开始获取的基数</param>
        /// <returns></returns>
        public static string UserGetUserList(string nextid = null, string token = null)
        {
            // nextParam stays null for a null or empty nextid, so the request starts from the
            // first follower; otherwise the list continues after the given openid.
            string nextParam = null;
            if (nextid != null && nextid.Length > 0)
            {
                nextParam = "next_openid=" + nextid;
            }
            string result = WS.Get("cgi-bin/user/get", nextParam, say: true, token: token, needToken: true);

            return result;
        }

        /// <summary>
        /// 获取用户地理位置(接收到上报后生成数据,不从菜单和api获取)
        /// </summary>
        /// <returns></returns>
        public static string UserGetLocation(string token = null)
        {
            string xmlSample = "<xml>" +
                   "<ToUserName><![CDATA[toUser]]></ToUserName>" +
                   "<FromUserName><![CDATA[fromUser]]></FromUserName>" +
                   "<CreateTime>123456789</CreateTime>" +
                   "<MsgType><![CDATA[event]]></MsgType>" +
                   "<Event><![CDATA[LOCATION]]></Event>" +
                   "<Latitude>23.137466</Latitude>" +
                   "<Longitude>113.352425</Longitude>" +
                   "<Precision>119.385040</Precision>" +
                   "</xml>";
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(xmlSample);
            string json = JsonConvert.SerializeXmlNode(xml);

            return Transform.JsonToJson(json).ToString();
        }
        #endregion

        #region 消息接收
        /// <summary>
        /// 消息接收处理接口
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static string MsgReceive(string xml)
        {
            // Inbound XML is parsed with XmlDocument, so malformed XML throws here before any
            // handling takes place.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // Json.NET's SerializeXmlNode turns the root element into a JSON property and CDATA
            // sections into "#cdata-section" values; ActionMsg receives that JSON text.
            string xmlData = JsonConvert.SerializeXmlNode(doc);
            ActionMsg(xmlData);
            // "success" is returned whatever ActionMsg does, unless an exception propagates from
            // the parsing above.
            return "success";
        }

        /// <summary>
        /// 消息处理函数-在后端实现
        /// </summary>
        /// <param name="json">返回的数据格式为JSON</param>
        /// <returns></returns>
        public static void ActionMsg(string json)
        {
            //方法业务处理都的到此处处理
        }
        #endregion

        #region 自定义客服接口
        /// <summary>
        /// 添加客服帐号（客服已取消密码,请使用KFAdd替代）
        /// </summary>
        /// <param name="account">完整客服账号</param>
        /// <param name="nickName">客服昵称</param>
        /// <param name="password">密码</param>
        /// <param name="token"></param>
        /// <returns></returns>
        [Obsolete("微信客服功能调整,客服已取消密码,请使用WSCommon.KF.Create替代")]
        public static string KFAdd(string account, string nickName, string password, string token = null)
        {
            // Fills a three-field template by indexer, so account, nickname and password are each
            // escaped as JSON strings.
            JToken postData = Transform.JsonToJson("{kf_account:'',nickname:'',password:''}");
            postData["kf_account"] = account;
            postData["nickname"] = nickName;
            postData["password"] = password;
            string result = WS.Post("customservice/kfaccount/add", postData, token);

            return result;
        }

        /// <summary>
        /// 修改客服帐号（客服已取消密码,请使用KFUpdate替代）
        /// </summary>
        /// <param name="account">完整客服账号</param>
        /// <param name="nickName">客服昵称</param>
        /// <param name="password">md5加密密码</param>
        /// <param name="token"></param>
        /// <returns></returns>
        [Obsolete("微信客服功能调整,客服已取消密码,请使用WSCommon.KF.Update替代")]
        public static string KFEdit(string account, string nickName, string password, string token = null)
        {
            // A bare JObject is used here instead of a template, so password can be left out
            // entirely rather than sent as an empty string.
            JObject postData = new JObject();
            postData["kf_account"] = account;
            postData["nickname"] = nickName;

            // Null, empty or whitespace passwords are omitted, and the update then sends only
            // kf_account and nickname.
            if (password != null && !String.IsNullOrWhiteSpace(password))
                postData["password"] = password;
            string result = WS.Post("customservice/kfaccount/update", postData, token);

            return result;
        }

        /// <summary>
        /// 邀请客服已有的账号绑定微信号 
        /// </summary>
        /// <param name="account"></param>
        /// <param name="wxname"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string KFBind(string account, string wxname, string token = null)
        {
            // The invite body pairs the service account with the WeChat id to invite, taken from
            // the anonymous object's invite_wx property.
            JToken jt = Transform.ObjectToJson(new { kf_account = account, invite_wx = wxname });
            string result = WS.Post("customservice/kfaccount/inviteworker", jt, token);

            return result;
        }

        /// <summary>
        /// 删除客服账号
        /// </summary>
        /// <param name="account">完整账号</param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string KFDelete(string account, string token = null)
        {
            // Deletion is a GET that carries the account in the query string, appended without
            // encoding, so it must already be safe to place in a URL.
            string result = WS.Get("customservice/kfaccount/del", "kf_account=" + account, say: true, token: token, needToken: true);

            return result;
        }

        /// <summary>
        /// 修改客服头像
        /// </summary>
        /// <param name="account">完整账号</param>
        /// <param name="filePath"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string KFUploadPhoto(string account, string filePath, string token = null)
        {
            // The upload helper takes a full URL instead of an endpoint path, so the token has to
            // be resolved here; a non-null token is used as given.
            if (token == null)
                token = WS.getAccessToken();

            // Both the token and the account go into the query string, because the upload body
            // holds only the file.
            StringBuilder strbuilder = new StringBuilder(WS.WcAddress).Append("customservice/kfaccount/uploadheadimg?access_token=").Append(token)
                            .Append("&kf_account=").Append(account);//拼接微信请求地址
            // The file at filePath is sent as the upload content; the response text is returned as
            // received.
            string result = WS.HttpUploadFile(filePath, strbuilder.ToString());

            return result;
        }

        /// <summary>
        /// 修改客服头像
        /// </summary>
        /// <param name="inputStream"></param>
        /// <param name="fileName"></param>
        /// <param name="account">完整账号</param>
        /// <param name="autoClose"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string KFUploadPhoto(Stream inputStream, string fileName, string account, bool autoClose = true, string token = null)
        {
            // Same token resolution as the path-based overload; only the source of the image bytes
            // differs.
            if (token == null)
                token = WS.getAccessToken();

            StringBuilder strbuilder = new StringBuilder(WS.WcAddress).Append("customservice/kfaccount/uploadheadimg?access_token=").Append(token)
                            .Append("&kf_account=").Append(account);//拼接微信请求地址
            // fileName names the uploaded part, and autoClose is forwarded so the helper decides
            // whether to close inputStream after use.
            string result = WS.HttpUploadFile(inputStream, strbuilder.ToString(), fileName, autoClose);

            return result;
        }

        /// <summary>
        /// 获取在线客服接待信息
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string KFGetOnlineList(string token = null)
        {
            // Online service staff and their reception state come back as raw JSON, with no
            // paging.
            string result = WS.Get("cgi-bin/customservice/getonlinekflist", say: true, token: token, needToken: true);

            return result;
        }

        /// <summary>
        /// 获取客服聊天记录
        /// </summary>
        /// <param name="starttime"></param>
        /// <param name="endtime"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static JArray KFGetChatRecord(int starttime, int endtime, string token = null)
        {
            // msgStart is the message id to resume from and number is the page size requested; the
            // first request starts at id 1 with 10000.
            int msgStart = 1;
            int number = 10000;
            List<JToken> list = new List<JToken>();

            // The loop keeps requesting while the server reports a full page of 10000; the first
            // shorter page ends it. For 23000 records the pages would return 10000, 10000 and
            // 3000, and the loop stops after the third.
            do
            {
                var postData = Transform.ObjectToJsonString(new { starttime = starttime, endtime = endtime, msgid = msgStart, number = number });
                // The body is rebuilt on each pass with the current msgid. WS.CheckResult turns
                // the response text into a JToken before its fields are read.
                JToken jt = WS.CheckResult(WS.Post("customservice/msgrecord/getmsglist", postData, token));

                // The reply's number and msgid replace the request values, so the next request
                // starts where the reply says to resume and the loop test sees the count just
                // returned.
                number = Convert.ToInt32(jt["number"].ToString());
                msgStart = Convert.ToInt32(jt["msgid"].ToString());
                // Each page's recordlist is appended in order; a reply without that array makes
                // the as-cast yield null and ToList throw.
                list.AddRange((jt["recordlist"] as JArray).ToList<JToken>());
            } while (number == 10000);

            // The collected records are serialized back into a single JArray, so the caller sees
            // all pages as one array.
            return Transform.ObjectToJson(list) as JArray;
        }

        /// <summary>
        /// 获取所有客服账号
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string KFGetList(string token = null)
        {
            // The full list of service accounts comes back as raw JSON text.
            string result = WS.Get("cgi-bin/customservice/getkflist", say: true, token: token, needToken: true);

            return result;
        }

        /// <summary>
        /// 发送客服消息
        /// </summary>
        /// <param name="toUser"></param>
        /// <param name="msgType"></param>
        /// <param name="strContent"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string KFSend(string toUser, WS.MsgType msgType, Dictionary<string, string> strContent, string token = null)
        {
            // The enum name is the WeChat msgtype and also the name of the nested object that
            // holds the content, e.g. "text" → {"text":{...}}.
            string msg = msgType.ToString();
            // The anonymous object only fixes the property order; touser is overwritten just
            // below.
            JToken postData = Transform.ObjectToJson(new { touser = "", msgtype = msg });//其他的取完值再加回来
            postData[msg] = new JObject();
            postData["touser"] = toUser;
            postData["msgtype"] = msg;

            // Each case copies the keys that message type needs from strContent. A missing key
            // throws KeyNotFoundException from the Dictionary indexer. A type with no case here is
            // sent with an empty content object.
            switch (msg)
            {
                case "text":
                    postData[msg]["content"] = strContent["content"];
                    break;
                // image and voice share one case because both carry only a media_id.
                case "image":
                case "voice":
                    postData[msg]["media_id"] = strContent["media_id"];
                    break;
                case "video":
                    postData[msg]["media_id"] = strContent["media_id"];
                    postData[msg]["thumb_media_id"] = strContent["thumb_media_id"];
                    postData[msg]["title"] = strContent["title"];
                    postData[msg]["description"] = strContent["description"];
                    break;
                case "music":
                    postData[msg]["title"] = strContent["title"];
                    postData[msg]["description"] = strContent["description"];
                    postData[msg]["musicurl"] = strContent["musicurl"];
                    postData[msg]["hqmusicurl"] = strContent["hqmusicurl"];
                    postData[msg]["thumb_media_id"] = strContent["thumb_media_id"];
                    break;
                case "wxcard":
                    postData[msg]["card_id"] = strContent["card_id"];
                    postData[msg]["card_ext"] = strContent["card_ext"];
                    break;
            }
            // Every branch posts to the same custom-send endpoint; only the nested object differs.
            string result = WS.Post("cgi-bin/message/custom/send", postData, token);

            return result;
        }

        /// <summary>
        /// 发送图文消息
        /// </summary>
        /// <param name="toUser"></param>
        /// <param name="newsList">图文列表</param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string KFSendNews(string toUser, List<NameValueCollection> newsList, string token = null)
        {
            // news messages are built separately from KFSend because they carry an array of
            // articles, not a flat content object.
            JToken postData = Transform.JsonToJson("{touser:'',msgtype:'news',news:{articles:[]}}");
            JArray articles = new JArray();
            //加入图文列表
            for (int i = 0; i < newsList.Count; i++)
            {
                JToken article = Transform.JsonToJson("{title:'',description:'',url:'',picurl:''}");
                article["title"] = newsList[i]["title"];
                article["description"] = newsList[i]["description"];
                article["url"] = newsList[i]["url"];
                article["picurl"] = newsList[i]["picurl"];
                articles.Add(article);
            }
            // touser and the finished array are set last; the template's empty articles array is
            // replaced, not appended to.
            postData["touser"] = toUser;
            postData["news"]["articles"] = articles;
            string result = WS.Post("cgi-bin/message/custom/send", postData, token);

            return result;
        }

        /// <summary>
        /// 发送卡券
        /// </summary>
        /// <param name="toUser"></param>
        /// <param name="cardId">卡券ID</param>
        /// <param name="cardExt"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string KFSendCard(string toUser, string cardId, string cardExt, string token = null)
        {
            // Card messages use a fixed template with msgtype wxcard; cardExt is stored as a
            // string value, so a JSON extension must already be serialized.
            JToken postData = Transform.JsonToJson("{touser:'',msgtype:'wxcard',wxcard:{card_id:'',card_ext:''}}");
            postData["touser"] = toUser;
            postData["wxcard"]["card_id"] = cardId;
            postData["wxcard"]["card_ext"] = cardExt;
            string result = WS.Post("cgi-bin/message/custom/send", postData, token);

            return result;
        }
        #endregion

        #region 消息管理接口
        /// <summary>
        /// 上传图文消息内的图片获取URL【订阅号与服务号认证后均可用】
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string BulkMsgUploadNewsImg(string filePath, string token = null)
        {
            // Builds the full upload URL here for the same reason as the other upload methods: the
            // helper takes a complete address.
            if (token == null)
                token = WS.getAccessToken();

            StringBuilder strbuilder = new StringBuilder(WS.WcAddress).Append("cgi-bin/media/uploadimg?access_token=").Append(token);
            // The response holds the image URL for use inside article content, returned as raw
            // text.
            string result = WS.HttpUploadFile(filePath, strbuilder.ToString());

            return result;
        }

        /// <summary>
        /// 上传图文消息素材【订阅号不可用，服务号请阅读获取接口权限】
        /// </summary>
        /// <param name="newsList"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string BulkMsgUploadNews(List<WxMaterial> newsList, string token = null)
        {
            // The WxMaterial list is serialized under articles; the order of the list is the order
            // of the articles in the message.
            JToken postData = Transform.ObjectToJson(new { articles = newsList });
            string result = WS.Post("cgi-bin/media/uploadnews", postData, token);

            return result;
        }

        /// <summary>
        /// 根据分组进行群发【订阅号不可用，服务号认证后可用】
        /// </summary>
        /// <param name="msgType"></param>
        /// <param name="dataKey"></param>
        /// <param name="dataContent"></param>
        /// <param name="isToAll"></param>
        /// <param name="groupId"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        /// <example>
        /// BulkMsgSendByGroup(WS.MsgType.text,"content","123465",false,1)
        /// BulkMsgSendByGroup(WS.MsgType.News,"media_id",mediaID,false)
        /// </example>
        public static string BulkMsgSendByGroup(WS.MsgType msgType, string dataKey, string dataContent, bool isToAll, int groupId = 0, string token = null)
        {
            // The body starts empty and is filled by key, so the message-type object's name can
            // follow msgType at run time.
            JToken postData = Transform.JsonToJson("{}");
            postData["msgtype"] = msgType.ToString();//新版本类型
            //[msgtype]=> video present ,new version mpvideo
            postData["filter"] = new JObject();
            // is_to_all is always written; group_id is added only when groupId is non-zero, so 0
            // means no group filter.
            postData["filter"]["is_to_all"] = isToAll;

            if (groupId != 0)
                postData["filter"]["group_id"] = groupId;

            // dataKey picks the field inside the type object. For (text, "content", "123465",
            // false, 1) the body is
            // {"msgtype":"text","filter":{"is_to_all":false,"group_id":1},"text":{"content":"123465"}}.
            postData[msgType.ToString()] = new JObject();
            postData[msgType.ToString()][dataKey] = dataContent;
            string result = WS.Post("cgi-bin/message/mass/sendall", postData, token);

            return result;
        }

        /// <summary>
        /// 根据分组进行群发【订阅号不可用，服务号认证后可用】
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string BulkMsgSendByGroup(string postData, string token = null)
        {
            // The caller supplies the full mass-send body as text; this overload only posts it.
            string result = WS.Post("cgi-bin/message/mass/sendall", postData, token);

            return result;
        }

        /// <summary>
        /// 根据OpenID进行群发【订阅号不可用，服务号认证后可用】
        /// </summary>
        /// <param name="msgType"></param>
        /// <param name="toUserList"></param>
        /// <param name="content"></param>
        /// <param name="wechatID"></param>
        /// <returns></returns>
        public static Wechat.PushResponse BulkMsgSendByOpenID(string msgType, List<string> toUserList, string content, string wechatID)
        {
            // "news" is accepted for compatibility and renamed to mpnews before the enum lookup;
            // every other value must match a WS.MsgType name exactly, since the check below is
            // case-sensitive.
            string formatMsgType = msgType;
            if (msgType == "news")//兼容旧版本类型
                formatMsgType = "mpnews";
            // A name missing from WS.MsgType is reported through EX.Error with a message that
            // quotes the original msgType.
            if (!Enum.GetNames(typeof(WS.MsgType)).ToList().Contains(formatMsgType))//群发的类型有问题
                EX.Error("群发消息类型[" + msgType + "]不存在,请提供正确的消息类型！");

            // The token comes from WS.getAccessTokenByDB for wechatID instead of the caller, and
            // the typed overload's JSON reply is deserialized into a PushResponse.
            return Transform.JsonToObject<Wechat.PushResponse>(BulkMsgSendByOpenID((WS.MsgType)Enum.Parse(typeof(WS.MsgType), formatMsgType), toUserList, content, WS.getAccessTokenByDB(wechatID)));
        }

        /// <summary>
        /// 根据OpenID列表群发图文消息【订阅号不可用，服务号认证后可用】
        /// </summary>
        /// <param name="msgType"></param>
        /// <param name="toUserList"></param>
        /// <param name="dataContent"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string BulkMsgSendByOpenID(WS.MsgType msgType, List<string> toUserList, string dataContent, string token = null)
        {
            // touser holds the whole OpenID list as an array; the content object is added under
            // the msgtype name by the branches below.
            JToken postData = Transform.ObjectToJson(new { touser = toUserList, msgtype = msgType.ToString() });//其他的取完值再加回来


            // Text is the only type that sends inline content; every other type expects a media id
            // in dataContent.
            if (msgType == WS.MsgType.text)
            {
                postData[msgType.ToString()] = Transform.ObjectToJson(new { content = dataContent });
            }
            else if (msgType == WS.MsgType.video)
            {
                // Video takes two extra requests before the send: the material is read to get its
                // title and description, then re-submitted through MaterialGetPushVideo, and the
                // media_id it returns replaces the original one.
                JToken videoResult = WS.CheckResult(MaterialGetVideo(dataContent, token));
                string mediaId = WS.CheckResult(MaterialGetPushVideo(dataContent, videoResult["title"].Value<string>(), videoResult["description"].Value<string>(), token))["media_id"].Value<string>();
                postData[msgType.ToString()] = Transform.ObjectToJson(new { media_id = mediaId });
            }
            else
            {
                // All remaining types, mpnews included, send dataContent unchanged as media_id.
                postData[msgType.ToString()] = Transform.ObjectToJson(new { media_id = dataContent });
            }

            // mass/send addresses an explicit OpenID list, while the group overloads use
            // mass/sendall with a filter.
            string result = WS.Post("cgi-bin/message/mass/send", postData, token);

            return result;
        }

        /// <summary>
        /// 根据OpenID进行群发【订阅号不可用，服务号认证后可用】
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string BulkMsgSendByOpenID(string postData, string token = null)
        {
            // The caller supplies the full OpenID mass-send body as text.
            string result = WS.Post("cgi-bin/message/mass/send", postData, token);

            return result;
        }

        /// <summary>
        /// 删除群发则【订阅号不可用，服务号认证后可用】
        /// </summary>
        /// <param name="msgID"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string BulkMsgDelete(string msgID, string token = null)
        {
            // msg_id is stored as a JSON string; the body is turned back into text before posting,
            // choosing the string overload of WS.Post.
            JToken postData = Transform.JsonToJson("{}");
            postData["msg_id"] = msgID;
            string result = WS.Post("cgi-bin/message/mass/delete", Transform.JsonToString(postData), token);

            return result;
        }

        /// <summary>
        /// 进行群发前，开发者可以进行预览【开发者可以分别进行图文和文本的预览，订阅号不可用，服务号认证后可用】
        /// </summary>
        /// <param name="msgType"></param>
        /// <param name="toUser"></param>
        /// <param name="dataKey"></param>
        /// <param name="dataContent"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string BulkMsgPreview(WS.MsgType msgType, string toUser, string dataKey, string dataContent, string token = null)
        {
            // The body is built in the same way as BulkMsgSendByGroup, but with touser instead of
            // a filter; (text, "openid1", "content", "hi") gives
            // {"msgtype":"text","text":{"content":"hi"},"touser":"openid1"}.
            JToken postData = Transform.JsonToJson("{}");
            postData["msgtype"] = msgType.ToString();

            postData[msgType.ToString()] = new JObject();
            postData[msgType.ToString()][dataKey] = dataContent;
            postData["touser"] = toUser;
            string result = WS.Post("cgi-bin/message/mass/preview", postData, token);

            return result;
        }

        /// <summary>
        /// 进行群发前，开发者可以进行预览【开发者可以分别进行图文和文本的预览，订阅号不可用，服务号认证后可用】
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string BulkMsgPreview(string postData, string token = null)
        {
            // Pass-through preview for bodies the caller builds itself.
            string result = WS.Post("cgi-bin/message/mass/preview", postData, token);

            return result;
        }

        /// <summary>
        /// 查询群发消息发送状态【订阅号不可用，服务号认证后可用】
        /// </summary>
        /// <param name="msgID"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string BulkMsgSendState(string msgID, string token = null)
        {
            // Status is looked up by the msg_id returned from a mass send, sent as a string.
            JToken postData = Transform.JsonToJson("{}");
            postData["msg_id"] = msgID;
            string result = WS.Post("cgi-bin/message/mass/get", postData, token);

            return result;
        }
        #endregion

        #region 模板消息管理
        /// <summary>
        /// 设置所属行业
        /// </summary>
        /// <param name="industry_id1"></param>
        /// <param name="industry_id2"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string TemplateSetTrade(string industry_id1, string industry_id2, string token = null)
        {
            // Both industry ids are stored as strings, set by key into an empty object.
            JToken postData = Transform.JsonToJson("{}");
            postData["industry_id1"] = industry_id1;
            postData["industry_id2"] = industry_id2;

            string result = WS.Post("cgi-bin/template/api_set_industry", postData, token);

            return result;
        }

        /// <summary>
        /// 设置所属行业
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string TempLateSetTrade(string postData, string token = null)
        {
            // Same endpoint as TemplateSetTrade, taking a ready-made body.
            string result = WS.Post("cgi-bin/template/api_set_industry", postData, token);

            return result;
        }

        /// <summary>
        /// 获取设置的行业信息
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string TemplateGetTrande(string token = null)
        {
            // Reads the account's current industry settings; no body is sent.
            string result = WS.Get("cgi-bin/template/get_industry", say: true, token: token, needToken: true);

            return result;
        }

        /// <summary>
        /// 获得模板ID【从行业模板库选择模板到账号后台，获得模板ID的过程可在微信公众平台后台完成】
        /// </summary>
        /// <param name="tpID"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string TemplateGetID(string tpID, string token = null)
        {
            // template_id_short is the id from the template library; the reply carries the
            // account's own template id.
            JToken postData = Transform.JsonToJson("{}");
            postData["template_id_short"] = tpID;
            string result = WS.Post("cgi-bin/template/api_add_template", postData, token);

            return result;
        }

        /// <summary>
        /// 获得模板ID【从行业模板库选择模板到账号后台，获得模板ID的过程可在微信公众平台后台完成】
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string TemplateGetPost(string postData, string token = null)
        {
            // Same endpoint as TemplateGetID, taking a ready-made body.
            string result = WS.Post("cgi-bin/template/api_add_template", postData, token);

            return result;
        }

        /// <summary>
        /// 删除模板
        /// </summary>
        /// <param name="template_id"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string TemplateDelete(string template_id, string token = null)
        {
            // A JObject is built directly; only template_id is sent.
            JObject postData = new JObject();
            postData["template_id"] = template_id;
            string result = WS.Post("cgi-bin/template/del_private_template", postData, token);

            return result;
        }

        /// <summary>
        /// 发送模板消息
        /// http://mp.WeChat.qq.com/wiki/index.php?title=%E5%8F%91%E9%80%81%E6%A8%A1%E6%9D%BF%E6%B6%88%E6%81%AF
        /// </summary>
        /// <param name="toUser"></param>
        /// <param name="templateID"></param>
        /// <param name="url"></param>
        /// <param name="data"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string TemplateSend(string toUser, string templateID, string url, List<string[]> data, string token = null)
        {
            JToken postData = Transform.JsonToJson("{}");
            postData["touser"] = toUser;
            postData["template_id"] = templateID;
            postData["url"] = url;
            // topcolor is fixed to #FF0000 for every message sent through this overload.
            postData["topcolor"] = "#FF0000";

            postData["data"] = JObject.Parse("{}");
            // Each array in data must hold at least three entries: [0] the field name, [1] its
            // value, [2] its color, or an IndexOutOfRangeException is thrown.
            // {"first","Hello","#173177"} becomes "first":{"value":"Hello","color":"#173177"}. A
            // repeated field name replaces the earlier entry.
            for (int i = 0; i < data.Count; i++)
            {
                JObject colorData = JObject.Parse("{}");
                colorData["value"] = data[i][1];
                colorData["color"] = data[i][2];
                postData["data"][data[i][0]] = colorData;
            }

            string result = WS.Post("cgi-bin/message/template/send", postData, token);

            return result;
        }

        /// <summary>
        /// 发送模板消息
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string TemplateSend(string postData, string token = null)
        {
            // Pass-through overload for a complete template message body.
            string result = WS.Post("cgi-bin/message/template/send", postData, token);

            return result;
        }

        /// <summary>
        /// 获取所有模板【获取模板列表】
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string GetAllTemplate(string token = null)
        {
            // Returns every private template on the account as raw JSON.
            string result = WS.Get("cgi-bin/template/get_all_private_template", say: true, token: token, needToken: true);

            return result;
        }
        #endregion

        #region 素材管理接口
        #region 新增素材

        /// <summary>
        /// 新增临时素材【文件大小限制：图片为2M,语音为2M,视频为10M,缩略图为64K，用于设置图文消息的封面图片素材】
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="fileType"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string MaterialAddTemp(string filePath, WS.FileType fileType, string token = null)
        {
            // A non-null token is used unchanged; a null one is fetched once for this call.
            if (token == null)
                token = WS.getAccessToken();

            // The enum name of fileType becomes the type query value, and the token is placed in
            // the URL because the upload body carries only the file.
            string url = WS.WcAddress + "cgi-bin/media/upload?access_token=" + token + "&type=" + fileType.ToString();
            string result = WS.HttpUploadFile(filePath, url);

            return result;
        }

        /// <summary>
        /// 获取临时素材
        /// </summary>
        /// <param name="mediaID"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string MaterialGetTempLink(string mediaID, string token = null)
        {
            // No request is made: the method only resolves the token and returns a download URL
            // with the token and media id in its query.
            if (token == null)
                token = WS.getAccessToken();

            string url = WS.WcAddress + "cgi-bin/media/get?access_token=" + token + "&media_id=" + mediaID;

            return url;
        }

        /// <summary>
        /// 获取临时素材
        /// </summary>
        /// <param name="mediaID"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string MaterialGetTempVideoLink(string mediaID, string token = null)
        {
            // Builds the same URL form as MaterialGetTempLink, with the query assembled in two
            // pieces.
            if (token == null)
                token = WS.getAccessToken();

            string url = WS.WcAddress + "cgi-bin/media/get?" + "access_token=" + token + "&media_id=" + mediaID;

            return url;
        }

        /// <summary>
        /// 新增永久素材【图文消息素材地址Limit:5000,是永久素材的总数】
        /// http://mp.WeChat.qq.com/debug/WxDoc/comm/faq_property.htm?t=180247575314
        /// </summary>
        /// <param name="materials"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string MaterialAddNews(List<WxMaterial> materials, string token = null)
        {
            // Serialized like BulkMsgUploadNews, but sent to material/add_news, so the articles
            // become a permanent material.
            JToken postData = Transform.ObjectToJson(new { articles = materials });
            string result = WS.Post("cgi-bin/material/add_news", postData, token);

            return result;
        }


        /// <summary>
        /// 上传图文消息素材里的图片获取URL【本接口所上传的图片不占用公众号的素材库中图片数量的100000个的限制，图片仅支持jpg/png格式，大小必须在1MB以下】
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string MaterialAddNewsImg(string filePath, string token = null)
        {
            // Token resolution comes first because the URL is assembled by hand for the upload
            // helper.
            if (token == null)
                token = WS.getAccessToken();

            string url = WS.WcAddress + "cgi-bin/media/uploadimg?access_token=" + token;
            // Only the file path and URL are sent; the reply holds the URL of the uploaded image.
            string result = WS.HttpUploadFile(filePath, url);

            return result;
        }

        /// <summary>
        /// 上传图文消息素材里的图片获取URL【本接口所上传的图片不占用公众号的素材库中图片数量的100000个的限制，图片仅支持jpg/png格式，大小必须在1MB以下】
        /// </summary>
        /// <param name="inputStream"></param>
        /// <param name="fileName"></param>
        /// <param name="fileType"></param>
        /// <param name="autoClose"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string MaterialAddNewsImg(Stream inputStream, string fileName, WS.FileType fileType, bool autoClose = true, string token = null)
        {
            // Stream-based form of the image upload; a null token is resolved before the URL is
            // built.
            if (token == null)
                token = WS.getAccessToken();

            string url = WS.WcAddress + "cgi-bin/media/uploadimg?access_token=" + token;
            // The caller's stream is read by the helper, and autoClose decides whether the helper
            // closes it.
            string result = WS.HttpUploadFile(inputStream, url, fileName, autoClose);

            return result;
        }

        /// <summary>
        /// 新增其他类型永久素材【新增的永久素材也可以在公众平台官网素材管理模块中查询】
        /// http://mp.WeChat.qq.com/debug/WxDoc/comm/faq_property.htm?t=180247575314
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="fileType"></param>
        /// <returns></returns>
        public static string MaterialAdd(string filePath, WS.FileType fileType, string token = null)
        {
            // Resolves the token as the other upload methods do, since add_material needs it in
            // the query.
            if (token == null)
                token = WS.getAccessToken();

            // The enum name of fileType selects the material kind in the query string.
            string url = WS.WcAddress + "cgi-bin/material/add_material?access_token=" + token + "&type=" + fileType.ToString();
            string result = WS.HttpUploadFile(filePath, url);

            return result;
        }

        /// <summary>
        /// 新增其他类型永久素材【新增的永久素材也可以在公众平台官网素材管理模块中查询】
        /// http://mp.WeChat.qq.com/debug/WxDoc/comm/faq_property.htm?t=180247575314
        /// </summary>
        /// <param name="inputStream"></param>
        /// <param name="fileName"></param>
        /// <param name="fileType"></param>
        /// <param name="autoClose"></param>
        /// <param name="token"></param>
        /// <param name="info"></param>
        /// <returns></returns>
        public static string MaterialAdd(Stream inputStream, string fileName, WS.FileType fileType, bool autoClose = true, string token = null, string info = null)
        {
            // Same URL as the path-based overload; the stream overload also forwards info.
            if (token == null)
                token = WS.getAccessToken();

            string url = WS.WcAddress + "cgi-bin/material/add_material?access_token=" + token + "&type=" + fileType.ToString();
            // info is passed through to HttpUploadFile, which receives it together with the
            // stream, name and autoClose flag.
            string result = WS.HttpUploadFile(inputStream, url, fileName, autoClose, info);

            return result;
        }

        /// <summary>
        /// 获取视频地址(再修改视频属性)
        /// http://mp.WeChat.qq.com/wiki/index.php?title=%E8%8E%B7%E5%8F%96%E6%B0%B8%E4%B9%85%E7%B4%A0%E6%9D%90
        /// </summary>
        /// <param name="mediaid"></param>
        /// <returns></returns>
        public static string MaterialGetPushVideo(string mediaid, string title, string desc, string token = null)
        {
            // Submits an existing media id with a title and description to media/uploadvideo;
            // BulkMsgSendByOpenID sends the media_id from this reply in video mass sends.
            JToken postData = Transform.ObjectToJson(new { media_id = mediaid, title = title, description = desc });
            string result = WS.Post("cgi-bin/media/uploadvideo", postData, token);

            return result;
        }
        #endregion

        #region 获取素材【素材下载都是https协议】
        /// <summary>
        /// 获取图文素材【图文消息的具体内容，支持JSON格式】
        /// http://mp.WeChat.qq.com/wiki/?pageid=10000&lang=zh_CN#.E7.AC.AC.E4.B8.83.E6.AD.A5.EF.BC.9A.E4.BD.BF.E7.94.A8.E6.B0.B8.E4.B9.85.E7.B4.A0.E6.9D.90.E5.8F.8A.E9.80.9A.E7.94.A8.E4.B8.8A.E4.BC.A0.2F.E4.B8.8B.E8.BD.BD.E6.8E.A5.E5.8F.A3
        /// </summary>
        /// <param name="materialId"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string MaterialGetNews(string materialId, string token = null)
        {
            // Permanent materials are fetched by POSTing the media id; for articles the reply is
            // JSON.
            JToken postData = Transform.JsonToJson("{}");
            postData["media_id"] = materialId;
            string result = WS.Post("cgi-bin/material/get_material", postData, token);

            return result;
        }

        /// <summary>
        /// 获取视频素材【支持JSON格式】
        /// 就要获取视频,最终有两种方式：http://mp.WeChat.qq.com/wiki/?pageid=10000&lang=zh_CN#.E7.AC.AC.E4.B8.83.E6.AD.A5.EF.BC.9A.E4.BD.BF.E7.94.A8.E6.B0.B8.E4.B9.85.E7.B4.A0.E6.9D.90.E5.8F.8A.E9.80.9A.E7.94.A8.E4.B8.8A.E4.BC.A0.2F.E4.B8.8B.E8.BD.BD.E6.8E.A5.E5.8F.A3
        /// 使用此接口在json的title和description属性里可查看视频网址，随后可通过HTTP协议下载；
        /// 微信公众平台开发文档:http://qydev.WeChat.com/wiki/index.php?title=%E4%B8%8A%E4%BC%A0%E4%B8%8B%E8%BD%BD%E5%A4%9A%E5%AA%92%E4%BD%93%E6%96%87%E4%BB%B6中的
        /// 获取文件的Get请求返回是file_get_contents()
        /// 可得视频文件(file_put_contents()保存文件),个人建议:以免服务器往返下载浪费资源，存储的文件是视频二进制的,可存在视频属性中(description属性文件大小可达512K)
        /// 那么result中截取的就是视频的资源文件，存储方式2
        /// </summary>
        /// <param name="mediaID"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string MaterialGetVideo(string mediaID, string token = null)
        {
            // Same request as MaterialGetNews; BulkMsgSendByOpenID reads title and description
            // from this reply.
            JToken postData = Transform.JsonToJson("{}");
            postData["media_id"] = mediaID;
            string result = WS.Post("cgi-bin/material/get_material", postData, token);

            return result;
        }

        /// <summary>
        /// 获取其他素材【支持多种格式的文件下载】
        /// http://mp.WeChat.qq.com/wiki/?pageid=10000&lang=zh_CN#.E7.AC.AC.E4.B8.83.E6.AD.A5.EF.BC.9A.E4.BD.BF.E7.94.A8.E6.B0.B8.E4.B9.85.E7.B4.A0.E6.9D.90.E5.8F.8A.E9.80.9A.E7.94.A8.E4.B8.8A.E4.BC.A0.2F.E4.B8.8B.E8.BD.BD.E6.8E.A5.E5.8F.A3
        /// </summary>
        /// <param name="mediaID"></param>
        /// <param name="fileName"></param>
        /// <param name="path"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static bool MaterialGetFile(string mediaID, string fileName, string path, string token = null)
        {
            // Unlike the other getters, this downloads the response to a file through WS.Download
            // and returns its bool result instead of text.
            JToken postData = Transform.JsonToJson("{}");
            postData["media_id"] = mediaID;
            bool result = WS.Download("cgi-bin/material/get_material", postData, fileName, path, token);

            return result;
        }
        #endregion

        #region 删除
        /// <summary>
        /// 删除永久素材
        /// </summary>
        /// <param name="mediaID"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string MaterialDelete(string mediaID, string token = null)
        {
            // Deletes a permanent material by media id, sent as a JSON string.
            JToken postData = Transform.JsonToJson("{}");
            postData["media_id"] = mediaID;
            string result = WS.Post("cgi-bin/material/del_material", postData, token);

            return result;
        }
        #endregion

        #region 改
        /// <summary>
        /// 修改图文素材【一旦修改，粉丝再次打开时依然是原图文，可以稍等几分钟后再重新打开即可。】
        /// </summary>
        /// <param name="media_id"></param>
        /// <param name="index"></param>
        /// <param name="material"></param>
        /// <param name="token"></param>
        public static string MaterialEditNews(string media_id, int index, WxMaterial material, string token = null)
        {
            // index selects which article inside the multi-article material is replaced; articles
            // holds one serialized WxMaterial, not an array.
            JToken postData = Transform.JsonToJson("{}");
            postData["media_id"] = media_id;
            postData["index"] = index;
            postData["articles"] = Transform.ObjectToJson(material);

            string result = WS.Post("cgi-bin/material/update_news", postData, token);

            return result;
        }
        #endregion

        #region 查
        /// <summary>
        /// 获取素材总数
        /// 素材的总数，永久素材的总数，其中图片、视频、音频和图文各自个数
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string MaterialGetCount(string token = null)
        {
            // Returns the totals for each material kind as raw JSON.
            string result = WS.Get("cgi-bin/material/get_materialcount", say: true, token: token, needToken: true);

            return result;
        }

        /// <summary>
        /// 获取素材列表
        /// </summary>
        /// <param name="fileType"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string MaterialGetList(string fileType, int offset = 0, int count = 20, string token = null)
        {
            // type is passed as given, and offset/count page through the list, defaulting to the
            // first 20 items.
            JToken postData = Transform.ObjectToJson(new { type = fileType, offset = offset, count = count });
            string result = WS.Post("cgi-bin/material/batchget_material", postData, token);

            return result;
        }
        #endregion
        #endregion

        #region 账号管理
        #region 生成带参数二维码

        #region 获取二维码Ticket后，开发者可用Ticket换取二维码图片
        /// <summary>
        /// 带参数二维码生成一次性ticket
        /// </summary>
        /// <param name="scene_id"></param>
        /// <param name="expire_seconds"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string QRCodeGetTempTicket(string scene_id, int expire_seconds = 604800, string token = null)
        {
            // QR_SCENE gives a temporary code. The default lifetime of 604800 seconds is 7 days (7
            // × 24 × 3600).
            JToken postData = Transform.JsonToJson("{action_name:'QR_SCENE'}");
            postData["expire_seconds"] = expire_seconds;
            postData["action_info"] = Transform.JsonToJson("{scene:{}}");
            // scene_id is written as a JSON string even though the parameter is named like a
            // numeric id; the scene object comes from its own parsed template.
            postData["action_info"]["scene"]["scene_id"] = scene_id;

            string result = WS.Post("cgi-bin/qrcode/create", postData, token);

            return result;
        }

        /// <summary>
        /// 带参数二维码生成永久ticket
        /// </summary>
        /// <param name="scene_id"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string QRCodeGetTicket(string scene_id, string token = null)
        {
            // QR_LIMIT_SCENE makes a permanent code, so no expire_seconds is sent.
            JToken postData = Transform.JsonToJson("{action_name:'QR_LIMIT_SCENE'}");
            postData["action_info"] = Transform.JsonToJson("{scene:{}}");
            postData["action_info"]["scene"]["scene_id"] = scene_id;

            string result = WS.Post("cgi-bin/qrcode/create", postData, token);

            return result;
        }

        /// <summary>
        /// 带参数二维码生成永久ticket（字符串类型ID，长度限制为1到64）
        /// </summary>
        /// <param name="scene_id"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string QRCodeGetTicketString(string scene_id, string token = null)
        {
            // The string variant stores the value under scene_str instead of scene_id, with action
            // QR_LIMIT_STR_SCENE.
            JToken postData = Transform.JsonToJson("{action_name:'QR_LIMIT_STR_SCENE'}");
            postData["action_info"] = Transform.JsonToJson("{scene:{}}");
            postData["action_info"]["scene"]["scene_str"] = scene_id;

            string result = WS.Post("cgi-bin/qrcode/create", postData, token);

            return result;
        }
        #endregion

        #region 根据提供ticket获取二维码的链接
        /// <summary>
        /// 根据提供ticket获取二维码的链接
        /// 【如果开发者只需要自行将URL转成二维码图片，可以采用以下方式进行】
        /// </summary>
        /// <param name="ticket"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string QRCodeGetLinkByTicket(string ticket, string token = null)
        {
            // The ticket is URL-encoded because tickets can contain characters that are reserved
            // in a query string.
            string result = WS.Get("cgi-bin/showqrcode", "ticket=" + HttpUtility.UrlEncode(ticket), say: true, token: token, needToken: true);

            return result;
        }
        #endregion

        #endregion

        #region 长链接转换短链接接口
        /// <summary>
        /// 长链接转换为短链接
        /// </summary>
        /// <param name="url"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string ShortLink(string url, string token = null)
        {
            // The action is fixed to long2short; the long URL goes in the JSON body, so it is
            // escaped by the JToken.
            JToken postData = Transform.JsonToJson("{}");
            postData["action"] = "long2short";
            postData["long_url"] = url;
            string result = WS.Post("cgi-bin/shorturl", postData, token);

            return result;
        }
        #endregion
        #endregion

        #region 统计接口-数据分析

        #region 用户分析数据接口
        /// <summary>
        /// 获取用户增减新数据
        /// </summary>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string CountGetUserSummary(string beginDate, string endDate, string token = null)
        {
            // Dates are forwarded as strings without parsing, so their format and range are
            // entirely up to the caller.
            JToken postData = Transform.ObjectToJson(new { begin_date = beginDate, end_date = endDate });
            string result = WS.Post("datacube/getusersummary", postData, token);

            return result;
        }

        /// <summary>
        /// 获取用户累计分析数据【粉丝总量】
        /// </summary>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string CountGetUserCumulate(string beginDate, string endDate, string token = null)
        {
            // Same begin/end body as CountGetUserSummary, built by key rather than from an
            // anonymous object.
            JToken postData = Transform.JsonToJson("{}");
            postData["begin_date"] = beginDate;
            postData["end_date"] = endDate;
            string result = WS.Post("datacube/getusercumulate", postData, token);

            return result;
        }
        #endregion

        #region 图文分析数据接口
        /// <summary>
        /// 获取图文群发每日数据
        /// </summary>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string CountGetArticleSummary(string beginDate, string endDate, string token = null)
        {
            // Daily figures for mass-sent articles over the given date range.
            JToken postData = Transform.JsonToJson("{}");
            postData["begin_date"] = beginDate;
            postData["end_date"] = endDate;
            string result = WS.Post("datacube/getarticlesummary", postData, token);

            return result;
        }

        /// <summary>
        /// 获取图文群发总数据
        /// </summary>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string CountGetArticleTotal(string beginDate, string endDate, string token = null)
        {
            // Totals for mass-sent articles over the range.
            JToken postData = Transform.JsonToJson("{}");
            postData["begin_date"] = beginDate;
            postData["end_date"] = endDate;
            string result = WS.Post("datacube/getarticletotal", postData, token);

            return result;
        }

        /// <summary>
        /// 获取图文统计数据
        /// </summary>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string CountGetUserRead(string beginDate, string endDate, string token = null)
        {
            // Reading statistics; only the endpoint differs from the neighbouring calls.
            JToken postData = Transform.JsonToJson("{}");
            postData["begin_date"] = beginDate;
            postData["end_date"] = endDate;
            string result = WS.Post("datacube/getuserread", postData, token);

            return result;
        }

        /// <summary>
        /// 获取图文统计分时数据
        /// </summary>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string CountGetUserReadHour(string beginDate, string endDate, string token = null)
        {
            // Hourly breakdown of the reading statistics.
            JToken postData = Transform.JsonToJson("{}");
            postData["begin_date"] = beginDate;
            postData["end_date"] = endDate;
            string result = WS.Post("datacube/getuserreadhour", postData, token);

            return result;
        }

        /// <summary>
        /// 获取图文分享转发数据
        /// </summary>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string CountGetUserShare(string beginDate, string endDate, string token = null)
        {
            // Share and forward counts for the range.
            JToken postData = Transform.JsonToJson("{}");
            postData["begin_date"] = beginDate;
            postData["end_date"] = endDate;
            string result = WS.Post("datacube/getusershare", postData, token);

            return result;
        }

        /// <summary>
        /// 获取图文分享转发分时数据
        /// </summary>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string CountGetUserShareHour(string beginDate, string endDate, string token = null)
        {
            // Hourly share and forward counts.
            JToken postData = Transform.JsonToJson("{}");
            postData["begin_date"] = beginDate;
            postData["end_date"] = endDate;
            string result = WS.Post("datacube/getusersharehour", postData, token);

            return result;
        }
        #endregion

        #region 信息分析数据接口
        /// <summary>
        /// 获取消息发送概况数据
        /// </summary>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string CountGetUpStreamMsg(string beginDate, string endDate, string token = null)
        {
            // Overview of messages sent by users over the range.
            JToken postData = Transform.JsonToJson("{}");
            postData["begin_date"] = beginDate;
            postData["end_date"] = endDate;
            string result = WS.Post("datacube/getupstreammsg", postData, token);

            return result;
        }

        /// <summary>
        /// 获取消息分送分时数据
        /// </summary>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string CountGetUpStreamMsgHour(string beginDate, string endDate, string token = null)
        {
            // Hourly version of the upstream message figures.
            JToken postData = Transform.JsonToJson("{}");
            postData["begin_date"] = beginDate;
            postData["end_date"] = endDate;
            string result = WS.Post("datacube/getupstreammsghour", postData, token);

            return result;
        }

        /// <summary>
        /// 获取消息分送周数据
        /// </summary>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string CountGetUpStreamMsgWeek(string beginDate, string endDate, string token = null)
        {
            // Weekly version of the upstream message figures.
            JToken postData = Transform.JsonToJson("{}");
            postData["begin_date"] = beginDate;
            postData["end_date"] = endDate;
            string result = WS.Post("datacube/getupstreammsgweek", postData, token);

            return result;
        }

        /// <summary>
        /// 获取消息分月数据
        /// </summary>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string CountGetUpStreamMsgMonth(string beginDate, string endDate, string token = null)
        {
            // Monthly version of the upstream message figures.
            JToken postData = Transform.JsonToJson("{}");
            postData["begin_date"] = beginDate;
            postData["end_date"] = endDate;
            string result = WS.Post("datacube/getupstreammsgmonth", postData, token);

            return result;
        }

        /// <summary>
        /// 获取消息发送分布数据
        /// </summary>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string CountGetUpStreamMsgDist(string beginDate, string endDate, string token = null)
        {
            // Distribution of upstream messages for the range.
            JToken postData = Transform.JsonToJson("{}");
            postData["begin_date"] = beginDate;
            postData["end_date"] = endDate;
            string result = WS.Post("datacube/getupstreammsgdist", postData, token);

            return result;
        }

        /// <summary>
        /// 获取消息发送分布周数据
        /// </summary>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string CountGetUpStreamMsgDistWeek(string beginDate, string endDate, string token = null)
        {
            // Weekly distribution of upstream messages.
            JToken postData = Transform.JsonToJson("{}");
            postData["begin_date"] = beginDate;
            postData["end_date"] = endDate;
            string result = WS.Post("datacube/getupstreammsgdistweek", postData, token);

            return result;
        }

        /// <summary>
        /// 获取消息发送分布月数据
        /// </summary>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string CountGetUpStreamMsgDistMonth(string beginDate, string endDate, string token = null)
        {
            // Monthly distribution of upstream messages.
            JToken postData = Transform.JsonToJson("{}");
            postData["begin_date"] = beginDate;
            postData["end_date"] = endDate;
            string result = WS.Post("datacube/getupstreammsgdistmonth", postData, token);

            return result;
        }
        #endregion

        #region 接口分析数据接口
        /// <summary>
        /// 获取接口分析数据
        /// </summary>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string CountGetInterfaceSummary(string beginDate, string endDate, string token = null)
        {
            // API call statistics for the range.
            JToken postData = Transform.JsonToJson("{}");
            postData["begin_date"] = beginDate;
            postData["end_date"] = endDate;
            string result = WS.Post("datacube/getinterfacesummary", postData, token);

            return result;
        }

        /// <summary>
        /// 获取接口分析分时数据
        /// </summary>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string CountGetInterfaceSummaryHour(string beginDate, string endDate, string token = null)
        {
            // Hourly API call statistics.
            JToken postData = Transform.JsonToJson("{}");
            postData["begin_date"] = beginDate;
            postData["end_date"] = endDate;
            string result = WS.Post("datacube/getinterfacesummaryhour", postData, token);

            return result;
        }
        #endregion

        #endregion

        #region 微卡券相关
        /// <summary>
        /// 创建卡券二维码 
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string CreateCardQrcode(string postData, string token = null)
        {
            // The card QR body is passed through as text, so its structure is entirely up to the
            // caller.
            string result = WS.Post("card/qrcode/create", postData, token);

            return result;
        }

        /// <summary>
        /// 添加门店 
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string AddPoi(string postData, string token = null)
        {
            // Store creation body is forwarded unchanged.
            string result = WS.Post("cgi-bin/poi/addpoi", postData, token);

            return result;
        }

        /// <summary>
        /// 查询门店
        /// </summary>
        /// <param name="poi_id"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string GetPoi(string poi_id, string token = null)
        {
            // poi_id goes into the body as a string from the anonymous object.
            JToken postData = Transform.ObjectToJson(new { poi_id = poi_id });
            string result = WS.Post("cgi-bin/poi/getpoi", postData, token);

            return result;
        }

        /// <summary>
        /// 删除门店
        /// </summary>
        /// <param name="poi_id"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string DelPoi(string poi_id, string token = null)
        {
            // Same one-field body as GetPoi, sent to the delete endpoint.
            JToken postData = Transform.ObjectToJson(new { poi_id = poi_id });
            string result = WS.Post("cgi-bin/poi/delpoi", postData, token);

            return result;
        }

        /// <summary>
        /// 拉取门店列表
        /// </summary>
        /// <param name="begin"></param>
        /// <param name="limit"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string GetPoiList(int begin, int limit, string token = null)
        {
            // begin is the offset and limit the page size; both are sent as numbers.
            JToken postData = Transform.ObjectToJson(new { begin = begin, limit = limit });
            string result = WS.Post("cgi-bin/poi/getpoilist", postData, token);

            return result;
        }

        /// <summary>
        /// 门店类目表
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string GetShopCategory(string token = null)
        {
            // Category table for stores, read with no parameters.
            string result = WS.Get("cgi-bin/poi/getwxcategory", say: true, token: token, needToken: true);

            return result;
        }

        /// <summary>
        /// 更新门店 
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string UpdatePoi(string postData, string token = null)
        {
            // Store update body is forwarded as text.
            string result = WS.Post("cgi-bin/poi/updatepoi", postData, token);

            return result;
        }

        /// <summary>
        /// 获取颜色列表
        /// </summary>
        /// <returns></returns>
        public static string GetCardColor(string token = null)
        {
            // Lists the colors allowed for cards.
            string result = WS.Get("card/getcolors", say: true, token: token, needToken: true);

            return result;
        }

        /// <summary>
        /// 获取卡劵类型
        /// </summary>
        /// <returns></returns>
        public static string GetCardType()
        {
            // No request is made: a fixed list of 12 card type names, with keys "0" to "11" in
            // declaration order, is serialized and returned.
            return Transform.ObjectToJsonString(new List<WechatCardType_C>
            {
                new WechatCardType_C{ WechatCardTypeName="DISCOUNT", WechatCardTypeKey="0"},
                new WechatCardType_C{ WechatCardTypeName="CASH", WechatCardTypeKey="1"},
                new WechatCardType_C{ WechatCardTypeName="GIFT", WechatCardTypeKey="2"},
                new WechatCardType_C{ WechatCardTypeName="GENERAL_COUPON", WechatCardTypeKey="3"},
                new WechatCardType_C{ WechatCardTypeName="GROUPON", WechatCardTypeKey="4"},
                new WechatCardType_C{ WechatCardTypeName="MEMBER_CARD", WechatCardTypeKey="5"},
                new WechatCardType_C{ WechatCardTypeName="SCENIC_TICKET", WechatCardTypeKey="6"},
                new WechatCardType_C{ WechatCardTypeName="MOVIE_TICKET", WechatCardTypeKey="7"},
                new WechatCardType_C{ WechatCardTypeName="BOARDING_PASS", WechatCardTypeKey="8"},
                new WechatCardType_C{ WechatCardTypeName="LUCKY_MONEY", WechatCardTypeKey="9"},
                new WechatCardType_C{ WechatCardTypeName="MEETING_TICKET", WechatCardTypeKey="10"},
                new WechatCardType_C{ WechatCardTypeName="BUS_TICKET", WechatCardTypeKey="11"}
            });
        }

        /// <summary>
        /// 创建卡券 
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string CreateCard(string postData, string token = null)
        {
            // Unlike the pass-through card calls, this one parses postData into a JToken before
            // posting, so the text must be JSON that Transform.JsonToJson can read.
            string result = WS.Post("card/create", Transform.JsonToJson(postData), token);

            return result;
        }

        /// <summary>
        /// 导入自定义code
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string CodeDeposit(string postData, string token = null)
        {
            // Parsed into a JToken first, like CreateCard.
            string result = WS.Post("card/code/deposit", Transform.JsonToJson(postData), token);

            return result;
        }

        /// <summary>
        /// 查询导入自定义code数目 
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string GetDepositCount(string postData, string token = null)
        {
            // Parsed into a JToken first.
            string result = WS.Post("card/code/getdepositcount", Transform.JsonToJson(postData), token);

            return result;
        }

        /// <summary>
        /// 核查自定义code列表 
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string CheckCode(string postData, string token = null)
        {
            // Parsed into a JToken first.
            string result = WS.Post("card/code/checkcode", Transform.JsonToJson(postData), token);

            return result;
        }

        /// <summary>
        /// 图文消息群发卡券接口
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string LandingPageCastCard(string postData, string token = null)
        {
            // Forwarded as text without parsing.
            string result = WS.Post("card/landingpage/create", postData, token);

            return result;
        }

        /// <summary>
        /// code核销、查询code接口 
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string CardCodeConsume(string postData, string token = null)
        {
            // Parsed into a JToken before posting.
            string result = WS.Post("card/code/consume", Transform.JsonToJson(postData), token);

            return result;
        }

        /// <summary>
        /// 查询code 
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string CheckCardCode(string postData, string token = null)
        {
            // Parsed into a JToken before posting.
            string result = WS.Post("card/code/get", Transform.JsonToJson(postData), token);

            return result;
        }

        /// <summary>
        /// 查询卡券详情 
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string GetCard(string postData, string token = null)
        {
            // Forwarded as text without parsing.
            string result = WS.Post("card/get", postData, token);

            return result;
        }

        /// <summary>
        /// 批量查询卡列表 
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        [Obsolete("推荐使用该方法的重载方法")]
        public static string GetCardMultiple(string postData, string token = null)
        {
            // Forwarded as text; the typed overload below builds the same request from its
            // parameters.
            string result = WS.Post("card/batchget", postData, token);

            return result;
        }

        /// <summary>
        /// 批量查询卡列表
        /// </summary>
        /// <param name="offset">查询卡列表的起始偏移量，从0开始，即offset: 0代表从第一张卡开始查询</param>
        /// <param name="count">需要查询的卡片的数量（数量最大50）</param>
        /// <param name="status_list">支持开发者拉出指定状态的卡券列表CARD_STATUS_NOT_VERIFY,CARD_STATUS_VERIFY_FAIL，CARD_STATUS_VERIFY_OK，CARD_STATUS_USER_DELETE，CARD_STATUS_USER_DISPATCH</param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string GetCardMultiple(int offset, int count, List<string> status_list = null, string token = null)
        {
            // offset and count are always sent; status_list is added only when it holds at least
            // one entry, so a null or empty list requests every status.
            JToken postData = Transform.ObjectToJson(new { offset = offset, count = count });
            if (status_list != null && status_list.Count > 0)
            {
                postData["status_list"] = Transform.ObjectToJson(status_list);
            }

            // The body is turned back into text, so this uses the string overload of WS.Post like
            // the obsolete variant.
            return WS.Post("card/batchget", Transform.JsonToString(postData), token);
        }

        /// <summary>
        /// 更改卡券库存 
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string UpdateCardInventory(string postData, string token = null)
        {
            // Stock change body forwarded as text.
            string result = WS.Post("card/modifystock", postData, token);

            return result;
        }

        /// <summary>
        /// 更新卡券 
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string UpdateCard(string postData, string token = null)
        {
            // Card update body forwarded as text; UpdateUserCard also routes here.
            string result = WS.Post("card/update", postData, token);

            return result;
        }

        /// <summary>
        /// 删除卡券 
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string DeleteCard(string postData, string token = null)
        {
            // Card delete body forwarded as text.
            string result = WS.Post("card/delete", postData, token);

            return result;
        }

        /// <summary>
        /// 获取用户已领取卡券接口 
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string GetUserCardList(string postData, string token = null)
        {
            // The body, typically naming the user, is forwarded as text.
            string result = WS.Post("card/user/getcardlist", postData, token);

            return result;
        }

        /// <summary>
        /// 会员卡激活时设置回调 
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string ActivateCard(string postData, string token = null)
        {
            // Activation body forwarded as text.
            string result = WS.Post("card/membercard/activate", postData, token);

            return result;
        }

        /// <summary>
        /// 一键激活时设置接口
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string ActivateUserForm(string postData, string token = null)
        {
            // Activation form settings forwarded as text.
            string result = WS.Post("card/membercard/activateuserform/set", postData, token);

            return result;
        }

        /// <summary>
        /// 拉取会员卡激活临时数据
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string ActivateTempInfo(string postData, string token = null)
        {
            // The body goes to activatetempinfo/get as text, unparsed.
            string result = WS.Post("card/membercard/activatetempinfo/get", postData, token);

            return result;
        }

        /// <summary>
        /// 拉取会员信息
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string GetUserInfo(string postData, string token = null)
        {
            // Member info request forwarded as text.
            string result = WS.Post("card/membercard/userinfo/get", postData, token);

            return result;
        }

        /// <summary>
        /// 更新会员信息
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string UpdateUser(string postData, string token = null)
        {
            // Member update forwarded as text.
            string result = WS.Post("card/membercard/updateuser", postData, token);

            return result;
        }

        /// <summary>
        /// 更新会员卡的会员信息
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string UpdateUserCard(string postData, string token = null)
        {
            // Delegates to UpdateCard, so this sends to card/update rather than a member-specific
            // endpoint.
            return UpdateCard(postData, token);
        }

        /// <summary>
        /// 设置买免会员激活图文信息 
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string PaygiftMemberCardAdd(string postData, string token = null)
        {
            // Body forwarded as text to the paygiftmembercard add endpoint.
            string result = WS.Post("card/paygiftmembercard/add", postData, token);

            return result;
        }

        /// <summary>
        /// 获取买免会员激活图文信息
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string PaygiftMemberCardGet(string postData, string token = null)
        {
            // Body forwarded as text to the get endpoint.
            string result = WS.Post("card/paygiftmembercard/get", postData, token);

            return result;
        }

        /// <summary>
        /// 删除买免会员激活图文信息
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string PaygiftMemberCardDelete(string postData, string token = null)
        {
            // Body forwarded as text to the delete endpoint.
            string result = WS.Post("card/paygiftmembercard/delete", postData, token);

            return result;
        }
        #endregion

        /// <summary>
        /// 微信红包接口
        /// </summary>
        /// <param name="postData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string Sendredpack(string postData, string token = null)
        {
            // The caller supplies the complete red-packet body, and both trailing WS.Post flags
            // are set to true; RedPackSend below makes the request itself instead.
            string result = WS.Post("mmpaymkttransfers/sendredpack", postData, token, true, true);

            return result;
        }


        /// <summary>
        /// 微信红包接口
        /// </summary>
        /// <param name="redPack"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public static Wechat.RedPackResponse RedPackSend(Wechat.RedPack redPack, string path)
        {
            // UTF-8 is used both to encode the request body and to decode the reply.
            Encoding encoding = Encoding.UTF8;

            // 准备请求...
            System.Net.HttpWebRequest newRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(WS.PayAddress + "mmpaymkttransfers/sendredpack");
            // The payment host is WS.PayAddress, not WS.WcAddress, so this request does not go
            // through the WS helpers.
            newRequest.Method = "post";
            newRequest.Accept = "text/html, application/xhtml+xml, */*";
            newRequest.ContentType = "application/x-www-form-urlencoded";
            // The certificate file at path is opened with the merchant id as its password and
            // stored with MachineKeySet; a wrong path or password throws before anything is sent.
            newRequest.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(path, redPack.mch_id, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet));

            // ContentLength must be set from the encoded byte count, not the string length, before
            // the request stream is opened.
            byte[] postBytes = encoding.GetBytes(redPack.GetPostData());
            newRequest.ContentLength = postBytes.Length;
            // Disposing the request stream finishes the upload, and only then is the response
            // requested.
            using (Stream requestStream = newRequest.GetRequestStream())
            {
                requestStream.Write(postBytes, 0, postBytes.Length);
            }

            // 读取其反馈的数据...
            System.Net.HttpWebResponse newResponse = (System.Net.HttpWebResponse)newRequest.GetResponse();
            using (StreamReader sr = new StreamReader(newResponse.GetResponseStream(), System.Text.Encoding.UTF8))
            {
                string result = sr.ReadToEnd();

                // The XML reply is converted to JSON and its xml root is taken; each child element
                // becomes one property.
                JToken fields = Transform.XmlToJson(result)["xml"];

                // Each property becomes a name→string entry, and the dictionary is serialized and
                // deserialized into RedPackResponse, so fields are matched by name.
                return Transform.JsonToObject<Wechat.RedPackResponse>(Transform.ObjectToJson(fields.Select<JToken, JProperty>(p => p as JProperty).ToDictionary(p => p.Name, p =>
                {
                    // total_amount is read as a plain value; every other field must be
                    // CDATA-wrapped, since its text is read from the "#cdata-section" property
                    // that XML-to-JSON conversion produces for CDATA.
                    if (p.Name.Equals("total_amount"))
                        return p.Value.Value<string>();
                    else
                        return p.First["#cdata-section"].Value<string>();
                })));
            }

        }

        /// <summary>
        /// 【客服接口】
        /// </summary>
        public static class KF
        {
            /// <summary>
            /// 添加客服账号
            /// </summary>
            /// <param name="account">完整客服账号，格式为：账号前缀@公众号微信号</param>
            /// <param name="nickName">昵称（7个汉字或者14个字母）</param>
            /// <param name="token"></param>
            /// <returns></returns>
            public static string Create(string account, string nickName, string token = null)
            {
                // New-style account creation: only kf_account and nickname are sent, with no
                // password field.
                JToken postData = Transform.ObjectToJson(new { kf_account = account, nickname = nickName });

                return WS.Post("customservice/kfaccount/add", postData, token);
            }

            /// <summary>
            /// 更新客服账号昵称
            /// </summary>
            /// <param name="account">完整客服账号，格式为：账号前缀@公众号微信号</param>
            /// <param name="nickName">昵称（7个汉字或者14个字母）</param>
            /// <param name="token"></param>
            /// <returns></returns>
            public static string Update(string account, string nickName, string token = null)
            {
                // Same body as Create but posted to the update endpoint, so it changes only the
                // nickname of an existing account.
                JToken postData = Transform.ObjectToJson(new { kf_account = account, nickname = nickName });

                return WS.Post("customservice/kfaccount/update", postData, token);
            }
        }
    }
}
