/*
 * EB_JSONMODEL_D holds an identified, versioned SQL definition with its property and value text, a
 * parameter list and a list of expressions. GetExp fills in the replacement text of matching
 * expressions by substituting a value for their key. It only has an effect after EB_EXPS has been
 * assigned.
 */
using System;
using System.Collections.Generic;

namespace MibeLix.DynamicContent
{   
    public class EB_JSONMODEL_D
    {
        string _EB_ID;
        public string EB_ID
        {
            get { return _EB_ID; }
            set { _EB_ID = value; }
        }

        decimal _EB_VERSION;
        public decimal EB_VERSION
        {
            get { return _EB_VERSION; }
            set { _EB_VERSION = value; }
        }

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

        string _EB_SQL;
        public string EB_SQL
        {
            get { return _EB_SQL; }
            set { _EB_SQL = value; }
        }

        string _EB_VALUE;
        public string EB_VALUE
        {
            get { return _EB_VALUE; }
            set { _EB_VALUE = value; }
        }

        List<InnerParam> _EB_PARAMS;
        public List<InnerParam> EB_PARAMS
        {
            get { return _EB_PARAMS; }
            set { _EB_PARAMS = value; }
        }

        List<Exp> _EB_EXPS;
        public List<Exp> EB_EXPS
        {
            get { return _EB_EXPS; }
            set { _EB_EXPS = value; }
        }

        /// <summary>
        /// New instances start at version 1000 instead of the decimal default of zero.
        /// </summary>
        public EB_JSONMODEL_D() {
            EB_VERSION = 1000;
        }

        public void GetExp(string key, string value)
        {
            if (EB_EXPS!=null)
            {
                EB_EXPS.ForEach(o => {
                    if (o.EB_PARAM_KEY == key)
                    {
                        if (!string.IsNullOrEmpty(value)) {
                            o.EB_REPLACE_CONTENT = o.EB_EXP_CONTENT.Replace(key, value);
                        }                        
                    }
                });
            }
        }
    }
}
