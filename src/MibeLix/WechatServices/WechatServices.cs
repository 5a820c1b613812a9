/*
 * Groups WeChat reply and request models as nested classes of Wechat, and builds the signed XML
 * body for sending a red packet. Each RedPack constructor also generates its nonce_str and
 * mch_billno. Callers then set optional fields such as scene_id, consume_mch_id or risk_info and
 * call GetPostData, which writes each field as a CDATA element and ends with the value from
 * GetSign. GetSign joins the same fields as key=value pairs in ASCII key order, appends the API
 * key and returns the upper-case MD5 hex. RedPackRiskInfo supplies the URL-encoded risk_info
 * string that both methods use, and RedPackResponse receives the reply fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using EB_CORE;
using System.Web.Security;
using System.Text;

namespace MibeLix.WechatServices 
{
    public class Wechat
    {
        /// <summary>
        /// Shared reply shape; errcode is a string here, unlike the Int32 errcode in the card
        /// models.
        /// </summary>
        public class Response
        {
            private string errcode_;
            public string errcode { get { return errcode_; } set { errcode_ = value; } }
            private string errmsg_;
            public string errmsg { get { return errmsg_; } set { errmsg_ = value; } }
        }
        /// <summary>
        /// Adds the msg_id of a pushed message to the inherited errcode and errmsg.
        /// </summary>
        public class PushResponse:Response
        {
            private string msg_id_;
            public string msg_id { get { return msg_id_; } set { msg_id_ = value; } }
        }
        public class Poi
        {
            private string sid_;
            public string sid { get { return sid_; } set { sid_ = value; } }
            private string business_name_;
            public string business_name { get { return business_name_; } set { business_name_ = value; } }
            private string branch_name_;
            public string branch_name { get { return branch_name_; } set { branch_name_ = value; } }
        }
        public class RedPack
        {
            #region 必填参数
            private string key_;
            /// <summary>
            /// 商户API密钥
            /// </summary>
            public string key { get { return key_; } set { key_ = value; } }

            /// <summary>
            /// Only the constructors assign this, through the private setter, so each RedPack keeps
            /// one nonce for its lifetime and GetSign and GetPostData read the same value.
            /// </summary>
            private string nonce_str_;
            /// <summary>
            /// 随机字符串，不长于32位
            /// </summary>
            public string nonce_str
            {
                get
                {
                    return nonce_str_;                   
                }
                private set { nonce_str_ = value; }
            }

            /// <summary>
            /// Also generated once per instance by the constructors. The setter is private, so a
            /// caller cannot supply its own bill number, and sending the same object twice reuses
            /// this mch_billno.
            /// </summary>
            private string mch_billno_;
            /// <summary>
            /// 商户订单号
            /// </summary>
            public string mch_billno
            {
                get
                {
                    return mch_billno_;
                }
                private set { mch_billno_ = value; }
            }

            private string mch_id_;
            /// <summary>
            /// 商户号
            /// </summary>
            public string mch_id { get { return mch_id_; } set { mch_id_ = value; } }

            private string wxappid_;
            /// <summary>
            /// 微信分配的公众账号ID
            /// </summary>
            public string wxappid { get { return wxappid_; } set { wxappid_ = value; } }

            private string send_name_;
            /// <summary>
            /// 红包发送者名称
            /// </summary>
            public string send_name { get { return send_name_; } set { send_name_ = value; } }

            private string re_openid_;
            /// <summary>
            /// 接受红包的用户的openid
            /// </summary>
            public string re_openid { get { return re_openid_; } set { re_openid_ = value; } }

            /// <summary>
            /// An int in fen, so 100 is one yuan; GetSign tests only for 0.
            /// </summary>
            private int total_amount_;
            /// <summary>
            /// 付款金额，单位分
            /// </summary>
            public int total_amount { get { return total_amount_; } set { total_amount_ = value; } }

            /// <summary>
            /// 红包发放总人数
            /// </summary>
            private int total_num_ = 1;
            /// <summary>
            /// Starts at 1 and is always written to both the signature and the body, whether or not
            /// the caller changes it.
            /// </summary>
            public int total_num { get { return total_num_; } set { total_num_ = value; } }

            private string wishing_;
            /// <summary>
            /// 红包祝福语
            /// </summary>
            public string wishing { get { return wishing_; } set { wishing_ = value; } }

            private string client_ip_;
            /// <summary>
            /// 调用接口的机器Ip地址
            /// </summary>
            public string client_ip { get { return client_ip_; } set { client_ip_ = value; } }

            private string act_name_;
            /// <summary>
            /// 活动名称
            /// </summary>
            public string act_name { get { return act_name_; } set { act_name_ = value; } }

            private string remark_;
            /// <summary>
            /// 备注信息
            /// </summary>
            public string remark { get { return remark_; } set { remark_ = value; } }
            #endregion

            #region 非必填参数
            /// <summary>
            /// Optional, as is consume_mch_id: EB_CORE.NH.notNull decides whether the pair is
            /// included, and GetSign and GetPostData apply the same test so signature and body stay
            /// aligned.
            /// </summary>
            private string scene_id_;
            /// <summary>
            /// 发放红包使用场景，场景Id为必须参数（遍历请求需求，补充完整场景ID，目前支持6种场景ID）
            /// PRODUCT_1:商品促销；PRODUCT_2:抽奖；PRODUCT_3:虚拟物品兑奖；PRODUCT_4:企业内部福利；PRODUCT_5:渠道分润；PRODUCT_6:保险回馈
            /// </summary>
            public string scene_id { get { return scene_id_; } set { scene_id_ = value; } }

            /// <summary>
            /// Optional; when it is null, or when GetInfo returns only whitespace, the risk_info
            /// pair is left out of both the signature and the body.
            /// </summary>
            private RedPackRiskInfo risk_info_;
            /// <summary>
            /// 活动信息
            /// posttime:用户操作的时间戳;mobile:业务系统账号的手机号，国家代码-手机号。不需要+号;deviceid:mac 地址或者设备唯一标识 ;clientversion:用户操作的客户端版本。把值为非空的信息用key=value进行拼接，再进行urlencode
            /// urlencode(posttime=xx& mobile =xx&deviceid=xx&clientversion=xx)
            /// </summary>
            public RedPackRiskInfo risk_info { get { return risk_info_; } set { risk_info_ = value; } }

            private string consume_mch_id_;
            /// <summary>
            /// 资金授权商户号 
            /// 服务商替特约商户发放时使用
            /// </summary>
            public string consume_mch_id { get { return consume_mch_id_; } set { consume_mch_id_ = value; } }
            #endregion

            /// <summary>
            /// 构造红包对象
            /// </summary>
            public RedPack()
            {
                // This constructor only generates the two identifiers; every required field must
                // then be set through the properties before GetSign or GetPostData, which check
                // them.
                this.nonce_str = Helper.GetSingleUniqueKey(false);
                this.mch_billno = Helper.GetSingleUniqueKey(false);
            }

            /// <summary>
            /// 构造红包对象
            /// </summary>
            /// <param name="key"></param>
            /// <param name="mch_id"></param>
            /// <param name="wxappid"></param>
            /// <param name="send_name"></param>
            /// <param name="re_openid"></param>
            /// <param name="total_amount"></param>
            /// <param name="wishing"></param>
            /// <param name="client_ip"></param>
            /// <param name="act_name"></param>
            /// <param name="remark"></param>
            public RedPack(string key
                ,string mch_id, string wxappid, string send_name, string re_openid, int total_amount, string wishing, string client_ip, string act_name, string remark)
            {
                this.key = key;
                this.mch_id = mch_id;
                this.wxappid = wxappid;
                this.send_name = send_name;
                this.re_openid = re_openid;
                this.total_amount = total_amount;
                this.wishing = wishing;
                this.client_ip = client_ip;
                this.act_name = act_name;
                this.remark = remark;

                // Same generation as in the parameterless constructor, so both construction paths
                // end with nonce_str and mch_billno filled.
                this.nonce_str = Helper.GetSingleUniqueKey(false);
                this.mch_billno = Helper.GetSingleUniqueKey(false);
            }

            /// <summary>
            /// 生成红包签名
            /// </summary>
            /// <returns></returns>
            public string GetSign()
            {
                // Checks the required strings in one call, then hands the result and message to
                // EB_CORE's Error helper. scene_id, consume_mch_id and risk_info are optional and
                // not checked; nonce_str and mch_billno are left out because the constructors fill
                // them.
                EB_CORE.ExtensionMethod.Error(EB_CORE.NH.isNull(key, mch_id, wxappid, send_name, re_openid, wishing, client_ip, act_name, remark)
                    , "必填参数填写不完整！");
                EB_CORE.EX.Error(this.total_amount == 0, "红包金额不能为0！");
                // Pairs are appended in ASCII order of their names, from act_name to wxappid, with
                // key added last outside that order, e.g.
                // act_name=A&client_ip=B&mch_billno=...&wxappid=W&key=K. A new parameter must go
                // at its sorted position here and at the matching place in GetPostData, or the
                // signature will not match the body.
                var sign = new StringBuilder();
                // Values are appended as they are, with no URL encoding, except risk_info, which
                // GetInfo has already encoded.
                sign.Append("act_name=").Append(this.act_name);
                sign.Append("&client_ip=").Append(this.client_ip);
                if (EB_CORE.NH.notNull(this.consume_mch_id))
                    sign.Append("&consume_mch_id=").Append(this.consume_mch_id);
                sign.Append("&mch_billno=").Append(this.mch_billno);
                sign.Append("&mch_id=").Append(this.mch_id);
                sign.Append("&nonce_str=").Append(this.nonce_str);
                sign.Append("&re_openid=").Append(this.re_openid);
                sign.Append("&remark=").Append(this.remark);
                if (this.risk_info != null)
                {
                    var risk_info_Str = this.risk_info.GetInfo();
                    if (!string.IsNullOrWhiteSpace(risk_info_Str))
                        sign.Append("&risk_info=").Append(risk_info_Str);
                }
                if (EB_CORE.NH.notNull(this.scene_id))
                    sign.Append("&scene_id=").Append(this.scene_id);
                sign.Append("&send_name=").Append(this.send_name);
                sign.Append("&total_amount=").Append(this.total_amount);
                sign.Append("&total_num=").Append(this.total_num);
                sign.Append("&wishing=").Append(this.wishing);
                sign.Append("&wxappid=").Append(this.wxappid);
                sign.Append("&key=").Append(this.key);
                // HashPasswordForStoringInConfigFile with "MD5" returns the digest as a hex
                // string; ToUpper fixes the case, giving 32 upper-case hex characters.
                return FormsAuthentication.HashPasswordForStoringInConfigFile(sign.ToString(), "MD5").ToUpper();
            }

            /// <summary>
            /// 生成红包的消息体
            /// </summary>
            /// <returns></returns>
            public string GetPostData()
            {
                // Uses the same fields, the same optional-field tests and the same order as
                // GetSign, but leaves out key; the API key never appears in the body and is
                // carried only through the sign.
                var body = new StringBuilder();
                body.Append("<xml>");
                appendStr(body, "act_name", this.act_name);
                appendStr(body, "client_ip", this.client_ip);
                if (EB_CORE.NH.notNull(this.consume_mch_id))
                    appendStr(body, "consume_mch_id", this.consume_mch_id);
                appendStr(body, "mch_billno", this.mch_billno);
                appendStr(body, "mch_id", this.mch_id);
                appendStr(body, "nonce_str", this.nonce_str);
                appendStr(body, "re_openid", this.re_openid);
                appendStr(body, "remark", this.remark);
                if (this.risk_info != null)
                {
                    var risk_info_Str = this.risk_info.GetInfo();
                    if (!string.IsNullOrWhiteSpace(risk_info_Str))
                        appendStr(body, "risk_info", risk_info_Str);
                }
                if (EB_CORE.NH.notNull(this.scene_id))
                    appendStr(body, "scene_id", this.scene_id);
                appendStr(body, "send_name", this.send_name);
                // Numbers are written with ToString, which renders the int as GetSign's
                // StringBuilder.Append does, so body and signature carry the same text.
                appendStr(body, "total_amount", this.total_amount.ToString());
                appendStr(body, "total_num", this.total_num.ToString());
                appendStr(body, "wishing", this.wishing);
                appendStr(body, "wxappid", this.wxappid);
                // Calling GetSign here means the required-field and amount checks run every time a
                // body is built, and the sign element always follows the other fields.
                appendStr(body, "sign", this.GetSign());
                body.Append("</xml>");
                return body.ToString();
            }

            private void appendStr(StringBuilder str, string tag, string content)
            {
                // Each value sits in a CDATA section, so characters such as < or & need no
                // escaping; null content appends nothing and leaves an empty element.
                str.Append("<" + tag + "><![CDATA[").Append(content).Append("]]></" + tag + ">");
            }
        }
        public class RedPackRiskInfo
        {
            /// <summary>
            /// An int, so only values up to Int32.MaxValue fit; 0 or a negative value leaves
            /// posttime out of GetInfo.
            /// </summary>
            private int posttime_;
            public int posttime { get { return posttime_; } set { posttime_ = value; } }
            private string mobile_;
            public string mobile { get { return mobile_; } set { mobile_ = value; } }
            private string deviceid_;
            public string deviceid { get { return deviceid_; } set { deviceid_ = value; } }
            private string clientversion_;
            public string clientversion { get { return clientversion_; } set { clientversion_ = value; } }

            /// <summary>
            /// Builds risk_info from the fields that are set: posttime only when positive, and the
            /// strings only when not null or whitespace. They are joined with &amp; in the order
            /// posttime, mobile, deviceid, clientversion, then the whole text is URL-encoded,
            /// separators included: posttime=100 and deviceid=abc give
            /// posttime%3d100%26deviceid%3dabc. With nothing set the result is empty, and RedPack
            /// then omits it.
            /// </summary>
            public string GetInfo()
            {
                var list = new List<string>();
                if (this.posttime > 0)
                    list.Add("posttime=" + this.posttime);
                if (!string.IsNullOrWhiteSpace(this.mobile))
                    list.Add("mobile=" + this.mobile);
                if (!string.IsNullOrWhiteSpace(this.deviceid))
                    list.Add("deviceid=" + this.deviceid);
                if (!string.IsNullOrWhiteSpace(this.clientversion))
                    list.Add("clientversion=" + this.clientversion);
                return HttpUtility.UrlEncode(string.Join("&", list));
            }
        }
        /// <summary>
        /// Reply to a red-packet send; every field is a string, total_amount included, so callers
        /// parse numbers themselves.
        /// </summary>
        public class RedPackResponse
        {
            private string return_code_;
            /// <summary>
            /// 返回编码：
            /// SUCCESS/FAIL
            /// 此字段是通信标识，非红包发放结果标识，红包发放是否成功需要查看result_code来判断
            /// </summary>
            public string return_code { get { return return_code_; } set { return_code_ = value; } }
            private string return_msg_;
            /// <summary>
            /// 返回描述，如非空，为错误原因
            /// 签名失败
            /// 参数格式校验错误
            /// </summary>
            public string return_msg { get { return return_msg_; } set { return_msg_ = value; } }

            #region 以下字段在return_code 为SUCCESS的时候有返回
            private string result_code_;
            /// <summary>
            /// 业务结果
            /// </summary>
            public string result_code { get { return result_code_; } set { result_code_ = value; } }
            private string err_code_;
            /// <summary>
            /// 错误码信息
            /// </summary>
            public string err_code { get { return err_code_; } set { err_code_ = value; } }
            private string err_code_des_;
            /// <summary>
            /// 帐号余额不足，请到商户平台充值后再重新发起本请求。
            /// 非法请求，请求可能来自修改后的商户系统。
            /// RiskInfo参数必传，请参考获取参数接口。
            /// 无法确定该代金券发放规则，请核实代金券批次是否属于本商户号，并检查代金券领用规则。
            /// 订单超时，请重试。
            /// 网络超时，请确认红包是否发送成功，再决定是否重试。
            /// 接口维护中，请商户系统稍后再试。 
            /// 红包已经领取。
            /// 代金券使用失败。
            /// 请求的金额超过单笔付款的上限。
            /// </summary>
            public string err_code_des { get { return err_code_des_; } set { err_code_des_ = value; } }
            
            /// <summary>
            /// These echo the request's identifiers and amount; a caller can match them against the
            /// RedPack it sent, for example by mch_billno.
            /// </summary>
            private string mch_billno_;
            public string mch_billno { get { return mch_billno_; } set { mch_billno_ = value; } }
            private string mch_id_;
            public string mch_id { get { return mch_id_; } set { mch_id_ = value; } }
            private string wxappid_;
            public string wxappid { get { return wxappid_; } set { wxappid_ = value; } }
            private string re_openid_;
            public string re_openid { get { return re_openid_; } set { re_openid_ = value; } }
            private string total_amount_;
            public string total_amount { get { return total_amount_; } set { total_amount_ = value; } }
            #endregion
        }
    }
}
