/*
 * Models a card query reply as an error code and message plus a card holding card_type,
 * deal_detail and a groupon block. All three types carry the Obsolete attribute. The groupon block
 * reuses the creation-side WechatCardItemBaseInfo_C, so any field added there also appears in this
 * reply shape.
 */
using System;

namespace MibeLix.WechatServices
{
    /// <summary>
    /// 微信卡券查询_回复模型结构
    /// 该对象（WechatCard_G）全部（共计4个）作废，已新建对象接替之：{WechatCard_GResponse}
    /// 新增理由：
    /// 1、JSON转对象时，默认第一个对象为宿主对象，之后才是子对象。而微信API回复的JSON，也确实是符合该结构，但为了避免不必要的麻烦，所以新增对象接替之
    /// 2、为了规范命名，将“_G”替换为“_G_Response“,原因是查看源代码时，看到_G以为是其他项目模块，理解反复查看而耽搁时间
    /// </summary>
    [Obsolete]
    public class WechatCard_G
    {
        private Int32 errcode_;
        /// <summary>
        /// 错误码
        /// </summary>
        public Int32 errcode { get { return errcode_; } set { errcode_ = value; } }
        private String errmsg_;
        /// <summary>
        /// 错误
        /// </summary>
        public String errmsg { get { return errmsg_; } set { errmsg_ = value; } }
        /// <summary>
        /// Created eagerly so card is never null before a value is assigned.
        /// </summary>
        public WechatCardItem_G card = new WechatCardItem_G();
    }
    [Obsolete]
    public class WechatCardItem_G
    {
        private string card_type_;
        /// <summary>
        /// 优惠券类型
        /// </summary>
        public string card_type { get { return card_type_; } set { card_type_ = value; } }
        /// <summary>
        /// 团购详情。
        /// </summary>
        private string deal_detail_;
        public string deal_detail { get { return deal_detail_; } set { deal_detail_ = value; } }
        public WechatCardItemBase_G groupon = new WechatCardItemBase_G();
    }
    [Obsolete]
    public class WechatCardItemBase_G
    {
        public WechatCardItemBaseInfo_C base_info = new WechatCardItemBaseInfo_C();
    }
}
