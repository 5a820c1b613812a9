/*
 * Tests the WSCommon wrapper of the WeChat API against the local WechatServer. Each test's
 * constructor reads WechatApi.Server, which builds the server once, seeds accounts, a merchant and
 * followers, and writes the svc1 service row. Most calls return the API's JSON text, and Ok passes
 * it through WS.CheckResult, which throws EX with the error code or returns the parsed token. The
 * red packet tests build a merchant certificate with the openssl command line and switch the
 * server's PayRedPacks flag between paying and not paying.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using EB_CORE;
using EB_CORE.Transform;
using MibeLix.Wechat;
using MibeLix.WechatServices;
using Newtonsoft.Json.Linq;
using WechatStub;
using WX = MibeLix.WechatServices.Wechat;
using Xunit;

namespace MibeLix.Tests
{
    /// <summary>
    /// The local WeChat API replacement on the address of the tests' settings, with the default account
    /// (wxdefault), the account stored in eb_wechat_services (svc1 → wx1), a merchant and some followers.
    /// </summary>
    public static class WechatApi
    {
        /// <summary>
        /// Lazy builds one server per process, and that server is shared with TaggingTests, which
        /// also reads Server. The port comes from the WechatAddress setting, so WSCommon's calls
        /// reach this server.
        /// </summary>
        static readonly Lazy<WechatServer> server = new Lazy<WechatServer>(() =>
        {
            var s = new WechatServer(new Uri(System.Configuration.ConfigurationManager.AppSettings["WechatAddress"]).Port);
            s.AddAccount("wxdefault", "secret0");
            s.AddAccount("wx1", "s1");
            s.AddMerchant("1900000109", "mchkey");
            foreach (var o in new[] { "o1", "o2", "o3" })
                s.AddFollower("wxdefault", o, "nick " + o, new DateTime(2024, 3, o == "o3" ? 2 : 1, 9, 0, 0));
            s.AddFollower("wx1", "oA", "A", DateTime.Now);
            s.AddFollower("wx1", "oB", "B", DateTime.Now);
            var ds = new DataAccess();
            // Deleting before inserting leaves exactly one svc1 row, even after an earlier run.
            ds.RunQuery("delete from eb_wechat_services where EB_ID='svc1'");
            ds.RunQuery("insert into eb_wechat_services values('svc1','wx1','s1','服务号')");
            return s;
        });

        public static WechatServer Server
        {
            get { return server.Value; }
        }
    }

    public class WechatTests
    {
        public WechatTests()
        {
            Assert.NotNull(WechatApi.Server);
        }

        static JToken Ok(string reply)
        {
            // A reply carrying an error code makes CheckResult throw EX with that code, as the
            // bad-token test shows. Otherwise the parsed JSON is returned.
            return WS.CheckResult(reply);
        }

        static string TempFile(string name, string content)
        {
            // The GUID prefix keeps names from different tests apart. The files are not deleted
            // afterwards.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "_" + name);
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void CustomMenu()
        {
            // The menu JSON uses unquoted keys and single quotes, and the server accepts it.
            Ok(WSCommon.MenuCreate("{button:[{type:'click',name:'今日歌曲',key:'V1001_TODAY_MUSIC'}]}"));
            Assert.Equal("今日歌曲", (string)Ok(WSCommon.MenuQuery())["menu"]["button"][0]["name"]);
            Assert.Equal(1, (int)Ok(WSCommon.MenuConfig())["is_menu_open"]);
            Ok(WSCommon.MenuDelete());
        }

        [Fact]
        public void FollowerGroups()
        {
            int id = (int)Ok(WSCommon.UserCreateGroup("VIP"))["group"]["id"];
            Ok(WSCommon.UserEditGroup(id, "金卡"));
            Ok(WSCommon.UserEditUserGroup("o1", id));
            // o1 is moved alone and o2 and o3 together, so the group count below is 3.
            Ok(WSCommon.UserEditUsersGroup(new List<string> { "o2", "o3" }, id));
            Assert.Equal(id, (int)Ok(WSCommon.UserGetUserGroup("o2"))["groupid"]);
            var group = Ok(WSCommon.UserGetGroups())["groups"].Single(g => (int)g["id"] == id);
            Assert.Equal("金卡", (string)group["name"]);
            Assert.Equal(3, (int)group["count"]);
            Ok(WSCommon.UserDeleteGroup(id));
            // Deleting a group puts its members back in group 0.
            Assert.Equal(0, (int)Ok(WSCommon.UserGetUserGroup("o1"))["groupid"]);
        }

        [Fact]
        public void FollowerInfoAndRemarks()
        {
            Ok(WSCommon.UserSetNickName("o2", "老客户"));
            var info = Ok(WSCommon.UserGetUserInfo("o2", "en"));
            Assert.Equal("老客户", (string)info["remark"]);
            Assert.Equal("en", (string)info["language"]);
            var list = Ok(WSCommon.UserGetUserInfoList(new List<string> { "o1", "o2" }))["user_info_list"];
            // The nicknames come back in the order of the requested openids.
            Assert.Equal(new[] { "nick o1", "nick o2" }, list.Select(o => (string)o["nickname"]));
            var all = Ok(WSCommon.UserGetUserList());
            Assert.Equal(3, (int)all["total"]);
            // Passing o2 as the next openid lists only the followers after it.
            Assert.Equal(new[] { "o3" }, Ok(WSCommon.UserGetUserList("o2"))["data"]["openid"].Select(o => (string)o));
        }

        [Fact]
        public void ReceivePushedMessage()
        {
            // A well-formed pushed text message is answered with "success", while malformed XML
            // surfaces as an XmlException.
            Assert.Equal("success", WSCommon.MsgReceive("<xml><ToUserName><![CDATA[gh_1]]></ToUserName><FromUserName><![CDATA[o1]]></FromUserName><MsgType><![CDATA[text]]></MsgType><Content><![CDATA[你好]]></Content></xml>"));
            Assert.ThrowsAny<System.Xml.XmlException>(() => WSCommon.MsgReceive("<xml>"));
        }

        [Fact]
        public void ServiceAccounts()
        {
            Ok(WSCommon.KF.Create("kf1@test", "小王"));
            Ok(WSCommon.KF.Create("kf2@test", "小李"));
            Ok(WSCommon.KF.Update("kf1@test", "王经理"));
            Ok(WSCommon.KFBind("kf1@test", "wang_wx"));
            Ok(WSCommon.KFUploadPhoto("kf1@test", TempFile("head.jpg", "jpeg-bytes")));
            // The stream overload takes the file name and the account in a different order from
            // the path overload.
            Ok(WSCommon.KFUploadPhoto(new MemoryStream(Encoding.UTF8.GetBytes("png")), "head.png", "kf2@test"));
            var list = Ok(WSCommon.KFGetList())["kf_list"];
            var kf1 = list.Single(o => (string)o["kf_account"] == "kf1@test");
            Assert.Equal("王经理", (string)kf1["kf_nick"]);
            Assert.StartsWith(WS.WcAddress, (string)kf1["kf_headimgurl"]);
            // Only the account bound with KFBind is reported online.
            Assert.Equal(new[] { "kf1@test" }, Ok(WSCommon.KFGetOnlineList())["kf_online_list"].Select(o => (string)o["kf_account"]));
            Ok(WSCommon.KFDelete("kf2@test"));
            Assert.Single(Ok(WSCommon.KFGetList())["kf_list"]);

            // These are Unix seconds. A window of ±60 seconds around now catches the message sent
            // on the next line.
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            Ok(WSCommon.KFSend("o3", WS.MsgType.text, new Dictionary<string, string> { { "content", "聊天记录" } }));
            var records = WSCommon.KFGetChatRecord((int)now - 60, (int)now + 60);
            Assert.Contains(records, r => (string)r["openid"] == "o3" && ((string)r["text"]).Contains("聊天记录"));
        }

        [Fact]
        public void ServiceMessages()
        {
            Ok(WSCommon.KFSend("o1", WS.MsgType.text, new Dictionary<string, string> { { "content", "hello" } }));
            // The temporary media ID is reused as the image of the next service message.
            string media = (string)Ok(WSCommon.MaterialAddTemp(TempFile("a.jpg", "img"), WS.FileType.image))["media_id"];
            Ok(WSCommon.KFSend("o1", WS.MsgType.image, new Dictionary<string, string> { { "media_id", media } }));
            Ok(WSCommon.KFSendNews("o1", new List<NameValueCollection> { new NameValueCollection { { "title", "新品" }, { "description", "d" }, { "url", "u" }, { "picurl", "p" } } }));
            string card = (string)Ok(WSCommon.CreateCard("{card:{card_type:'GROUPON',groupon:{base_info:{title:'团购'}}}}"))["card_id"];
            Ok(WSCommon.KFSendCard("o1", card, "{}"));
        }

        [Fact]
        public void MassMessages()
        {
            string img = (string)Ok(WSCommon.MaterialAddTemp(TempFile("t.jpg", "thumb"), WS.FileType.thumb))["media_id"];
            Assert.StartsWith(WS.WcAddress, (string)Ok(WSCommon.BulkMsgUploadNewsImg(TempFile("in.jpg", "img")))["url"]);
            string news = (string)Ok(WSCommon.BulkMsgUploadNews(new List<WxMaterial> { new WxMaterial { title = "周报", thumb_media_id = img, content = "<p>内容</p>" } }))["media_id"];
            // Each send returns a msg_id, whose state is SEND_SUCCESS after sending and DELETE
            // after deletion.
            string byGroup = (string)Ok(WSCommon.BulkMsgSendByGroup(WS.MsgType.mpnews, "media_id", news, true))["msg_id"];
            Assert.Equal("SEND_SUCCESS", (string)Ok(WSCommon.BulkMsgSendState(byGroup))["msg_status"]);
            Ok(WSCommon.BulkMsgDelete(byGroup));
            Assert.Equal("DELETE", (string)Ok(WSCommon.BulkMsgSendState(byGroup))["msg_status"]);

            Ok(WSCommon.BulkMsgSendByOpenID(WS.MsgType.text, new List<string> { "o1", "o2" }, "大促"));
            Ok(WSCommon.BulkMsgPreview(WS.MsgType.text, "o1", "content", "预览"));
            // The string-typed overload with a service ID sends through that account (svc1, wx1)
            // and returns a typed response. Errors arrive in errcode instead of being thrown. o1
            // follows only wxdefault, so it fails for svc1.
            var resp = WSCommon.BulkMsgSendByOpenID("text", new List<string> { "oA", "oB" }, "服务号群发", "svc1");
            Assert.Equal("0", resp.errcode);
            Assert.False(string.IsNullOrEmpty(resp.msg_id));
            Assert.Equal("40003", WSCommon.BulkMsgSendByOpenID("text", new List<string> { "o1" }, "不是该号粉丝", "svc1").errcode);
            // An unknown message type name is rejected with EX before anything is sent.
            Assert.Equal("群发消息类型[fax]不存在,请提供正确的消息类型！", Assert.Throws<EX>(() => WSCommon.BulkMsgSendByOpenID("fax", new List<string> { "oA" }, "x", "svc1")).Message);
        }

        [Fact]
        public void TemplateMessages()
        {
            Ok(WSCommon.TemplateSetTrade("1", "4"));
            Assert.Equal("4", (string)Ok(WSCommon.TemplateGetTrande())["secondary_industry"]["industry_id"]);
            string id = (string)Ok(WSCommon.TemplateGetID("TM00015"))["template_id"];
            Assert.Contains(Ok(WSCommon.GetAllTemplate())["template_list"], t => (string)t["template_id"] == id);
            var data = new List<string[]> { new[] { "first", "您好", "#173177" }, new[] { "remark", "谢谢", "#000000" } };
            string msg = (string)Ok(WSCommon.TemplateSend("o1", id, "http://localhost/", data))["msgid"];
            // SentMessage reads what the server recorded. Each data triple is name, value and
            // color.
            var items = WechatApi.Server.SentMessage("wxdefault", msg)["content"];
            Assert.Equal("您好|#173177|谢谢", items["first"]["value"] + "|" + items["first"]["color"] + "|" + items["remark"]["value"]);
            Ok(WSCommon.TemplateDelete(id));
        }

        [Fact]
        public void Materials()
        {
            // Counts are compared before and after, because earlier tests may already have added
            // material. Only the permanent image and the news item raise the counts; the news
            // images do not.
            var counts = Ok(WSCommon.MaterialGetCount());
            string img = (string)Ok(WSCommon.MaterialAdd(TempFile("p.jpg", "picture"), WS.FileType.image))["media_id"];
            string video = (string)Ok(WSCommon.MaterialAdd(new MemoryStream(Encoding.UTF8.GetBytes("mp4")), "v.mp4", WS.FileType.video, true, null, "{title:'开业',introduction:'视频介绍'}"))["media_id"];
            string news = (string)Ok(WSCommon.MaterialAddNews(new List<WxMaterial> { new WxMaterial { title = "一", thumb_media_id = img }, new WxMaterial { title = "二", thumb_media_id = img } }))["media_id"];
            Assert.StartsWith(WS.WcAddress, (string)Ok(WSCommon.MaterialAddNewsImg(TempFile("n.jpg", "x")))["url"]);
            Ok(WSCommon.MaterialAddNewsImg(new MemoryStream(new byte[] { 1, 2 }), "n2.jpg", WS.FileType.image));

            var after = Ok(WSCommon.MaterialGetCount());
            Assert.Equal((int)counts["image_count"] + 1, (int)after["image_count"]);
            Assert.Equal((int)counts["news_count"] + 1, (int)after["news_count"]);
            Assert.Equal("开业", (string)Ok(WSCommon.MaterialGetVideo(video))["title"]);
            string sent = (string)Ok(WSCommon.BulkMsgSendByOpenID(WS.MsgType.video, new List<string> { "o1", "o2" }, video))["msg_id"];
            // The recorded message carries a media ID different from the material ID, so the video
            // is sent under another ID.
            Assert.NotEqual(video, (string)WechatApi.Server.SentMessage("wxdefault", sent)["content"]["media_id"]);
            Assert.StartsWith(WS.WcAddress, WSCommon.MaterialGetTempVideoLink(video));
            Ok(WSCommon.MaterialEditNews(news, 1, new WxMaterial { title = "二改", thumb_media_id = img }));
            Assert.Equal("二改", (string)Ok(WSCommon.MaterialGetNews(news))["news_item"][1]["title"]);
            Assert.Contains(Ok(WSCommon.MaterialGetList("news"))["item"], i => (string)i["media_id"] == news);

            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The directory is not created beforehand, yet the file can be read back from it
            // afterwards.
            Assert.True(WSCommon.MaterialGetFile(img, "copy.jpg", dir));
            Assert.Equal("picture", File.ReadAllText(Path.Combine(dir, "copy.jpg")));
            Ok(WSCommon.MaterialDelete(img));
            // Once the material is deleted, MaterialGetFile returns false instead of throwing. The
            // temporary link below is still built from the ID.
            Assert.False(WSCommon.MaterialGetFile(img, "gone.jpg", dir));
            Assert.Contains("media_id=" + img, WSCommon.MaterialGetTempLink(img));
        }

        [Fact]
        public void QrCodesAndShortLinks()
        {
            // A temporary ticket keeps its expiry. A permanent ticket with a string scene returns
            // the scene string, and a numeric one returns QR_LIMIT_SCENE.
            var temp = Ok(WSCommon.QRCodeGetTempTicket("123", 60));
            Assert.Equal(60, (int)temp["expire_seconds"]);
            string ticket = (string)Ok(WSCommon.QRCodeGetTicketString("shop_1"))["ticket"];
            Assert.Equal("shop_1", (string)Ok(WSCommon.QRCodeGetLinkByTicket(ticket))["action_info"]["scene"]["scene_str"]);
            Assert.Equal("QR_LIMIT_SCENE", (string)Ok(WSCommon.QRCodeGetLinkByTicket((string)Ok(WSCommon.QRCodeGetTicket("7"))["ticket"]))["action_name"]);
            Assert.StartsWith(WS.WcAddress, (string)Ok(WSCommon.ShortLink("http://localhost/a/very/long/url"))["short_url"]);
        }

        [Fact]
        public void StatisticsCountWhatWasRecordedBetweenTheDates()
        {
            var summary = Ok(WSCommon.CountGetUserSummary("2024-03-01", "2024-03-02"))["list"];
            Assert.Equal(new[] { 2, 1 }, summary.Select(o => (int)o["new_user"]));
            Assert.Equal(3, (int)Ok(WSCommon.CountGetUserCumulate("2024-03-02", "2024-03-02"))["list"][0]["cumulate_user"]);
            Assert.Empty(Ok(WSCommon.CountGetUserSummary("2024-04-01", "2024-04-30"))["list"]);

            // This call only ensures that at least one API call is counted today.
            WSCommon.UserGetGroups();
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            Assert.True((int)Ok(WSCommon.CountGetInterfaceSummary(today, today))["list"][0]["callback_count"] > 0);
            // ref_hour is the hour times 100; for example, 14:xx gives 1400.
            Assert.Equal(DateTime.Now.Hour * 100, (int)Ok(WSCommon.CountGetInterfaceSummaryHour(today, today))["list"][0]["ref_hour"]);
            Ok(WSCommon.KFSend("o2", WS.MsgType.text, new Dictionary<string, string> { { "content", "统计" } }));
            Assert.True((int)Ok(WSCommon.CountGetUpStreamMsgMonth(today, today))["list"][0]["msg_count"] > 0);
        }

        [Fact]
        public void Stores()
        {
            string id = (string)Ok(WSCommon.AddPoi("{business:{base_info:{sid:'s1',business_name:'麦当劳',branch_name:'人民广场店'}}}"))["poi_id"];
            Ok(WSCommon.UpdatePoi("{business:{base_info:{poi_id:'" + id + "',telephone:'021-1234'}}}"));
            var poi = Ok(WSCommon.GetPoi(id))["business"]["base_info"].ToObject<WX.Poi>();
            Assert.Equal("人民广场店", poi.branch_name);
            Assert.Equal("021-1234", (string)Ok(WSCommon.GetPoi(id))["business"]["base_info"]["telephone"]);
            Assert.Contains(Ok(WSCommon.GetPoiList(0, 50))["business_list"], b => (string)b["base_info"]["poi_id"] == id);
        }

        [Fact]
        public void CardsAndCodes()
        {
            // CreateCard's JSON is read into a typed result, where errcode is a number.
            var created = Transform.JsonToObject<WechatCard_CR>(WSCommon.CreateCard("{card:{card_type:'CASH',cash:{base_info:{title:'满100减10',sku:{quantity:5}}}}}"));
            string card = created.card_id;
            Assert.Equal(0, created.errcode);
            // Deposited codes are echoed back. Checking c1 and zz reports only zz as unknown.
            Assert.Equal(new[] { "c1", "c2" }, Ok(WSCommon.CodeDeposit("{card_id:'" + card + "',code:['c1','c2']}"))["succ_code"].Select(o => (string)o));
            Assert.Equal(2, (int)Ok(WSCommon.GetDepositCount("{card_id:'" + card + "'}"))["count"]);
            Assert.Equal(new[] { "zz" }, Ok(WSCommon.CheckCode("{card_id:'" + card + "',code:['c1','zz']}"))["not_exist_code"].Select(o => (string)o));
            Assert.StartsWith(WS.WcAddress, (string)Ok(WSCommon.CreateCardQrcode("{action_name:'QR_CARD',action_info:{card:{card_id:'" + card + "'}}}"))["url"]);
            Assert.True((long)Ok(WSCommon.LandingPageCastCard("{banner:'b',page_title:'t',card_list:[{card_id:'" + card + "',thumb_url:'x'}]}"))["page_id"] > 0);

            // The seeded quantity of 5, plus 10, minus 3 gives the 12 asserted below.
            Ok(WSCommon.UpdateCardInventory("{card_id:'" + card + "',increase_stock_value:10,reduce_stock_value:3}"));
            Ok(WSCommon.UpdateCard("{card_id:'" + card + "',cash:{base_info:{title:'满100减20'}}}"));
            var got = Ok(WSCommon.GetCard("{card_id:'" + card + "'}"))["card"]["cash"]["base_info"];
            Assert.Equal("满100减20", (string)got["title"]);
            Assert.Equal(12, (int)got["sku"]["quantity"]);
            Assert.Contains(card, Ok(WSCommon.GetCardMultiple(0, 50, new List<string> { "CARD_STATUS_VERIFY_OK" }))["card_id_list"].Select(o => (string)o));

            // ReceiveCard makes o1 hold code c1 as if the follower had claimed it. The consume
            // call below then returns o1, and the code's status becomes CONSUMED.
            WechatApi.Server.ReceiveCard("wxdefault", "o1", card, "c1");
            Assert.Equal("c1", (string)Ok(WSCommon.GetUserCardList("{openid:'o1'}"))["card_list"].Single(o => (string)o["card_id"] == card)["code"]);
            Assert.Equal("o1", (string)Ok(WSCommon.CardCodeConsume("{code:'c1',card_id:'" + card + "'}"))["openid"]);
            Assert.Equal("CONSUMED", (string)Ok(WSCommon.CheckCardCode("{code:'c1'}"))["user_card_status"]);
        }

        [Fact]
        public void MemberCardsAndPayGiftCards()
        {
            string card = (string)Ok(WSCommon.CreateCard("{card:{card_type:'MEMBER_CARD',member_card:{base_info:{title:'会员卡'}}}}"))["card_id"];
            Ok(WSCommon.CodeDeposit("{card_id:'" + card + "',code:['m1']}"));
            WechatApi.Server.ReceiveCard("wxdefault", "o2", card, "m1");
            Ok(WSCommon.ActivateUserForm("{card_id:'" + card + "',required_form:{common_field_id_list:['USER_FORM_INFO_FLAG_MOBILE']}}"));
            // FillActivateForm submits the form for o2 and returns the activate ticket that
            // ActivateTempInfo reads.
            string ticket = WechatApi.Server.FillActivateForm("wxdefault", "o2", new JObject { { "USER_FORM_INFO_FLAG_MOBILE", "13800000000" } });
            Assert.Equal("13800000000", (string)Ok(WSCommon.ActivateTempInfo("{activate_ticket:'" + ticket + "'}"))["info"]["common_field_list"][0]["value"]);

            Ok(WSCommon.ActivateCard("{membership_number:'VIP001',code:'m1',card_id:'" + card + "',init_bonus:100,init_balance:0}"));
            // The initial bonus of 100 plus add_bonus 50 gives 150. balance is set to 300 rather
            // than added.
            var updated = Ok(WSCommon.UpdateUser("{card_id:'" + card + "',code:'m1',add_bonus:50,balance:300}"));
            Assert.Equal(150, (int)updated["result_bonus"]);
            Ok(WSCommon.UpdateUserCard("{card_id:'" + card + "',member_card:{base_info:{title:'金卡'}}}"));
            var user = Ok(WSCommon.GetUserInfo("{card_id:'" + card + "',code:'m1'}"));
            Assert.Equal("VIP001|150|300|o2", user["membership_number"] + "|" + user["bonus"] + "|" + user["balance"] + "|" + user["openid"]);

            // The merchant ID in mchid_list is the one seeded on the server, and rule_id comes
            // back as a long.
            long rule = (long)Ok(WSCommon.PaygiftMemberCardAdd("{rule_info:{type:'RULE_TYPE_PAY_MEMBER_CARD',base_info:{mchid_list:['1900000109']},member_rule:{card_id:'" + card + "',least_cost:1000}}}"))["rule_id"];
            Assert.Equal(1000, (int)Ok(WSCommon.PaygiftMemberCardGet("{rule_id:" + rule + "}"))["rule_info"]["member_rule"]["least_cost"]);
        }

        [Fact]
        public void ABadTokenGetsTheApisErrorBack()
        {
            // A bad token either throws EX with the code (through Ok) or, when the raw reply is
            // read, shows the code in the text or in the parsed PushResponse.
            Assert.Equal("40001", Assert.Throws<EX>(() => Ok(WSCommon.UserGetGroups("not-a-token"))).Code);
            Assert.Contains("40001", WSCommon.MenuCreate("{button:[{name:'x'}]}", "not-a-token"));
            Assert.Equal("40001", WSCommon.BulkMsgSendByOpenID(WS.MsgType.text, new List<string> { "o1" }, "x", "not-a-token").JsonToObject<WX.PushResponse>().errcode);
        }

        /// <summary>
        /// A merchant certificate (PKCS#12, password = mch_id) as the payment API asks for.
        /// </summary>
        static string Certificate()
        {
            // Each call makes a new directory. The openssl executable has to be on the PATH.
            string dir = Path.Combine(Path.GetTempPath(), "mibelix_cert_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The first command creates a self-signed key and certificate whose CN is the merchant
            // ID. The second packs them into c.p12 with that ID as the password.
            foreach (var args in new[] { "req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -subj /CN=1900000109 -days 2", "pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -in c.pem -inkey k.pem -out c.p12 -passout pass:1900000109" })
                Process.Start(new ProcessStartInfo("openssl", args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true }).WaitForExit();
            return Path.Combine(dir, "c.p12");
        }

        static WX.RedPack Pack(string key)
        {
            // The key argument is the signing key. "mchkey" matches the merchant seeded on the
            // server and is paid to follower o1 of wxdefault with an amount of 100.
            return new WX.RedPack(key, "1900000109", "wxdefault", "商城", "o1", 100, "恭喜发财", "127.0.0.1", "新年", "备注");
        }

        static string RedPacketsUnpaid()
        {
            var pack = Pack("mchkey");
            string xml = pack.GetPostData();
            // The signature is 32 characters long and appears in the posted XML as a CDATA sign
            // element.
            var res = new List<string> { pack.GetSign().Length.ToString(), xml.Contains("<sign><![CDATA[" + pack.GetSign() + "]]></sign>").ToString() };
            // Posting the XML without a certificate gets SUCCESS/FAIL/NOTENOUGH while PayRedPacks
            // is false.
            var reply = Transform.XmlToJson(WSCommon.Sendredpack(xml))["xml"];
            res.Add(reply["return_code"]["#cdata-section"] + "/" + reply["result_code"]["#cdata-section"] + "/" + reply["err_code"]["#cdata-section"]);
            // With the certificate the result is still FAIL, but the total of 100 and the bill
            // number come back.
            var sent = WSCommon.RedPackSend(pack, Certificate());
            res.Add(sent.return_code + "/" + sent.result_code + "/" + sent.total_amount + "/" + (sent.mch_billno == pack.mch_billno));
            // Signing with a key other than the merchant's gets the server's signature error
            // message.
            res.Add(WSCommon.RedPackSend(Pack("wrongkey"), Certificate()).return_msg);
            // Signing an empty RedPack throws, with a message about incomplete required
            // parameters.
            try { new WX.RedPack().GetSign(); }
            catch (Exception e) { res.Add(e.Message); }
            return string.Join("|", res);
        }

        static string RedPacketPaid()
        {
            var sent = WSCommon.RedPackSend(Pack("mchkey"), Certificate());
            return sent.return_code + "/" + sent.result_code;
        }

        [Fact]
        public void RedPacketsAreSignedAndPaidOnlyWhenTheBillingStandInIsToldTo()
        {
            // The flag is shared server state. The finally block switches paying off again, so
            // other tests see the unpaid state.
            WechatApi.Server.PayRedPacks = false;
            Assert.Equal("32|True|SUCCESS/FAIL/NOTENOUGH|SUCCESS/FAIL/100/True|签名错误|必填参数填写不完整！", RedPacketsUnpaid());
            WechatApi.Server.PayRedPacks = true;
            try
            {
                Assert.Equal("SUCCESS/SUCCESS", RedPacketPaid());
            }
            finally
            {
                WechatApi.Server.PayRedPacks = false;
            }
        }
    }
}
