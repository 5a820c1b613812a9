/*
 * SUB_DOC describes one column of a table: the table name, field name, description and type as
 * strings, a nullable flag kept as text, and an integer length.
 */
namespace MibeLix.DynamicContent
{
    public class SUB_DOC
    {
        string _EB_TABLE_NAME;
        string _EB_FIELD;
        string _EB_DESC;
        string _EB_TYPE;
        string _EB_NULLABLE;
        int _EB_LENGTH;

        public string EB_TABLE_NAME
        {
            get { return _EB_TABLE_NAME; }
            set { _EB_TABLE_NAME = value; }
        }
        public string EB_FIELD
        {
            get { return _EB_FIELD; }
            set { _EB_FIELD = value; }
        }
        public string EB_DESC
        {
            get { return _EB_DESC; }
            set { _EB_DESC = value; }
        }
        public string EB_TYPE
        {
            get { return _EB_TYPE; }
            set { _EB_TYPE = value; }
        }
        public string EB_NULLABLE
        {
            get { return _EB_NULLABLE; }
            set { _EB_NULLABLE = value; }
        }
        /// <summary>
        /// The length defaults to zero when not set, and that looks the same here as an explicit
        /// zero.
        /// </summary>
        public int EB_LENGTH
        {
            get { return _EB_LENGTH; }
            set { _EB_LENGTH = value; }
        }
    }
}
