/*
 * Merges versioned content entries in a JSON array into their base entries, then removes every
 * entry whose key is composite. The other classes are plain property holders for parameters,
 * expressions and requests. ElVersion finds items whose EB_CONTENT_KEY has the form base||suffix
 * and match the requested version. It copies three fields from each onto the first item keyed
 * exactly base, then deletes all composite-key items, whether applied or not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Data;
namespace MibeLix.DynamicContent
{
    public static class JThelper
    {
        /// <summary>
        /// Extension on a token whose children are objects that each carry EB_CONTENT_KEY; the
        /// token must be a JArray, since the removal step casts it, and any failure is rethrown as
        /// a plain Exception wrapping the original.
        /// </summary>
        public static void ElVersion(this JToken jr,string version)
        {
            try
            {
                var multiKeys = jr.Where(o => o["EB_CONTENT_KEY"].ToString().Contains("||")).ToList();
                // LastIndexOf > 0 requires the version text to appear somewhere after the first
                // character; for key TITLE||v2 and version v2 it returns 7, so that entry
                // qualifies.
                var newkeyList = multiKeys.Where(o => o["EB_CONTENT_KEY"].ToString().LastIndexOf(version) > 0).ToList();
                newkeyList.ForEach(o => {
                    string[] str = o["EB_CONTENT_KEY"].ToString().Split(new string[] { "||" }, StringSplitOptions.None);
                    // str[0] is the text before the first ||, for example TITLE; if several
                    // versioned entries share a base, the later one in array order wins because
                    // each overwrites the same target.
                    var latest = jr.Where(r => r["EB_CONTENT_KEY"].ToString() == str[0]).FirstOrDefault();
                    if (latest!=null)
                    {
                        latest["EB_CONTENT_VALUE"] = o["EB_CONTENT_VALUE"].ToString();
                        latest["EB_CONTENT_DESC"] = o["EB_CONTENT_DESC"].ToString();
                        latest["EB_LASTMODIFY_DATETIME"] = o["EB_LASTMODIFY_DATETIME"].ToString();
                    }                    
                });
                // Removal walks the materialized multiKeys list rather than jr, so the array is
                // not changed while it is being enumerated; entries that matched no version are
                // removed as well.
                var jArray = (JArray)jr;
                foreach (JToken old in multiKeys)
                {
                    jArray.Remove(old);
                }
            }
           catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message, ex);
            }
        }
    }



    public class JsonParam
    {
        string _key;
        public string key
        {
            get { return _key; }
            set { _key = value; }
        }

        string _value;
        public string value
        {
            get { return _value; }
            set { _value = value; }
        }

        bool _necessary;
        public bool necessary
        {
            get { return _necessary; }
            set { _necessary = value; }
        }
    }

    public class ShotJsonParam
    {

        string _key;
        public string key
        {
            get { return _key; }
            set { _key = value; }
        }

        string _value;
        public string value
        {
            get { return _value; }
            set { _value = value; }
        }


    }


    /// <summary>
    /// 实体参数类
    /// </summary>
    public class InnerParam
    {
        string _EB_SQL_ID;
        public string EB_SQL_ID
        {
            get { return _EB_SQL_ID; }
            set { _EB_SQL_ID = value; }
        }

        string _EB_PROPERTY;
        public string EB_PROPERTY
        {
            get { return _EB_PROPERTY; }
            set { _EB_PROPERTY = value; }
        }

        string _EB_PARAM_KEY;
        public string EB_PARAM_KEY
        {
            get { return _EB_PARAM_KEY; }
            set { _EB_PARAM_KEY = value; }
        }

        int _EB_LEVEL;
        public int EB_LEVEL
        {
            get { return _EB_LEVEL; }
            set { _EB_LEVEL = value; }
        }

    }

    public class Exp
    {

        string _EB_SQL_ID;
        public string EB_SQL_ID
        {
            get { return _EB_SQL_ID; }
            set { _EB_SQL_ID = value; }
        }

        string _EB_EXP_KEY;
        public string EB_EXP_KEY
        {
            get { return _EB_EXP_KEY; }
            set { _EB_EXP_KEY = value; }
        }

        string _EB_PARAM_KEY;
        public string EB_PARAM_KEY
        {
            get { return _EB_PARAM_KEY; }
            set { _EB_PARAM_KEY = value; }
        }

        string _EB_EXP_CONTENT;
        public string EB_EXP_CONTENT
        {
            get { return _EB_EXP_CONTENT; }
            set { _EB_EXP_CONTENT = value; }
        }

        /// <summary>
        /// Unlike the other members this is a public field, initialised to an empty string rather
        /// than null.
        /// </summary>
        public string EB_REPLACE_CONTENT = "";

    }






    public class DyContentRequest {

        string _EB_ID;
        public string EB_ID
        {
            get { return _EB_ID; }
            set { _EB_ID = value; }
        }

        List<JsonParam> _li;
        /// <summary>
        /// Having no access modifier, this property is private and is reachable only inside the
        /// class.
        /// </summary>
        List<JsonParam> LI
        {
            get { return _li; }
            set { _li = value; }
        }
    }
}
