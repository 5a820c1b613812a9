/*
 * Declares a contract for checking and listing a table's columns, plus ContactStr over strings.
 */
#region
using System;
using System.Collections.Generic;
#endregion


namespace MibeLix.SqlParse
{
    public interface SqlParseIntro
    {

        bool HasColumn(string TableName, string ColumnName);
        String ContactStr(params String[] ary);
        List<string> GetColumns(String tableName);
    }
}
