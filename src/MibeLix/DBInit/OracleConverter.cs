/*
 * Converts ColType values and default expressions into Oracle syntax. DATETIME maps to DATE,
 * NUMBER to NUMBER and CLOB to CLOB, with VARCHAR kept apart from NVARCHAR.
 */
using System;

namespace MibeLix.DBInit
{
    public class OracleConverter:IDBConverter
    {
        /// <summary>
        /// 列类型转目标数据库
        /// </summary>
        /// <param name="CT"></param>
        /// <returns></returns>
        public string GetTypeFromCT(ColType CT)
        {
            if(CT == ColType.NVARCHAR)
            {
                return "NVARCHAR";
            }else if(CT == ColType.VARCHAR)
            {
                return "VARCHAR";
            }else if (CT == ColType.DATETIME)
            {
                return "DATE";
            }
            else if (CT == ColType.NUMBER)
            {
                return "NUMBER";
            }else if (CT == ColType.CLOB)
            {
                return "CLOB";
            }
            else
            {
                return "NVARCHAR";
            }
        }
        /// <summary>
        /// 获取目标数据库的默认值
        /// </summary>
        /// <param name="str"></param>
        /// <param name="CT"></param>
        /// <returns></returns>
        public  string GetDef(string str, ColType CT)
        {
            var text = str.Trim();
            str = str.ToUpper().Trim();
            // Only CURRENT_TIMESTAMP() in any case becomes SYSDATE; every other default, empty or
            // NULL included, is returned trimmed in its original case.
            if (str == "CURRENT_TIMESTAMP()")
            {
                return "SYSDATE";
            }
            else
            {
                return text;
            }
        }
    }
}
