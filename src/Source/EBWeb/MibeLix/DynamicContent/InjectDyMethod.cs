/*
 * InjectDyMethod bundles a key with four optional delegates over a Json.NET JToken. The condition
 * and replace delegates take the token and a string, while the before and after actions take only
 * the token. Every delegate stays null until a caller assigns it.
 */
using Newtonsoft.Json.Linq;
using System;

namespace MibeLix.DynamicContent
{
    public class InjectDyMethod
    {
        string _key;
        public string key
        {
            get { return _key; }
            set { _key = value; }
        }

        Func<JToken, string, bool> _condition;
        public Func<JToken, string, bool> condition
        {
            get { return _condition; }
            set { _condition = value; }
        }

        Action<JToken> _before;
        public Action<JToken> before
        {
            get { return _before; }
            set { _before = value; }
        }

        Func<JToken, string, object> _replace;
        public  Func<JToken, string, object> replace
        {
            get { return _replace; }
            set { _replace = value; }
        }

        Action<JToken> _after;
        public Action<JToken> after
        {
            get { return _after; }
            set { _after = value; }
        }      
    }
}
