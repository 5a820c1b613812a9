using ICSharpCode.SharpZipLib.Zip;

namespace MibeLix
{
    /// <summary>
    /// 多维分析关联块
    /// </summary>
    public class EB_BI_LINK
    {
        /// <summary>
        /// 关联目标立方体ID
        /// </summary>
        public string EB_CUBE_ID { get; set; }
        /// <summary>
        /// 关联所使用的SQL语句
        /// </summary>
        public string EB_LINK_SQL { get; set; }
        /// <summary>
        /// 关联中外键
        /// </summary>
        public string EB_FK { get; set; }
        /// <summary>
        /// 关联的json模型定义
        /// </summary>
        public string EB_LINK_JSON { get; set; }
        /// <summary>
        /// 描述
        /// </summary>
        public string EB_DESC { get; set; } 
    }
}
