/*
 * Reads a hierarchy kept in the EB_TREE table, where each row ties one record of some table
 * (EB_TABLE plus EB_RECORD_ID) to a parent tree row, and EB_TREE_CONFIG names each table's ID
 * field, description field and description. Each method builds SQL text: Oracle-style CONNECT BY
 * by default, and a recursive WITH query in the MYSQL/MARIADB branches. Every public method opens
 * its own DataAccess in a using block, so calls share no state and need no set order. Results come
 * back as TreeObj lists, objects mapped to T, or the SQL text of a view.
 */
using System;
using System.Collections.Generic;
using EB_CORE;
using System.Data;
using EB_CORE.ORM;
using EB_CORE.Transform;
namespace MibeLix
{
    public static class dytree
    {
        /// <summary>
        /// 根据父节点ID获取第一代子节点列表信息
        /// </summary>
        /// <param name="EB_PARENT_TREE_ID">父节点ID</param>
        /// <returns>第一代子节点列表信息</returns>
        public static List<TreeObj> GetTreeList(string EB_PARENT_TREE_ID)
        {
            using (DataAccess da = new DataAccess())
            {
                // Lists each configured table that has at least one node under the given parent. A
                // null or empty parent id becomes "is null" and selects top-level nodes, because
                // "= null" would match no row in SQL.
                DataTable dtp = da.GetTable("select b.EB_TABLE,b.EB_DESC,b.EB_ID_FIELD,b.EB_DESC_FIELD from EB_TREE a inner join EB_TREE_CONFIG b on a.EB_TABLE = b.EB_TABLE where a.EB_PARENT_TREE_ID " + (string.IsNullOrEmpty(EB_PARENT_TREE_ID) ? " is null " : " = " + da.parsetext(EB_PARENT_TREE_ID)) + " group by b.EB_TABLE,b.EB_DESC,b.EB_ID_FIELD,b.EB_DESC_FIELD", null, null, CommandType.Text);
                List<TreeObj> treelist = new List<TreeObj>();
                for (int i = 0; i < dtp.Rows.Count; i++)
                {
                    // For one such table, joins the table's own rows on its configured ID field to
                    // that table's EB_TREE rows under the same parent. The ID and description
                    // columns get fixed aliases so the loop below can read them whatever the table
                    // is.
                    string sql = "select a." + dtp.Rows[i]["EB_ID_FIELD"].ToString() + " as EB_RECORD_ID,a." + dtp.Rows[i]["EB_DESC_FIELD"].ToString() + " as EB_RECORD_DESC,b.EB_TREE_ID,b.EB_SEQ from " + dtp.Rows[i]["EB_TABLE"].ToString() + " a inner join (select * from EB_TREE where EB_PARENT_TREE_ID  " + (string.IsNullOrEmpty(EB_PARENT_TREE_ID) ? " is null " : " = " + da.parsetext(EB_PARENT_TREE_ID)) + " and EB_TABLE = " + da.parsetext(dtp.Rows[i]["EB_TABLE"].ToString()) + ") b on a." + dtp.Rows[i]["EB_ID_FIELD"].ToString() + " = b.EB_RECORD_ID";
                    DataTable dt = da.GetTable(sql, null, null, CommandType.Text);
                    for (int j = 0; j < dt.Rows.Count; j++)
                    {
                        // Table-level values come from the outer config row and record-level
                        // values from the inner row. Convert.ToInt32 throws if EB_SEQ is DBNull.
                        treelist.Add(new TreeObj()
                        {
                            EB_TABLE = dtp.Rows[i]["EB_TABLE"].ToString(),
                            EB_TABLE_DESC = dtp.Rows[i]["EB_DESC"].ToString(),
                            EB_ID_FIELD = dtp.Rows[i]["EB_ID_FIELD"].ToString(),
                            EB_RECORD_ID = dt.Rows[j]["EB_RECORD_ID"].ToString(),
                            EB_RECORD_DESC = dt.Rows[j]["EB_RECORD_DESC"].ToString(),
                            EB_TREE_ID = dt.Rows[j]["EB_TREE_ID"].ToString(),
                            EB_PARENT_TREE_ID = EB_PARENT_TREE_ID,
                            EB_SEQ=Convert.ToInt32(dt.Rows[j]["EB_SEQ"])
                        });
                    }
                }
                // Rows are grouped by table in query order; neither query has an ORDER BY, so
                // EB_SEQ ordering is left to the caller.
                return treelist;
            }
        }
        /// <summary>
        /// 生成以指定表为根的树结构视图SQL
        /// </summary>
        /// <returns>视图SQL</returns>
        public static string GetView(string Root)
        {
            using (DataAccess da = new DataAccess())
            {
                // Every configured table is read, not only Root, because each one becomes an ID
                // column of the view.
                DataTable dtp = da.GetTable("select * from EB_TREE_CONFIG", null, null, CommandType.Text);
                if (dtp.Rows.Count > 0)
                {
                    if (NH.IsIn(da.DBType, "MYSQL", "MARIADB"))
                    {
                        return GetViewByCte(da, Root, dtp);
                    }
                    // Walks down from every node of the Root table, and each step appends
                    // "|<TABLE>ID<TABLE>" to TREE_PATH. For example, root A record 5 with child B
                    // record 9 gives "|<A>5<A>|<B>9<B>".
                    string sql = "(select EB_TREE.*,LEVEL,SYS_CONNECT_BY_PATH(('<' || EB_TABLE || '>' || EB_RECORD_ID || '<' || EB_TABLE || '>'),'|') as TREE_PATH from EB_TREE start with EB_TABLE = " + da.parsetext(Root) + " connect by PRIOR EB_TREE_ID = EB_PARENT_TREE_ID) TREE_TABLE";
                    string field = "";
                    for (int i = 0; i < dtp.Rows.Count; i++)
                    {
                        string TABLE = dtp.Rows[i]["EB_TABLE"].ToString();
                        // Takes the text between the first and second "<TABLE>" tag. For B in the
                        // example, it starts after the first "<B>" (tag length 3) and runs up to
                        // the closing "<B>", which gives "9". If a table is not on the path, it
                        // yields ''. The column is named after that table's EB_ID_FIELD.
                        field = field + ",(case instr(TREE_PATH,'<" + TABLE + ">',1,1)" + "when 0 then ''" + "else" + "(substr(TREE_PATH,instr(TREE_PATH,'<" + TABLE + ">',1,1) + length('<" + TABLE + ">'),(instr(TREE_PATH,'<" + TABLE + ">',1,2) - instr(TREE_PATH,'<" + TABLE + ">',1,1) - length('<" + TABLE + ">'))))end) as " + dtp.Rows[i]["EB_ID_FIELD"].ToString();
                    }
                    return "select TREE_TABLE.* " + field + " from " + sql;
                }
                else
                {
                    throw new Exception("没有对应的树结构配置");
                }
            }
        }
        /// <summary>
        /// MySQL/MariaDB 没有 CONNECT BY：用递归 WITH 生成与 Oracle 版相同的行
        /// </summary>
        private static string GetViewByCte(DataAccess da, string Root, DataTable dtp)
        {
            // {0} is the alias prefix: empty in the anchor part and "c." in the recursive part, so
            // both build the same "|<TABLE>ID<TABLE>" segment.
            string node = "concat('|<',{0}EB_TABLE,'>',{0}EB_RECORD_ID,'<',{0}EB_TABLE,'>')";
            // MySQL takes recursive CTE column types from the anchor part, so the cast widens
            // TREE_PATH to fit longer paths. LEVEL starts at 1 to match Oracle's LEVEL.
            string sql = "with recursive TREE_TABLE as (select EB_TREE.*,1 as LEVEL,cast(" + string.Format(node, "") + " as char(4000)) as TREE_PATH from EB_TREE where EB_TABLE = " + da.parsetext(Root)
                + " union all select c.*,p.LEVEL + 1,concat(p.TREE_PATH," + string.Format(node, "c.") + ") from EB_TREE c inner join TREE_TABLE p on c.EB_PARENT_TREE_ID = p.EB_TREE_ID)";
            string field = "";
            for (int i = 0; i < dtp.Rows.Count; i++)
            {
                string TABLE = "'<" + dtp.Rows[i]["EB_TABLE"].ToString() + ">'";
                // The inner substring_index keeps the text before the second tag, and the outer
                // one with -1 keeps what follows the last remaining tag. For "|<A>5<A>|<B>9<B>"
                // and '<B>', the inner call gives "|<A>5<A>|<B>9" and the outer call gives "9".
                field = field + ",(case instr(TREE_PATH," + TABLE + ") when 0 then '' else substring_index(substring_index(TREE_PATH," + TABLE + ",2)," + TABLE + ",-1) end) as " + dtp.Rows[i]["EB_ID_FIELD"].ToString();
            }
            // The WITH clause must come before the select, so unlike the Oracle form this cannot
            // be wrapped as a subquery alias.
            return sql + " select TREE_TABLE.* " + field + " from TREE_TABLE";
        }

        public static List<T> GetChildrenAllByTreeID<T>(string ROOT)
        {
            return GetChildrenAll<T>("EB_TREE_ID", ROOT);
        }
        public static List<T> GetChildrenAllByRecordID<T>(string ROOT)
        {
            return GetChildrenAll<T>("EB_RECORD_ID", ROOT);
        }
        /// <summary>
        /// Key chooses whether ROOT is matched against the tree node id or the record id. The start
        /// node and all its descendants are walked, then only nodes whose EB_TABLE equals
        /// typeof(T).Name are kept. So T's class name must equal its table name.
        /// </summary>
        private static List<T> GetChildrenAll<T>(string Key, string ROOT)
        {
            using (DataAccess da = new DataAccess())
            {
                // Oracle applies the where clause after the hierarchical walk, so nodes of other
                // tables still link the walk down to deeper T nodes.
                string sql = "select * from EB_TREE where EB_TABLE = '" + typeof(T).Name + "' start with " + Key + " = " + da.parsetext(ROOT) + " connect by prior EB_TREE_ID = EB_PARENT_TREE_ID";
                if (NH.IsIn(da.DBType, "MYSQL", "MARIADB"))
                {
                    // The recursion runs over all tables, and the EB_TABLE filter is applied only
                    // at the end, matching the Oracle behaviour above.
                    sql = "with recursive SUB as (select * from EB_TREE where " + Key + " = " + da.parsetext(ROOT) + " union all select c.* from EB_TREE c inner join SUB p on c.EB_PARENT_TREE_ID = p.EB_TREE_ID) select * from SUB where EB_TABLE = '" + typeof(T).Name + "'";
                }
                DataTable dtp = da.GetTable("select * from EB_TREE_CONFIG where EB_TABLE = '" + typeof(T).Name + "'", null, null, CommandType.Text);
                if (dtp.Rows.Count > 0)
                {
                    // Joins T's table to the subtree rows. select * returns both the record
                    // columns and the EB_TREE columns, which ToList<T> maps.
                    DataTable dt = da.GetTable("select * from " + dtp.Rows[0]["EB_TABLE"].ToString() + " OBJTABLE inner join (" + sql + ") SUBTABLE on OBJTABLE." + dtp.Rows[0]["EB_ID_FIELD"].ToString() + " = SUBTABLE.EB_RECORD_ID ", null, null, CommandType.Text);
                    return dt.ToList<T>(null);
                }
                else
                {
                    // Returns null, not an empty list, when T's table has no config row.
                    return null;
                }
            }
        }
        public static T GetCurrentOrHigherByTreeID<T>(string ID)
        {
            return GetCurrentOrHigher<T>("EB_TREE_ID", ID);
        }
        public static T GetCurrentOrHigherByRecordID<T>(string ID)
        {
            return GetCurrentOrHigher<T>("EB_RECORD_ID", ID);
        }
        /// <summary>
        /// Starts a walk at every node of T's table and keeps the walks that reach the node
        /// matching Key = ID. The root of such a walk is the T node at or above that node, so a
        /// node of table T returns itself.
        /// </summary>
        private static T GetCurrentOrHigher<T>(string Key, string ID)
        {
            using (DataAccess da = new DataAccess())
            {
                string sql = "select connect_by_root(EB_TREE_ID) from EB_TREE where " + Key + " = " + da.parsetext(ID) + " start with EB_TABLE = '" + typeof(T).Name + "' connect by prior EB_TREE_ID = EB_PARENT_TREE_ID";
                if (NH.IsIn(da.DBType, "MYSQL", "MARIADB"))
                {
                    sql = "with recursive UP as (select EB_TREE_ID as ROOT_ID, EB_TREE.* from EB_TREE where EB_TABLE = '" + typeof(T).Name + "' union all select p.ROOT_ID, c.* from EB_TREE c inner join UP p on c.EB_PARENT_TREE_ID = p.EB_TREE_ID) select ROOT_ID from UP where " + Key + " = " + da.parsetext(ID);
                }
                // The config join supplies the table name and ID field needed to load the found
                // record.
                DataTable fatherlist = da.GetTable("select a.*,b.* from EB_TREE a inner join EB_TREE_CONFIG b on a.EB_TABLE = b.EB_TABLE where a.EB_TREE_ID = (" + sql + ")", null, null, CommandType.Text);
                if (fatherlist.Rows.Count > 0)
                {
                    // Loads that record from its own table, matched on its configured ID field.
                    DataTable dt = da.GetTable("select * from " + fatherlist.Rows[0]["EB_TABLE"].ToString() + " where " + fatherlist.Rows[0]["EB_ID_FIELD"].ToString() + " = " + da.parsetext(fatherlist.Rows[0]["EB_RECORD_ID"].ToString()), null, null, CommandType.Text);
                    if (dt.Rows.Count > 0)
                    {
                        return dt.Rows[0].ToObject<T>();
                    }
                    else
                    {
                        return default(T);
                    }
                }
                else
                {
                    // default(T) is returned both when no node of table T is found at or above the
                    // given node and when its record is missing.
                    return default(T);
                }
            }
        }
        public static void TreeNodeCreate<T>(this object obj, EB_TREE t) where T : IORMModel
        {
            using (DataAccess da = new DataAccess())
            {

            }
        }
    }
    /// <summary>
    /// One child node as returned by GetTreeList. It combines the table-level config (table,
    /// description, ID field) with the record's id, description, tree id and EB_SEQ.
    /// </summary>
    public class TreeObj
    {
        public string EB_TREE_ID
        {
            get;
            set;
        }
        public string EB_PARENT_TREE_ID
        {
            get;
            set;
        }

        public string EB_TABLE
        {
            get;
            set;
        }
        public string EB_TABLE_DESC
        {
            get;
            set;
        }
        public string EB_ID_FIELD
        {
            get;
            set;
        }
        public string EB_RECORD_ID
        {
            get;
            set;
        }
        public string EB_RECORD_DESC
        {
            get;
            set;
        }
        public int EB_SEQ
        {
            get;
            set;
        }
    }
    /// <summary>
    /// 
    /// TABLE：EB_TREE
    /// 
    /// 字段列表：
    /// -------------------------------------------------------------------------------
    /// EB_TREE_ID		树结构ID
    /// -------------------------------------------------------------------------------
    /// EB_TABLE
    /// -------------------------------------------------------------------------------
    /// EB_RECORD_ID
    /// -------------------------------------------------------------------------------
    /// EB_PARENT_TREE_ID
    /// -------------------------------------------------------------------------------
    /// 
    /// </summary>
    public class EB_TREE : IORMModel
    {
        /// <summary>
        /// A row of EB_TREE. EB_PARENT_TREE_ID is null for top-level nodes, which GetTreeList
        /// selects with an empty parent id.
        /// </summary>
        public string EB_TREE_ID
        {
            get;
            set;
        }
        public string EB_TABLE
        {
            get;
            set;
        }
        public string EB_RECORD_ID
        {
            get;
            set;
        }
        public string EB_PARENT_TREE_ID
        {
            get;
            set;
        }
        public List<string> GetPKProperties()
        {
            return null;
        }
        /// <summary>
        /// 获取全部更新的属性列表
        /// </summary>
        /// <returns>属性列表</returns>
        public List<string> GetUpdateProperties()
        {
            return null;
        }

        public Enum GetUpdatePropertiesEnum()
        {
            return null;
        }
    }
}
