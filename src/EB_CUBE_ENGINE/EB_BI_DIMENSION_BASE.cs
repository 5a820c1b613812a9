/*
 * Holds one dimension record as six string properties. Each is a direct get/set over its own
 * private field, with no logic or validation on read or write.
 */
using System.Web;

namespace MibeLix
{
    public class EB_BI_DIMENSION_BASE
    {
        private string _EB_DIMENSION_ID;
        private string _EB_FIELD;
        private string _EB_DESC;
        private string _EB_CUBE_ID;
        private string _EB_DIMENSION_SQL;
        private string _EB_SPECIAL;

        public string EB_DIMENSION_ID { get { return _EB_DIMENSION_ID; } set { _EB_DIMENSION_ID = value; } }
        public string EB_FIELD { get { return _EB_FIELD; } set { _EB_FIELD = value; } }
        public string EB_DESC { get { return _EB_DESC; } set { _EB_DESC = value; } }
        /// <summary>
        /// Has the same name as EB_BI_CUBE_BASE.EB_CUBE_ID, but nothing here checks that the value
        /// names an existing cube.
        /// </summary>
        public string EB_CUBE_ID { get { return _EB_CUBE_ID; } set { _EB_CUBE_ID = value; } }
        public string EB_DIMENSION_SQL { get { return _EB_DIMENSION_SQL; } set { _EB_DIMENSION_SQL = value; } }
        public string EB_SPECIAL { get { return _EB_SPECIAL; } set { _EB_SPECIAL = value; } }
       
    }
}
