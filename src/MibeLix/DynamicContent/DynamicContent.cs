/*
 * Runs stored custom interfaces. DynamicContent loads a read interface's SQL list with its level
 * parameters and expressions, and derives the input template. ReadData checks required inputs and
 * gives a deep copy of the SQL list to GetExp. Build then walks the output template recursively:
 * wherever a property name matches a SQL's EB_PROPERTY it runs that SQL, nesting child queries
 * under each result row. DynamicAction loads an operation interface's tables and columns, and
 * ActionData turns request rows into inserts, updates and deletes run in one transaction through
 * DBHelper.dataaccess.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EB_CORE;
using EB_CORE.Transform;
using Newtonsoft.Json.Linq;

namespace MibeLix.DynamicContent
{
    /// <summary>
    /// 自定义读取接口：按输出模板（EB_DATA_MODEL）逐层执行SQL，结果放在各SQL的EB_PROPERTY下
    /// </summary>
    public class DynamicContent
    {
        public string ID { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// 输出模板（EB_DATA_MODEL）
        /// </summary>
        public string OutParamTmp { get; set; }
        /// <summary>
        /// 入参模板
        /// </summary>
        public string InParamTmp { get; set; }
        public List<EB_JSONMODEL_D> sql_li { get; set; }
        public List<JsonParam> InParam_li { get; set; }
        public DateTime LoadTime;

        public DynamicContent()
        {
        }

        /// <summary>
        /// 由接口头的一行加载
        /// </summary>
        public DynamicContent(JObject hRow, DataAccess ds)
        {
            ID = hRow["EB_ID"].GetString();
            Version = DynamicMethod.GetVersionNo(hRow["EB_VERSION"].GetString());
            OutParamTmp = hRow["EB_DATA_MODEL"].ToString();
            // LoadTime stays DateTime.MinValue when the timestamp is missing or cannot be parsed.
            DateTime.TryParse(hRow["EB_LASTMODIFY_DATETIME"].GetString(), out LoadTime);
            sql_li = DynamicMethod.GetSqlByCustMethod(ID).JsonToList<EB_JSONMODEL_D>();
            sql_li.ForEach(p =>
            {
                // A null EB_PROPERTY becomes "". That lets the SQL match the template root, since
                // Build starts with property "".
                p.EB_PROPERTY = p.EB_PROPERTY ?? "";
                p.EB_PARAMS = ds.GetTable("select * from EB_JSONMODEL_PARAM where EB_SQL_ID = ?", p.EB_SQL_ID.getParam()).ToList<InnerParam>();
                p.EB_EXPS = ds.GetTable("select * from EB_JSONMODEL_EXP where EB_SQL_ID = ?", p.EB_SQL_ID.getParam()).ToList<Exp>();
            });
            InParam_li = GetInParamTmp(sql_li);
            // The stored EB_INPUT_TMP is used when present; otherwise the derived parameters are
            // serialized as ShotJsonParam copies.
            InParamTmp = new JToken[] { hRow["EB_INPUT_TMP"] }.notNull() ? hRow["EB_INPUT_TMP"].ToString() : common.ObjValueClone<ShotJsonParam, JsonParam>(InParam_li).ObjectToJsonString();
        }

        /// <summary>
        /// 入参：表达式的参数可选，其余SQL中的@参数（不含层级参数与表达式键）必填
        /// </summary>
        public static List<JsonParam> GetInParamTmp(List<EB_JSONMODEL_D> sql_li)
        {
            var li = new List<JsonParam>();
            sql_li.ForEach(p =>
            {
                var exps = p.EB_EXPS ?? new List<Exp>();
                var inner = p.EB_PARAMS ?? new List<InnerParam>();
                // Expression parameters are added first, all optional.
                exps.ForEach(exp => li.Add(new JsonParam() { key = exp.EB_PARAM_KEY, value = "", necessary = false }));
                foreach (Match m in Regex.Matches(p.EB_SQL, "[@]{1}\\w+"))
                {
                    // Level parameters and expression keys are excluded because they are filled
                    // from parent rows or replaced text. For example, "PRICE >= @MINPRICE" with
                    // neither adds @MINPRICE as required.
                    if (!li.Exists(j => j.key == m.Value) && !exps.Exists(j => j.EB_EXP_KEY == m.Value) && !inner.Exists(j => j.EB_PARAM_KEY == m.Value))
                    {
                        li.Add(new JsonParam() { key = m.Value, value = "", necessary = true });
                    }
                }
            });
            // Duplicate keys collapse to one entry, and a required entry wins. For example, @A
            // optional from an expression and required in another SQL ends up required.
            return li.GroupBy(o => o.key).Select(r => r.FirstOrDefault(p => p.necessary) ?? r.First()).ToList();
        }

        public JToken ReadData(List<JsonParam> param)
        {
            // A null list becomes an empty array, so only the required-parameter check can reject
            // it.
            return ReadData(param == null ? new JArray() : JArray.FromObject(param), null);
        }

        /// <summary>
        /// 读取数据
        /// </summary>
        /// <param name="request">[{key:"@X",value:..}]</param>
        /// <param name="sqlinj">返回非null时替换该条SQL</param>
        public JToken ReadData(JToken request, Func<EB_JSONMODEL_D, string> sqlinj)
        {
            var values = new Dictionary<string, string>();
            if (request is JArray)
            {
                foreach (var item in request.OfType<JObject>())
                {
                    // Non-object items are skipped and a later duplicate key overrides an earlier
                    // one. A request that is not an array supplies no values.
                    values[item["key"].GetString()] = item["value"].GetString();
                }
            }
            // Throws with code "MissingCustMethodParam" when a required key is absent or its value
            // is empty.
            InParam_li.Where(o => o.necessary).ToList().ForEach(o =>
                EX.Error(!values.ContainsKey(o.key) || values[o.key].IsEmpty(), "接口[" + ID + "]缺少必要参数：" + o.key, "MissingCustMethodParam"));

            // GetExp works on this call's copy, so sql_li stays as loaded for later calls.
            var sqls = common.ObjDeepClone(sql_li);
            sqls.ForEach(d => values.ToList().ForEach(v => d.GetExp(v.Key, v.Value)));
            // Starting with property "" lets a SQL with an empty EB_PROPERTY produce the whole
            // output. The row stack starts empty.
            return Build(OutParamTmp.JsonToJson(), "", sqls, values, new List<JObject>(), sqlinj);
        }

        /// <summary>
        /// 按模板生成：属性名为某条SQL的EB_PROPERTY时用该SQL的结果，否则取当前行的同名列
        /// </summary>
        static JToken Build(JToken tmp, string property, List<EB_JSONMODEL_D> sqls, Dictionary<string, string> values, List<JObject> rows, Func<EB_JSONMODEL_D, string> sqlinj)
        {
            // Property is null inside array elements and query-filled objects, and no EB_PROPERTY
            // is null after loading. This keeps recursion into a result from re-running its own
            // SQL.
            var d = sqls.FirstOrDefault(o => o.EB_PROPERTY == property);
            if (d != null)
            {
                var result = Query(d, values, rows, sqlinj);
                if (tmp is JArray)
                {
                    // An array template yields one element per result row. Each element is built
                    // from the template's first element, with that row pushed onto the row stack;
                    // Program's PRODUCTS gets one object per product.
                    return new JArray(result.Select(r => Build(tmp.FirstOrDefault() ?? new JObject(), null, sqls, values, rows.Concat(new[] { r }).ToList(), sqlinj)));
                }
                var first = result.FirstOrDefault();
                if (first == null)
                {
                    // A non-array template whose query returns no rows becomes JSON null.
                    return JValue.CreateNull();
                }
                if (tmp is JObject)
                {
                    // An object template is filled from the first row only.
                    return Build(tmp, null, sqls, values, rows.Concat(new[] { first }).ToList(), sqlinj);
                }
                // A scalar template takes the first column of the first row.
                return first.Properties().Select(o => o.Value).FirstOrDefault();
            }
            if (tmp is JObject)
            {
                var obj = new JObject();
                foreach (var p in ((JObject)tmp).Properties())
                {
                    obj[p.Name] = Build(p.Value, p.Name, sqls, values, rows, sqlinj);
                }
                return obj;
            }
            // A leaf reads from the innermost row. With no row, or for an array template, the
            // template value is copied as the default.
            var row = rows.LastOrDefault();
            if (row == null || tmp is JArray)
            {
                return tmp.DeepClone();
            }
            // A null property means the leaf is an array element, so the first column is used;
            // otherwise the column is found case-insensitively. For example, template {CODE:''}
            // with row {CODE:'P1'} gives 'P1', and a missing column keeps the template value.
            var value = property == null ? row.Properties().Select(o => o.Value).FirstOrDefault() : row.GetValue(property, StringComparison.OrdinalIgnoreCase);
            return value ?? tmp.DeepClone();
        }

        /// <summary>
        /// 执行一条SQL：表达式键换成表达式（参数有值时）或空串，@参数按位置绑定
        /// </summary>
        static List<JObject> Query(EB_JSONMODEL_D d, Dictionary<string, string> values, List<JObject> rows, Func<EB_JSONMODEL_D, string> sqlinj)
        {
            // If sqlinj returns null, the stored SQL is kept.
            string sql = (sqlinj == null ? null : sqlinj(d)) ?? d.EB_SQL;
            (d.EB_EXPS ?? new List<Exp>()).ForEach(exp => sql = sql.Replace(exp.EB_EXP_KEY, exp.EB_REPLACE_CONTENT));
            var param = new List<dsParams>();
            // Each @name is replaced by ? and added to param in the same order. A repeated name is
            // bound once per occurrence.
            sql = Regex.Replace(sql, "[@]{1}\\w+", m =>
            {
                var inner = (d.EB_PARAMS ?? new List<InnerParam>()).FirstOrDefault(o => o.EB_PARAM_KEY == m.Value);
                object v = null;
                if (inner != null && rows.Count > 0)
                {
                    // A level parameter reads column EB_PROPERTY from the ancestor row at
                    // EB_LEVEL, clamped to the deepest row; level 5 with two rows uses rows[1].
                    // With no rows it falls back to the request values, and an unmatched name
                    // binds null.
                    v = rows[Math.Min(inner.EB_LEVEL, rows.Count - 1)].GetValue(inner.EB_PROPERTY, StringComparison.OrdinalIgnoreCase);
                }
                else if (values.ContainsKey(m.Value))
                {
                    v = values[m.Value];
                }
                param.Add(new dsParams(m.Value, v));
                return "?";
            });
            return DBHelper.dataaccess.GetDynamicList(sql, param).Select(o => JObject.FromObject(o)).ToList();
        }
    }

    /// <summary>
    /// 自定义操作接口：按操作表对请求中的数据做新增、修改、删除（同一事务）
    /// </summary>
    public class DynamicAction
    {
        public string ID { get; set; }
        public string Version { get; set; }
        public string InParamTmp { get; set; }
        public List<ActionTable> li_action { get; set; }
        public DateTime LoadTime;

        public DynamicAction()
        {
        }

        /// <summary>
        /// 由接口头的一行加载
        /// </summary>
        public DynamicAction(JObject hRow, DataAccess ds)
        {
            ID = hRow["EB_ID"].GetString();
            Version = DynamicMethod.GetVersionNo(hRow["EB_VERSION"].GetString());
            DateTime.TryParse(hRow["EB_LASTMODIFY_DATETIME"].GetString(), out LoadTime);
            var tmp = hRow["EB_DATA_MODEL"].GetString();
            // The input template falls back to the data model when EB_INPUT_TMP is empty.
            InParamTmp = hRow["EB_INPUT_TMP"].GetString().IfEmpty(tmp);
            li_action = DynamicMethod.GetActionByCustMethod(ID).JsonToList<ActionTable>();
            // With no operation tables, loading fails with code "1".
            EX.Error(li_action.Count == 0, "当前接口没有执行任何操作项", "1");
            li_action.ForEach(o =>
            {
                if (o.EB_ACTIONTYPE != "insert")
                {
                    string.IsNullOrEmpty(o.EB_PKEYS).Error("更新或删除操作必须带主键或条件[" + o.EB_ACTIONTYPE + "][" + ID + "]", "1");
                    // Keys are split on '|' and uppercased for comparison with column names later.
                    // For example, "code|line" gives CODE and LINE.
                    o.li_key = o.EB_PKEYS.Split('|').Select(n => n.ToUpper()).ToList();
                }
                // Keeps only columns whose name appears anywhere in the data-model text, by
                // case-sensitive substring test.
                o.li_field = ds.GetTable(SqlParse.SqlParse.GetTableInfoByName_s(ds, o.EB_TABLE)).ToList<ActionField>().Where(r => tmp.Contains(r.COLUMN_NAME)).ToList();
            });
        }

        /// <summary>
        /// 执行：请求中每个操作表EB_PROPERTY下的行（数组或单个对象）
        /// </summary>
        public void ActionData(JToken request)
        {
            var trans = new List<TransParams>();
            li_action.ForEach(o =>
            {
                // An empty EB_PROPERTY takes the whole request as the data.
                var data = o.EB_PROPERTY.IsEmpty() ? request : request?[o.EB_PROPERTY];
                // An array contributes its object items and a single object one row; any other
                // token contributes nothing.
                var rows = data is JArray ? data.OfType<JObject>() : new JObject[0];
                if (data is JObject)
                {
                    rows = new[] { (JObject)data };
                }
                trans.AddRange(rows.Select(r => Statement(o, r)));
            });
            // Statements for all tables run in one transaction, in li_action order and row order.
            DBHelper.dataaccess.TransRunQuery(trans);
        }

        static TransParams Statement(ActionTable t, JObject row)
        {
            Func<string, object> get = name =>
            {
                var v = row.GetValue(name, StringComparison.OrdinalIgnoreCase) as JValue;
                // Missing properties, non-value tokens and empty strings all bind as null.
                return v == null || "".Equals(v.Value) ? null : v.Value;
            };
            // Only columns present in the row (case-insensitive) are written; a property holding
            // JSON null still counts as present.
            var fields = t.li_field.Where(f => row.GetValue(f.COLUMN_NAME, StringComparison.OrdinalIgnoreCase) != null).ToList();
            // Update SET clauses leave out key columns, which go into the WHERE clause instead.
            var sets = fields.Where(f => !t.li_key.Contains(f.COLUMN_NAME.ToUpper())).ToList();
            string where = " where " + string.Join(" and ", t.li_key.Select(k => k + " = ?"));
            var keys = t.li_key.Select(k => new dsParams(k, get(k)));
            switch (t.EB_ACTIONTYPE)
            {
                case "insert":
                    return new TransParams("insert into " + t.EB_TABLE + "(" + string.Join(",", fields.Select(f => f.COLUMN_NAME)) + ")values(" + string.Join(",", fields.Select(f => "?")) + ")",
                        fields.Select(f => new dsParams(f.COLUMN_NAME, get(f.COLUMN_NAME))).ToList());
                case "update":
                    return new TransParams("update " + t.EB_TABLE + " set " + string.Join(",", sets.Select(f => f.COLUMN_NAME + " = ?")) + where,
                        sets.Select(f => new dsParams(f.COLUMN_NAME, get(f.COLUMN_NAME))).Concat(keys).ToList());
                case "delete":
                    return new TransParams("delete from " + t.EB_TABLE + where, keys.ToList());
            }
            throw EX.Error("不支持的操作类型：" + t.EB_ACTIONTYPE);
        }
    }
}
