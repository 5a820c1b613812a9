/*
 * EB_PERMITINFO_DY is a string-only permission record: a code, description, last modifier, node
 * level and parent code, plus delete, URL, icon, module and data-permission fields. The node level
 * and the flags are kept as strings, so no numeric or boolean check happens here.
 */
namespace MibeLix.DynamicContent
{
    public class EB_PERMITINFO_DY
    {
        string _EB_PERMIT_CODE;
        string _EB_DESC;
        string _EB_LASTMODIFYBY;
        string _INT_NODELEVEL;
        string _STR_PERMITCODE;
        string _EB_ISDELETE;
        string _EB_URL;
        string _EB_ICON;
        string _EB_ISMOUDLUE;
        string _EB_ISDATAPERMIT;

        /// <summary>
        /// Several properties do not share names with their backing fields. STR_PERMIT_CODE and
        /// STR_DESC store into _EB_PERMIT_CODE and _EB_DESC, and STR_PARENTCODE stores into
        /// _STR_PERMITCODE, so trace a value by its property name.
        /// </summary>
        public string STR_PERMIT_CODE
        {
            get { return _EB_PERMIT_CODE; }
            set { _EB_PERMIT_CODE = value; }
        }
        public string STR_DESC
        {
            get { return _EB_DESC; }
            set { _EB_DESC = value; }
        }
        public string EB_LASTMODIFYBY
        {
            get { return _EB_LASTMODIFYBY; }
            set { _EB_LASTMODIFYBY = value; }
        }
        public string INT_NODELEVEL
        {
            get { return _INT_NODELEVEL; }
            set { _INT_NODELEVEL = value; }
        }
        public string STR_PARENTCODE
        {
            get { return _STR_PERMITCODE; }
            set { _STR_PERMITCODE = value; }
        }
        public string EB_ISDELETE
        {
            get { return _EB_ISDELETE; }
            set { _EB_ISDELETE = value; }
        }
        
        public string EB_URL
        {
            get { return _EB_URL; }
            set { _EB_URL = value; }
        }
        public string EB_ICON
        {
            get { return _EB_ICON; }
            set { _EB_ICON = value; }
        }
        public string EB_ISMOUDLUE
        {
            get { return _EB_ISMOUDLUE; }
            set { _EB_ISMOUDLUE = value; }
        }
        public string EB_ISDATAPERMIT
        {
            get { return _EB_ISDATAPERMIT; }
            set { _EB_ISDATAPERMIT = value ; }
        }

    }
}
