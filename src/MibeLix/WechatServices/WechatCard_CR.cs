/*
 * Holds the reply to a card-creation call: errcode as an Int32, errmsg, and card_id, the
 * identifier returned for the new card.
 */
using System;
using EB_CORE;
using Newtonsoft.Json;

namespace MibeLix.WechatServices
{
    /// <summary>
    /// 创建卡券回复数据模型结构
    /// </summary>
    public class WechatCard_CR
    {
        private Int32 errcode_;
        public Int32 errcode { get { return errcode_; } set { errcode_ = value; } }
        private String errmsg_;
        public String errmsg { get { return errmsg_; } set { errmsg_ = value; } }
        private String card_id_;
        public String card_id { get { return card_id_; } set { card_id_ = value; } }
    }
}
