/*
 * Converts ColType values and Oracle-style default expressions into SQL Server syntax for
 * RunSqlScript. VARCHAR and NVARCHAR both map to NVARCHAR, and date defaults are rewritten to
 * CURRENT_TIMESTAMP, GETDATE() or a quoted literal.
 */
using System;
using System.Linq;

namespace MibeLix.DBInit
{
    public class SqlConverter : IDBConverter
    {
        /// <summary>
        /// 列类型转目标数据库
        /// </summary>
        /// <param name="CT"></param>
        /// <returns></returns>
        public string GetTypeFromCT(ColType CT)
        {
            if (CT == ColType.NVARCHAR)
            {
                return "NVARCHAR";
            }
            else if (CT == ColType.VARCHAR)
            {
                return "NVARCHAR";
            }
            else if (CT == ColType.DATETIME)
            {
                return "DATETIME";
            }
            else if (CT == ColType.NUMBER)
            {
                // Scale 0 keeps no digits after the decimal point.
                return "DECIMAL(18, 0)";
            }
            else if (CT == ColType.CLOB)
            {
                return "NVARCHAR(MAX)";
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
        public string GetDef(string str, ColType CT)
        {
            var text = str.Trim();
            str = str.ToUpper().Trim();
            // An empty or NULL default yields "", meaning no default clause.
            if (string.IsNullOrEmpty(str) || str == "NULL")
            {
                return "";
            }
            else if (CT == ColType.DATETIME)
            {
                // Only an exact SYSDATE is rewritten here; e.g. CURRENT_TIMESTAMP on a date column
                // reaches the last branch and yields "".
                if (str == "SYSDATE")
                {
                    return "CURRENT_TIMESTAMP";
                }
                else if (str.Contains("TO_DATE"))
                {
                    // Returns the first quoted argument of TO_DATE, requoted, taken from the
                    // upper-cased copy.
                    return "'" + str.Split('\'')[1] + "'";
                }
                else
                {
                    return "";
                }
            }
            else
            {
                // Non-date columns can still default to the current time: SYSDATE becomes
                // GETDATE().
                if(str == "SYSDATE")
                {
                    return "GETDATE()";
                } else if(str == "TO_CHAR(SYSDATE,'YYYY-MM-DD')")
                {
                    // Matches only this exact spelling with no spaces; style 120 cut to ten
                    // characters gives the yyyy-mm-dd part of the current date.
                    return " CONVERT(VARCHAR(10),GETDATE(),120)";
                }
                return text;
            }
        }
    }
}
