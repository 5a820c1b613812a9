/*
 * Reads the structure of source tables (columns, primary keys, indexes) into DB_Table objects and
 * replays it onto a target database, adding only what the target lacks. GetSourceDBInfo lists user
 * tables and, for each, queries column rows, normalising type and nullability through GetColType
 * and GetNullAble, then adds key and index rows. RunSqlScript picks an IDBConverter from the
 * target's DBType and compares each DB_Table with the target's current columns, key and indexes.
 * It collects the needed statements and runs them in one TransRunQuery call per table. A failure
 * on one table is logged and the loop goes on to the next.
 */
using MibeLix.SqlParse;
using EB_CORE;
using EB_CORE.Transform;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MibeLix.DBInit
{
    public class DBInit
    {
        /// <summary>
        /// 根据dbtype获取转换器
        /// </summary>
        /// <param name="dbtype"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static IDBConverter GetConverter(string dbtype)
        {
            // Matching is case-insensitive because dbtype is upper-cased; "ORACLE" and "POLAR"
            // both get the Oracle converter, and any unlisted value throws before any table is
            // touched.
            if(NH.IsIn(dbtype.ToUpper(),new string[] {"ORACLE","POLAR"}) ){
                return new OracleConverter();
            }else if (dbtype.ToUpper() == "MYSQL" || dbtype.ToUpper() == "MARIADB" )
            {
                return new MysqlConverter();
            }else if(dbtype.ToUpper() == "SQL")
            {
                return new SqlConverter();
            }else{
               throw new Exception("不支持此数据库类型："+dbtype);
            }
        }
        /// <summary>
        /// 获取数据库的表结构信息
        /// </summary>
        /// <param name="ds"></param>
        /// <returns></returns>
        public static List<DB_Table> GetSourceDBInfo(DataAccess ds)
        {
            
            // Names come from the TABLE_NAME column of the catalogue query that SqlParse builds
            // for this connection.
            List<string> TableNames = ds.GetDynamicList(SqlParse.SqlParse.GetAllUserTable(ds)).Select(o => o["TABLE_NAME"].ToString()).ToList();
            return GetSourceDBInfo(ds, TableNames);
        }
        /// <summary>
        /// 获取源数据库的表结构信息
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="TableNames"></param>
        /// <returns></returns>
        public static List<DB_Table> GetSourceDBInfo(DataAccess ds, List<string> TableNames)
        {
            List<DB_Table> db_t_li = new List<DB_Table>();
            TableNames.ForEach(o =>
            {
                DB_Table table = new DB_Table();
                // Names are upper-cased here and in the column query, so key and index lookups
                // below use the upper-case name.
                table.TABLE_NAME = o.ToUpper();
                List<DB_Table_Cols> col_li = new List<DB_Table_Cols>();
                ds.GetDynamicList(SqlParse.SqlParse.GetTableInfoByName(ds, o.ToUpper())).ForEach(r =>
                {
                    DB_Table_Cols d_col = new DB_Table_Cols();
                    d_col.COLID = r["COLID"].ToString();
                    d_col.COLDESC = r["COLDESC"].ToString();
                    d_col.DATADEFAULT = r["DATADEFAULT"].ToString();
                    // GetColType throws on an unknown type, and with no catch here that aborts the
                    // whole read.
                    d_col.COLTYPE = GetColType(r["COLTYPE"].ToString());
                    d_col.NULLABLE = GetNullAble (r["NULLABLE"].ToString());
                    // Length is kept only for types listed in SqlParse.LengthType; every other
                    // column gets 0.
                    d_col.DATALENGTH = SqlParse.SqlParse.LengthType.Contains(r["COLTYPE"].ToString().ToUpper()) ?  Convert.ToInt32(r["DATALENGTH"]) : 0;
                    col_li.Add(d_col);
                });
                table.COLS = col_li;
                List<DB_Table_PK> db_pk_li = ds.GetTable(SqlParse.SqlParse.GetPKByTable(ds, table.TABLE_NAME)).ToList<DB_Table_PK>();
                table.PK = db_pk_li;
                // The index list is deep-cloned, so this DB_Table holds its own copy of what
                // GetIndex returned.
                table.INDEX = common.ObjDeepClone<List<DB_Table_Index>>(SqlParse.SqlParse.GetIndex(ds, table.TABLE_NAME));
                db_t_li.Add(table);

            });
            return db_t_li;
        }

        /// <summary>
        /// Maps a type name, in any case, to one of five ColType groups; e.g. "varchar2" and "char"
        /// give VARCHAR, "bigint" gives NUMBER, while a type such as "BIT" throws.
        /// </summary>
        public static ColType GetColType(string typestr)
        {
            var stringtype = typestr.ToUpper();
            if (new string[] { "VARCHAR", "VARCHAR2", "CHAR" }.Contains(stringtype))
            {
                return ColType.VARCHAR;
            }else if (new string[] { "NVARCHAR", "NVARCHAR2" }.Contains(stringtype))
            {
                return ColType.NVARCHAR;
            }
            else if (new string[] { "DATE", "DATETIME", "TIMESTAMP" }.Contains(stringtype))
            {
                return ColType.DATETIME;
            }
            else if (new string[] { "NUMBER", "DECIMAL", "FLOAT", "INT", "DOUBLE", "BIGINT", "SMALLINT", "TINYINT", "MEDIUMINT" }.Contains(stringtype))
            {
                return ColType.NUMBER;
            }
            else if (new string[] { "CLOB", "BLOB", "NCLOB", "NBLOB", "TEXT", "TINYTEXT", "MEDIUMTEXT", "LONGTEXT" }.Contains(stringtype))
            {
                return ColType.CLOB;
            }
            else
            {
                throw new Exception("暂不支持该字段类型：" + stringtype);
            }
        }
        /// <summary>
        /// "YES"/"Y" give true and "NO"/"N" give false in any case; any other text, including an
        /// empty string, falls through to true.
        /// </summary>
        public static bool GetNullAble(string nullablestr)
        {
            var s = nullablestr.ToUpper();
            if(new string[] {"YES","Y"}.Contains(s)){
                return true;
            }else if (new string[] { "NO", "N" }.Contains(s))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// 将表结构信息同步到目标数据库
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="db_t_li"></param>
        public static  void RunSqlScript(DataAccess ds, List<DB_Table> db_t_li)
        {
            // The converter follows the target connection, so emitted type names and defaults use
            // the target's syntax.
            var converter = GetConverter( ds.DBType);
            db_t_li.ForEach(o => {
                try{
                    var tablename = o.TABLE_NAME.ToUpper();
                    // Current target columns of this table; an empty result is taken to mean the
                    // table does not exist yet.
                    List<Dictionary<string, object>> dic_col_li = ds.GetDynamicList(SqlParse.SqlParse.GetTableInfoByName(ds, tablename));
                    List<string> sql_li = new List<string>();
                    if(dic_col_li.Count == 0) {
                       // A table needs at least one column to be created, so the placeholder
                       // tt_default_id is used; this runs outside the later transaction and is
                       // dropped once the changes succeed.
                       ds.RunQuery("create table "+tablename+"(tt_default_id varchar(20))");
                    }
                    o.COLS.ForEach(r => {
                        // Columns are matched by exact COLID; only missing columns are added, and
                        // existing ones are never altered or removed.
                        var tableinfo = dic_col_li.Where(m => m["COLID"].ToString()==r.COLID).FirstOrDefault();
                        if(tableinfo == null)
                        {
                            sql_li.AddRange(SqlParse.SqlParse.AddTableField(ds, tablename, r.COLID, converter.GetTypeFromCT(r.COLTYPE), r.DATALENGTH, converter.GetDef(r.DATADEFAULT, r.COLTYPE), r.COLDESC, r.NULLABLE));
                        }
                    });
                    var pk_info = ds.GetDynamicList(SqlParse.SqlParse.GetPKByTable(ds, tablename));
                    // A key is added only when the target table has none; an existing key on other
                    // columns is left as it is.
                    if (pk_info.Count == 0)
                    {
                        if(o.PK.Count > 0)
                        {
                            var pk_col = "";
                            // Joins key columns in source order, e.g. ID and CODE give "ID,CODE".
                            for(var i = 0;i < o.PK.Count; i++)
                            {
                                pk_col += i==0 ? o.PK[i].COLUMN_NAME : ","+o.PK[i].COLUMN_NAME;
                            }
                            sql_li.Add(SqlParse.SqlParse.AddTablePK(ds, tablename, pk_col));
                        }
                    }
                    List<DB_Table_Index> cur_index_li = common.ObjDeepClone< List< DB_Table_Index > >(SqlParse.SqlParse.GetIndex(ds, tablename));
                    // Index rows hold one column each, so they are grouped by INDEX_NAME to
                    // rebuild each index.
                    o.INDEX.GroupBy(r => r.INDEX_NAME).ToList().ForEach(n => {
                      var old_index = cur_index_li.Where(r => r.INDEX_NAME == n.Key).ToList();
                        if (old_index.Count == 0)
                        {
                            // Column lists are compared as JSON arrays ordered by COLUMN_POSITION,
                            // which is a string, so ordering follows string comparison.
                            var source_index = EB_CORE.Transform.Transform.ObjectToJsonString(n.OrderBy(x => x.COLUMN_POSITION).Select(c => c.COLUMN_NAME).ToList());
                            // An index is also skipped when the target has a differently named
                            // index on the same columns in the same order.
                            var old_index_info = cur_index_li.GroupBy(k => k.INDEX_NAME).ToList().Where(i => EB_CORE.Transform.Transform.ObjectToJsonString(i.OrderBy(x => x.COLUMN_POSITION).Select(c => c.COLUMN_NAME).ToList()) == source_index).FirstOrDefault();
                            if (old_index_info == null)
                            {
                                // Name and uniqueness come from the group's first row; uniqueness
                                // holds only when UNIQUE equals "UNIQUE".
                                var index_col = n.FirstOrDefault();
                                var descend_str = "";
                                // Builds "column direction" pairs in row order, e.g. "A ASC,B
                                // DESC".
                                n.ToList().ForEach(s => {
                                    if (descend_str == "")
                                    {
                                        descend_str += s.COLUMN_NAME+" "+s.DESCEND;
                                    }
                                    else
                                    {
                                        descend_str += ","+s.COLUMN_NAME+" "+s.DESCEND;
                                    }
                                });
                                sql_li.Add(SqlParse.SqlParse.AddIndex(ds, tablename, index_col.UNIQUE == "UNIQUE", index_col.INDEX_NAME, descend_str));
                            }
                        }
                    });
                    // If this throws, the catch logs it and the placeholder column stays on a
                    // newly created table.
                    ds.TransRunQuery(sql_li);
                    if (dic_col_li.Count == 0)
                    {
                        // Only tables created in this run have the placeholder removed.
                        ds.RunQuery(SqlParse.SqlParse.DropTableColumn(ds, tablename, "tt_default_id"));
                    }
                }catch(Exception ex)
                {
                    // The error is logged with table name and message, and the loop continues with
                    // the next table.
                    common.WriteLog("", "RunSqlScript", "同步数据表 " + o.TABLE_NAME + " 时异常："+ex.Message);
                }
                
            });
        }
    }
    /// <summary>
    /// 数据表列信息
    /// </summary>
    public class DB_Table_Cols
    {
        public string COLID { get; set; }
        
        public ColType COLTYPE { get; set; }
      
        public string COLDESC { get; set; }
       
        /// <summary>
        /// Zero for types not listed in SqlParse.LengthType.
        /// </summary>
        public int DATALENGTH { get; set; }
        
        public bool NULLABLE { get; set; }

        /// <summary>
        /// Raw default text from the source, rewritten for the target by IDBConverter.GetDef.
        /// </summary>
        public string DATADEFAULT { get; set; }

    }
    /// <summary>
    /// 主键
    /// </summary>
    public class DB_Table_PK
    {
        public string CONTRAINT_NAME { get; set; }
        public string COLUMN_NAME { get; set; }
    }
    /// <summary>
    /// 索引
    /// </summary>
    public class DB_Table_Index
    {
        public string INDEX_NAME { get; set; }
        public string UNIQUE { get; set; }
        /// <summary>
        /// Held as text; RunSqlScript orders index columns by it.
        /// </summary>
        public string COLUMN_POSITION { get; set; }
        public string COLUMN_NAME { get; set; }
        /// <summary>
        /// Appended after the column name when the index is created.
        /// </summary>
        public string DESCEND { get; set; }
    }
    /// <summary>
    /// 数据表
    /// </summary>
    public class DB_Table
    {
        public string TABLE_NAME { get; set; }
        public List<DB_Table_Cols> COLS { get; set; }
        public List<DB_Table_PK> PK { get; set; }
        public List<DB_Table_Index> INDEX { get; set; }

    }

     
}
