/*
 * Holds the reply to a card-colour query: an error code and message, plus a list of colours that
 * each pair a display name with a HEX value. The colours list starts empty rather than null, so
 * callers can enumerate it before anything is added.
 */
using System;

namespace MibeLix.WechatServices
{
    /// <summary>
    /// 卡券颜色
    /// </summary>
    public class WechatCardColor_G
    {
        private Int32 errcode_;
        public Int32 errcode { get { return errcode_; } set { errcode_ = value; } }
        private String errmsg_;
        public String errmsg { get { return errmsg_; } set { errmsg_ = value; } }
        public System.Collections.Generic.List<WechatCardColorItem_G> colors = new System.Collections.Generic.List<WechatCardColorItem_G>();
    }
    public class WechatCardColorItem_G
    {
        private String name_;
        /// <summary>
        /// 该颜色的前台显示名，如Color010。
        /// </summary>
        public String name { get { return name_; } set { name_ = value; } }
        private String value_;
        /// <summary>
        /// 该颜色取值，HEX格式。
        /// </summary>
        public String value { get { return value_; } set { value_ = value; } }
    }
}
