/*
 * Holds one measure record as five string properties, each a direct get/set over its private field
 * and null until set.
 */
using System.Web;

namespace MibeLix
{
    public class EB_BI_MEASURE_BASE
    {
        /// <summary>
        /// Like the dimension's, this is a free string, and nothing here ties it to a cube record.
        /// </summary>
        private string _EB_CUBE_ID;
        private string _EB_MEASURE_ID;
        private string _EB_FIELD;
        private string _EB_DESC;
        private string _EB_AG_TYPE;

        public string EB_CUBE_ID { get { return _EB_CUBE_ID; } set { _EB_CUBE_ID = value; } }
        public string EB_MEASURE_ID { get { return _EB_MEASURE_ID; } set { _EB_MEASURE_ID = value; } }
        public string EB_FIELD { get { return _EB_FIELD; } set { _EB_FIELD = value; } }
        public string EB_DESC { get { return _EB_DESC; } set { _EB_DESC = value; } }
        public string EB_AG_TYPE { get { return _EB_AG_TYPE; } set { _EB_AG_TYPE = value; } }
    }
}
