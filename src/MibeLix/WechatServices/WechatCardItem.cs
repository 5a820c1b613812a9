/*
 * Builds the nested request model for creating a groupon card. WechatCard_C wraps one
 * WechatCardItem_C, whose groupon member holds a base_info block. That block carries the display
 * text, colour, code type, sharing flags, custom and promotion entries, a date_info block, a sku
 * quantity and a list of store IDs. Every nested member is created by its field initializer, so a
 * new WechatCard_C already has the full tree and callers only set leaf values, such as
 * card.groupon.base_info.sku.quantity. Property names match the keys a name-based serializer
 * writes, so renaming any of them changes the output. WechatCardType_C is a separate name/key pair
 * that no other type here references.
 */
using System;
using System.Collections.Generic;
using EB_CORE;
using Newtonsoft.Json;

namespace MibeLix.WechatServices
{
    /// <summary>
    /// 创建卡券时通用参数模型结构类-卡券
    /// </summary>
    public class WechatCard_C
    {
        /// <summary>
        /// Created eagerly so callers can assign card.card_type and deeper values right after
        /// construction, with no null check.
        /// </summary>
        public WechatCardItem_C card = new WechatCardItem_C();
    }
    /// <summary>
    /// 创建卡券时通用参数模型结构类-卡券的类型：团购券
    /// </summary>
    public class WechatCardType_C
    {
        private String name_;
        /// <summary>
        /// The public names differ from the backing fields, so a name-based serializer writes
        /// WechatCardTypeName and WechatCardTypeKey, not name and key.
        /// </summary>
        public String WechatCardTypeName { get { return name_; } set { name_ = value; } }
        private String key_;
        public String WechatCardTypeKey { get { return key_; } set { key_ = value; } }
    }
    /// <summary>
    /// 创建卡券时通用参数模型结构类-卡券的类型：团购券
    /// </summary>
    public class WechatCardItem_C
    {
        /// <summary>
        /// No constructor sets this; it stays null until the caller assigns it, even though groupon
        /// below is already populated.
        /// </summary>
        private string card_type_;
        /// <summary>
        /// 卡券类型
        /// </summary>
        public string card_type { get { return card_type_; } set { card_type_ = value; } }
        /// <summary>
        /// 团购详情。
        /// </summary>
        private string deal_detail_;
        public string deal_detail { get { return deal_detail_; } set { deal_detail_ = value; } }
        /// <summary>
        /// Always non-null after construction; the member is named groupon whatever card_type
        /// holds, so this model carries only the groupon layout.
        /// </summary>
        public WechatCardItemBase_C groupon = new WechatCardItemBase_C();
    }
    /// <summary>
    /// 创建卡券时通用参数模型结构类-基础数据性
    /// </summary>
    public class WechatCardItemBase_C
    {
        /// <summary>
        /// Created eagerly so base_info fields can be assigned directly, e.g.
        /// groupon.base_info.title.
        /// </summary>
        public WechatCardItemBaseInfo_C base_info = new WechatCardItemBaseInfo_C();
    }
    /// <summary>
    /// 创建卡券时通用参数模型结构类-基础数据性:基本信息
    /// </summary>
    public class WechatCardItemBaseInfo_C
    {
        #region API参数赋值
        /// <summary>
        /// 卡券的商户logo，建议像素为300*300
        /// </summary>
        private string logo_url_;
        public string logo_url { get { return logo_url_; } set { logo_url_ = value; } }
        /// <summary>
        /// 商家名称，商户名，不能为空
        /// </summary>
        private string brand_name_;
        public string brand_name { get { return brand_name_; } set { brand_name_ = value; } }
        /// <summary>
        /// 码型 
        /// CODE_TYPE_TEXT 文本 
        /// CODE_TYPE_BARCODE 一维码 
        /// CODE_TYPE_QRCODE 二维码 
        /// CODE_TYPE_ONLY_QRCODE 二维码无code显示 
        /// CODE_TYPE_ONLY_BARCODE 一维码无code显示
        /// CODE_TYPE_NONE 不显示code和条形码类型
        /// </summary>
        private string code_type_;
        /// <summary>
        /// Nothing here limits the value to the listed code types; any string is stored as given.
        /// </summary>
        public string code_type { get { return code_type_; } set { code_type_ = value; } }
        /// <summary>
        /// 卡券名称、标题，不能超过9个汉字或18字符
        /// </summary>
        private string title_;
        public string title { get { return title_; } set { title_ = value; } }
        /// <summary>
        /// 卡券副标题
        /// </summary>
        private string sub_title_;
        public string sub_title { get { return sub_title_; } set { sub_title_ = value; } }
        /// <summary>
        /// 只能传值为Color010|Color020|Color030|Color040|Color050|Color060|Color070|Color080类型，数据格式为Color010
        /// </summary>
        private string color_;
        /// <summary>
        /// Stored as given; nothing here checks it against the Color010 to Color080 list. Those are
        /// the same kind of names returned in WechatCardColorItem_G.name.
        /// </summary>
        public string color { get { return color_; } set { color_ = value; } }
        /// <summary>
        /// 卡券使用提醒，建议字数12汉字内
        /// </summary>
        private string notice_;
        public string notice { get { return notice_; } set { notice_ = value; } }
        /// <summary>
        /// 客服电话
        /// </summary>
        private string service_phone_;
        public string service_phone { get { return service_phone_; } set { service_phone_ = value; } }
        /// <summary>
        /// 卡券使用说明。
        /// </summary>
        private string description_;
        public string description { get { return description_; } set { description_ = value; } }
        /// <summary>
        /// 可限制用户领取该卡券的次数。默认无限制。首次领取后才计数。置0则表示该卡券不可领取。
        /// 设为数字可以限制用户领券数量
        /// </summary>
        private decimal get_limit_;
        /// <summary>
        /// A decimal that holds the default 0 until assigned, so a caller who wants any other limit
        /// must set it.
        /// </summary>
        public decimal get_limit { get { return get_limit_; } set { get_limit_ = value; } }
        /// <summary>
        /// 自定义code，默认false
        /// </summary>
        private bool use_custom_code_;
        /// <summary>
        /// Like every bool field here, this defaults to false, which matches the stated defaults;
        /// these flags only need setting when true.
        /// </summary>
        public bool use_custom_code { get { return use_custom_code_; } set { use_custom_code_ = value; } }
        /// <summary>
        /// 自定义openId，默认false
        /// </summary>
        private bool bind_openid_;
        public bool bind_openid { get { return bind_openid_; } set { bind_openid_ = value; } }
        /// <summary>
        /// 卡券是否可转赠
        /// </summary>
        private bool can_share_;
        public bool can_share { get { return can_share_; } set { can_share_ = value; } }
        /// <summary>
        /// 卡券是否可分享给好友
        /// </summary>
        private bool can_give_friend_;
        public bool can_give_friend { get { return can_give_friend_; } set { can_give_friend_ = value; } }
        /// <summary>
        /// 微信会员卡独有参数 
        /// 卡券顶部居中的url名称，仅
        /// 微信会员卡适用
        /// 长度限制在15个汉字内
        /// </summary>
        private string custom_url_name_;
        /// <summary>
        /// The length limits given in these comments are not enforced here; over-long text passes
        /// through unchanged.
        /// </summary>
        public string custom_url_name { get { return custom_url_name_; } set { custom_url_name_ = value; } }
        /// <summary>
        /// 卡券顶部居中的url，与custom_url_name 字段共同使用；
        /// 长度限制在15个汉字内
        /// </summary>
        private string custom_url_;
        public string custom_url { get { return custom_url_; } set { custom_url_ = value; } }
        /// <summary>
        /// 显示在入口右侧的tips的，如：摇一摇。
        /// 长度限制在6个汉字内
        /// </summary>
        private string custom_url_sub_title_;
        public string custom_url_sub_title { get { return custom_url_sub_title_; } set { custom_url_sub_title_ = value; } }
        /// <summary>
        /// 营销场景的自定义入口名称。 
        /// 长度限制在5个汉字内
        /// </summary>
        private string promotion_url_name_;
        public string promotion_url_name { get { return promotion_url_name_; } set { promotion_url_name_ = value; } }
        /// <summary>
        /// 入口跳转外链的地址链接
        /// </summary>
        private string promotion_url_;
        public string promotion_url { get { return promotion_url_; } set { promotion_url_ = value; } }
        /// <summary>
        /// 第三方来源名，例如同程旅游、大众点评。
        /// 长度限制在9个汉字内
        /// </summary>
        private string source_;
        public string source { get { return source_; } set { source_ = value; } }
        #endregion
        /// <summary>
        /// date_info and sku are created empty, so their decimal fields read 0 until the caller
        /// sets them.
        /// </summary>
        public WechatCardItemBaseInfoDate_C date_info = new WechatCardItemBaseInfoDate_C();
        public WechatCardItemBaseInfoSku_C sku = new WechatCardItemBaseInfoSku_C();
        /// <summary>
        /// Starts as an empty list rather than null; IDs are held as decimal, like the other
        /// numeric fields in this model.
        /// </summary>
        public List<decimal> location_id_list = new List<decimal>(); //多个POI 门店ID列表（满足在列表中设置的多个地址即可使用卡券）
    }
    /// <summary>
    /// 使用时间段优惠券卡发放数量信息
    /// 当screen_mode=USE_TIME时，发放优惠券的模式，目前支持三个模式： 
    /// 1.”RECEIVE”:领取时间，表示用户领取优惠券之后可以立刻使用，如用户在8月10号领券则立刻可用； 
    /// 2.”FIX_TIME_RANGE”，表示优惠券可使用的时间段是固定的，如优惠券统一设置为8月10号-8月20号可用，则8月10号或8月15号领取的优惠券规定8月20号所有用户同时失效； 
    /// 3.”deadline_after”,表示通过相对时间设置优惠券的生效截至时间，如用户在10号领券，设置1天后过期，则11号24点过期
    /// </summary>
    public class WechatCardItemBaseInfoDate_C
    {
        private decimal type_;
        public decimal type { get { return type_; } set { type_ = value; } }
        /// <summary>
        /// Both timestamps are decimals that default to 0; nothing here checks that end_timestamp
        /// comes after begin_timestamp.
        /// </summary>
        private decimal begin_timestamp_;
        public decimal begin_timestamp { get { return begin_timestamp_; } set { begin_timestamp_ = value; } }
        private decimal end_timestamp_;
        public decimal end_timestamp { get { return end_timestamp_; } set { end_timestamp_ = value; } }
    }
    /// <summary>
    /// 使用时间段优惠券卡发放数量信息
    /// </summary>
    public class WechatCardItemBaseInfoSku_C
    {
        /// <summary>
        /// Defaults to 0 and has no range check.
        /// </summary>
        private decimal quantity_;
        public decimal quantity { get { return quantity_; } set { quantity_ = value; } }
    }
}
