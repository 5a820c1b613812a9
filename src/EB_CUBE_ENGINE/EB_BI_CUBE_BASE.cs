/*
 * Plain data holders: cube_imp_obj groups four lists of records, and EB_BI_CUBE_BASE holds one
 * cube's values. Each property reads and writes its own private field with no checks or
 * conversion. Nothing here loads, validates or relates the records, so any matching between the
 * lists is left to the callers.
 */
using System.Collections.Generic;
using System.Web;

namespace MibeLix
{
    /// <summary>
    /// All four lists start null because no constructor or initializer creates them, so callers
    /// must assign each one before adding to it or iterating it.
    /// </summary>
    public class cube_imp_obj
    {
        private List<EB_BI_CUBE_BASE> _cube;
        private List<EB_BI_DIMENSION_BASE> _dim;
        private List<EB_BI_MEASURE_BASE> _mea;
        private List<EB_BI_LINK> _link;
        public List<EB_BI_CUBE_BASE> cube { get { return _cube; } set { _cube = value; } }
        public List<EB_BI_DIMENSION_BASE> dim { get { return _dim; } set { _dim = value; } }
        public List<EB_BI_MEASURE_BASE> mea { get { return _mea; } set { _mea = value; } }
        public List<EB_BI_LINK> link { get { return _link; } set { _link = value; } }
    }

    /// <summary>
    /// Every string property starts null and EB_CYCLE_VECTOR starts at 0. Setters accept any value,
    /// including null or empty strings.
    /// </summary>
    public class EB_BI_CUBE_BASE
    {
        private string _EB_CUBE_ID;
        private string _EB_SQL;
        private string _EB_DESC;
        private string _EB_ISMEMORY;
        private string _EB_ISSIMPLE;
        private string _EB_PK;
        private string _EB_TAG_SQL;
        private string _EB_CYCLE;
        private int _EB_CYCLE_VECTOR;

        public string EB_CUBE_ID { get { return _EB_CUBE_ID; } set { _EB_CUBE_ID = value; } }
        public string EB_SQL { get { return _EB_SQL; } set { _EB_SQL = value; } }
        public string EB_DESC { get { return _EB_DESC; } set { _EB_DESC = value; } }
        public string EB_ISMEMORY { get { return _EB_ISMEMORY; } set { _EB_ISMEMORY = value; } }
        public string EB_ISSIMPLE { get { return _EB_ISSIMPLE; } set { _EB_ISSIMPLE = value; } }
        public string EB_PK { get { return _EB_PK; } set { _EB_PK = value; } }
        public string EB_TAG_SQL { get { return _EB_TAG_SQL; } set { _EB_TAG_SQL = value; } }
        public string EB_CYCLE { get { return _EB_CYCLE; } set { _EB_CYCLE = value; } }
        public int EB_CYCLE_VECTOR { get { return _EB_CYCLE_VECTOR; } set { _EB_CYCLE_VECTOR = value; } }
    }

}
