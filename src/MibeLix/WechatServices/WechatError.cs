/*
 * Declares a contract with settable errcode and errmsg string properties.
 */
namespace MibeLix.WechatServices
{
    public interface WechatError
    {
        string errcode { get; set; }
        string errmsg { get; set; }
    }
}
