using Microsoft.Win32;
using Microsoft.Web.Administration;
using System.Web;

namespace MibeLix
{
    public class LangObj
    {
        /// <summary>
        /// 输入类型 1：含mL，2：含$
        /// </summary>
        public string Input{ get; set; }
        /// <summary>
        /// 输出类型 1：含mL，2：含$
        /// </summary>
        public string Output { get; set; }
    }
}
