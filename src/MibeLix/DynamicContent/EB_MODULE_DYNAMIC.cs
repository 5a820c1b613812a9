/*
 * EB_MODULE_DYNAMIC is a string-only record of a module: its code, description, main table and
 * delete flag, plus seven identifiers for list config, list data, record config, record data,
 * insert, update and delete. GetCustMethodList gathers only those seven identifiers into a list.
 * ColumnInfo is a separate holder for a column's id, description and type.
 */
using System.Collections.Generic;

namespace MibeLix.DynamicContent
{
    public class EB_MODULE_DYNAMIC
    {
        string _EB_MODULE_CODE;
        string _EB_MODULE_DESC;
        string _EB_LISTCONFIG_JMID;
        string _EB_LISTDATA_JMID;
        string _EB_RECORDCONFIG_JMID;
        string _EB_RECORDDATA_JMID;
        string _EB_INSERT_JMID;
        string _EB_UPDATE_JMID;
        string _EB_DELETE_JMID;
        string _EB_MAIN_TABLE;
        /// <summary>
        /// The delete flag is held as a string, not a bool, so its meaning rests on whatever text
        /// callers store.
        /// </summary>
        string _EB_ISDELETE;

        public string EB_MODULE_CODE
        {
            get { return _EB_MODULE_CODE; }
            set { _EB_MODULE_CODE = value; }
        }
        public string EB_MODULE_DESC
        {
            get { return _EB_MODULE_DESC; }
            set { _EB_MODULE_DESC = value; }
        }
        public string EB_LISTCONFIG_JMID
        {
            get { return _EB_LISTCONFIG_JMID; }
            set { _EB_LISTCONFIG_JMID = value; }
        }
        public string EB_LISTDATA_JMID
        {
            get { return _EB_LISTDATA_JMID; }
            set { _EB_LISTDATA_JMID = value; }
        }
        public string EB_RECORDCONFIG_JMID
        {
            get { return _EB_RECORDCONFIG_JMID; }
            set { _EB_RECORDCONFIG_JMID = value; }
        }
        public string EB_RECORDDATA_JMID
        {
            get { return _EB_RECORDDATA_JMID; }
            set { _EB_RECORDDATA_JMID = value; }
        }
        public string EB_INSERT_JMID
        {
            get { return _EB_INSERT_JMID; }
            set { _EB_INSERT_JMID = value; }
        }
        public string EB_UPDATE_JMID
        {
            get { return _EB_UPDATE_JMID; }
            set { _EB_UPDATE_JMID = value; }
        }
        public string EB_DELETE_JMID
        {
            get { return _EB_DELETE_JMID; }
            set { _EB_DELETE_JMID = value; }
        }
        public string EB_MAIN_TABLE
        {
            get { return _EB_MAIN_TABLE; }
            set { _EB_MAIN_TABLE = value; }
        }
        public string EB_ISDELETE
        {
            get { return _EB_ISDELETE; }
            set { _EB_ISDELETE = value; }
        }

        /// <summary>
        /// Builds a new list on each call, in a fixed order: list config, list data, record config,
        /// record data, insert, update, delete. Unset identifiers appear as null entries and
        /// repeated identifiers are kept, so the count is always seven. Editing the returned list
        /// does not change the properties. The code, description, main table and delete flag are
        /// left out.
        /// </summary>
        public List<string> GetCustMethodList()
        {
            return new List<string>() {
                this.EB_LISTCONFIG_JMID,
                this.EB_LISTDATA_JMID,
                this.EB_RECORDCONFIG_JMID,
                this.EB_RECORDDATA_JMID,
                this.EB_INSERT_JMID,
                this.EB_UPDATE_JMID,
                this.EB_DELETE_JMID
            };
        }

    }

    /// <summary>
    /// ColumnInfo holds three strings per column, and none is required or checked.
    /// </summary>
    public class ColumnInfo {
        string _ColID;

        public string ColID
        {
            get { return _ColID; }
            set { _ColID = value; }
        }

        string _ColDesc;
        public string ColDesc
        {
            get { return _ColDesc; }
            set { _ColDesc = value; }
        }

        string _ColType;
        public string ColType
        {
            get { return _ColType; }
            set { _ColType = value; }
        }
    }
}
