/*
 * Holds one site's Web.config edits: SiteName picks the folder under the running path, and wcs_li
 * lists the XPath changes that UpdateWebConfig applies in order.
 */
using System.Collections.Generic;
using EB_CORE.Transform;

namespace MibeLix.Installation
{
    public class Web_Config
    {
        private string sitename;
        private List<WebConfigSetting> settings;

        /// <summary>
        /// 站点编号
        /// </summary>
        public string SiteName
        {
            get { return sitename; }
            set { sitename = value; }
        }

        public List<WebConfigSetting> wcs_li
        {
            get { return settings; }
            set { settings = value; }
        }
    }
}
