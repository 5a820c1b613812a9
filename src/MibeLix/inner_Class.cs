using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MibeLix
{
    /// <summary>
    /// Holds a user and crc with request and response bodies as strings, while reqtime is a
    /// DateTime rather than text.
    /// </summary>
    public class ApiCache
    {
        public string user { get; set; }
        public string crc { get; set; }

        public DateTime reqtime { get; set; }

        public string reqdata { get; set; }

        public string resdata { get; set; }
    }

    public class TableStatus
    {
        public string EB_TABLENAME { get; set; }
        public string EB_MAXTIME { get; set; }

        public string EB_LASTUPDATE { get; set; }

    }

    /// <summary>
    /// Adds rows to TableStatus, each row a dictionary from string key to untyped object, so
    /// callers cast values themselves.
    /// </summary>
    public class DownData: TableStatus
    {
        public List<Dictionary<string, object>> data { get; set; }
    }
    /// <summary>
    /// Every field is a string, including date and time, so parsing and formatting happen outside
    /// this class.
    /// </summary>
    public class CloudRequest
    {
        public string method { get; set; }//请求类型
        public string reqdate { get; set; }//请求日期
        public string reqtime { get; set; }//请求时间
        public string crc { get; set; }//crc校验
        public string sign { get; set; }//sign加密校验
        public string user { get; set; }//请求用户号
        public string data { get; set; }//请求数据
    }

    //数据返回类
    public class CloudResponse
    {
        /// <summary>
        /// errcode is text, so checks against it are string comparisons.
        /// </summary>
        public string errcode { get; set; }

        public string errmsg { get; set; }

        public string crc { get; set; }

        public string processtime { get; set; }

        public string data { get; set; }
    }

    public class CloudUser
    {
        public string EB_USER_ID { get; set; }
        public string EB_USER_KEY { get; set; }

        public DateTime LAST_VISIT { get; set; }

        public DateTime LAST_SUCCESS_VISIT { get; set; }

        public bool IS_ONLINE { get; set; }

        public string STATUS_DESC { get; set; }

        public int EB_ISSTOP { get; set; }

        /// <summary>
        /// Has no initializer, so it stays null until assigned.
        /// </summary>
        public List<EB_APP_INFO> APPS_LI { get; set; }
    }

}
