using System.Collections.Generic;
using Newtonsoft.Json;
using System.Web;
using System.Collections.Concurrent;

namespace MibeLix
{
    /// <summary>
    /// 多维内存快照数据结构
    /// </summary>
    public class MemoryGroup
    {
        /// <summary>
        /// 快照纬度
        /// </summary>
        public List<string> Keys { get; set; }
        /// <summary>
        /// 快照集合
        /// </summary>
        public List<BI_Measure> Summary { get; set; }
    }
}
