/*
 * Plain data holders that describe a table action. ActionTable carries a table name, key and
 * property strings and an action type, plus a list of key names and a list of typed ActionField
 * columns. Nothing here checks the string fields against the lists, so callers fill both.
 */
using System.Collections.Generic;

namespace MibeLix.DynamicContent
{
    public class ActionTable
    {
        string _EB_TABLE;
        public string EB_TABLE
        {
            get { return _EB_TABLE; }
            set { _EB_TABLE = value; }
        }

        string _EB_PKEYS;
        public string EB_PKEYS
        {
            get { return _EB_PKEYS; }
            set { _EB_PKEYS = value; }
        }

        string _EB_PROPERTY;
        public string EB_PROPERTY
        {
            get { return _EB_PROPERTY; }
            set { _EB_PROPERTY = value; }
        }

        string _EB_ACTIONTYPE;
        public string EB_ACTIONTYPE
        {
            get { return _EB_ACTIONTYPE; }
            set { _EB_ACTIONTYPE = value; }
        }

        /// <summary>
        /// Both lists start empty rather than null, so callers can Add at once. They are public
        /// fields, so a caller may still replace them.
        /// </summary>
        public List<string> li_key = new List<string>();
        public List<ActionField> li_field = new List<ActionField>();
    }

    public class ActionField
    {
        string _COLUMN_NAME;
        public string COLUMN_NAME
        {
            get { return _COLUMN_NAME; }
            set { _COLUMN_NAME = value; }
        }

        string _DATA_TYPE;
        public string DATA_TYPE
        {
            get { return _DATA_TYPE; }
            set { _DATA_TYPE = value; }
        }
    }
}
