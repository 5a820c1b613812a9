/*
 * Caches database-defined custom methods: undeleted headers in EB_JSONMODEL_H of type read become
 * DynamicContent objects, those of type action become DynamicAction objects, and EB_MODULE_DYNAMIC
 * rows are kept as modules. The caches load lazily under named locks, Init touches all three, and
 * RefreshMethod or RefreshModule replace single entries after an edit. Requests go through
 * DyMethodProxy, which wraps inject hooks around GetDynamicResult, which calls Init and dispatches
 * by ID. Export, import, HTML field documentation and empty JSON templates work on the same
 * tables. AllowMultiVersion is probed once and adds active-version filters to most queries.
 */
using EB_CORE;
using EB_CORE.Transform;
using MibeLix.SqlParse;
using MibeLix.Validation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;

namespace MibeLix.DynamicContent
{
    public static class DynamicMethod
    {
        /// <summary>
        /// InitTime is stamped by every Init call. InitTimeCost and InitMethodCount are only
        /// written when the content cache is actually built, so they describe the last build and
        /// not the last Init.
        /// </summary>
        public static DateTime? InitTime { get; private set; }
        public static int InitMethodCount { get; private set; }
        public static double InitTimeCost { get; private set; }
        /// <summary>
        /// Null means the read-method cache has not been built. KeepCache and the removal branch of
        /// RefreshMethod read this field directly, so they can check the cache without starting a
        /// full load.
        /// </summary>
        public static List<DynamicContent> _DyContent = null;
        public static List<DynamicContent> DyContent
        {
            get
            {
                // This first null test runs without the lock, so the common path costs no locking
                // once the cache exists. initDyContent repeats the test inside the lock, so a
                // caller that waited there gets the list another caller already built instead of a
                // second database load.
                if (_DyContent == null)
                {
                    lock (common.GetLocker("CustReadMethod"))
                    {
                        _DyContent = initDyContent();

                        if (InitTime.HasValue)
                        {
                            // Measures from the most recent Init stamp to the end of the build. If
                            // Init set InitTime and the build finished 2.5 seconds later,
                            // InitTimeCost is 2.5. If the getter runs before any Init call,
                            // InitTime is still null and the cost is left as it was.
                            InitTimeCost = (DateTime.Now - InitTime.Value).TotalSeconds;
                        }

                        // Counts only methods that built without an exception. Failed ones are
                        // recorded in CustMethodState with their error text and are left out of
                        // the list.
                        InitMethodCount = _DyContent.Count;
                    }
                }
                return _DyContent;
            }
            set
            {
                // Assigning a new list replaces the cache outright. Assigning null makes the next
                // read rebuild it from the database.
                _DyContent = value;
            }
        }

        public static List<DynamicAction> _DyAction = null;
        public static List<DynamicAction> DyAction
        {
            get
            {
                if (_DyAction == null)
                {
                    // Uses a lock name different from the content cache, so the two caches are
                    // built under separate locks. No timing or count is recorded for actions.
                    lock (common.GetLocker("CustActionMethod"))
                    {
                        _DyAction = initDyAction();
                    }
                }
                return _DyAction;
            }
            set
            {
                _DyAction = value;
            }
        }

        /// <summary>
        /// Has no lazy getter of its own. Init fills it only while it is null, and RefreshModule
        /// edits it in place afterwards.
        /// </summary>
        public static List<EB_MODULE_DYNAMIC> DyModule = null;

        #region 方法
        /// <summary>
        /// Null until AllowMultiVersion is first read. After that it holds the probe result for the
        /// life of the process.
        /// </summary>
        static bool? allowMultiVersion { get; set; }
        /// <summary>
        /// 开启多版本支持
        /// </summary>
        internal static bool AllowMultiVersion
        {
            get
            {
                if (allowMultiVersion == null)
                {
                    // The probe checks whether EB_JSONMODEL_H has an EB_VERSION column and runs
                    // once. Because the answer is cached, a schema change made after the first
                    // read is not seen until the static state is recreated.
                    allowMultiVersion = SqlTool.HasColumn("EB_JSONMODEL_H", "EB_VERSION");
                }
                return allowMultiVersion.Value;
            }
        }
        internal static JArray GetAllCustMethod(string type = null)
        {
            // The EB_ACTIVE=1 clause depends on AllowMultiVersion. On schemas without versioning
            // the query never refers to a column that may not exist there.
            string sql = "select * from EB_JSONMODEL_H where EB_LOGICDELETE = 0" + AllowMultiVersion.TrueString(" and EB_ACTIVE=1");
            List<dsParams> param = new List<dsParams>();
            // A null or empty type adds no filter, so headers of every type are returned.
            if (!type.IsEmpty())
            {
                sql += type.IfNotEmpty(" and EB_TYPE = ?");
                // The parameter is positional, so its empty name does not matter. It binds to the
                // single "?" added on the line above.
                param.Add(new dsParams("", type));
            }
            return DBHelper.GetJArray(sql, param);
        }

        /// <summary>
        /// Runs on the caller's DataAccess rather than DBHelper, so the lookup goes through
        /// whatever connection the caller already holds.
        /// </summary>
        internal static JObject GetCustMethod(string id, DataAccess ds)
        {
            string sql = "select * from EB_JSONMODEL_H where EB_LOGICDELETE=0 and EB_ID=?" + AllowMultiVersion.TrueString(" and EB_ACTIVE=1");
            return ds.GetJObject(sql, id.getParam());
        }
        internal static JArray GetSqlByCustMethod(string id)
        {
            // Joining on EB_VERSION as well as EB_ID keeps only the detail rows that belong to the
            // active header version. Without it, detail rows of every stored version of the same
            // ID would be returned together.
            string sql = "select a.* from EB_JSONMODEL_D a inner join EB_JSONMODEL_H b on  a.EB_ID = b.EB_ID" + AllowMultiVersion.TrueString(" and a.EB_VERSION=b.EB_VERSION") + " where a.EB_ID=? and b.EB_LOGICDELETE = 0" + AllowMultiVersion.TrueString(" and b.EB_ACTIVE=1");
            return DBHelper.GetJArray(sql, id.getParam());
        }

        internal static JArray GetAllSql()
        {
            string sql = "select a.* from EB_JSONMODEL_D a inner join EB_JSONMODEL_H b on  a.EB_ID = b.EB_ID" + AllowMultiVersion.TrueString(" and a.EB_VERSION=b.EB_VERSION") + " where b.EB_LOGICDELETE = 0" + AllowMultiVersion.TrueString(" and b.EB_ACTIVE=1");
            return DBHelper.GetJArray(sql, null);
        }

        internal static JArray GetActionByCustMethod(string id)
        {
            // Uses the same version-matched join as the detail query, applied to the action table
            // rows of one method.
            string sql = "select a.* from EB_JSONMODEL_TABLE a inner join EB_JSONMODEL_H b on  a.EB_ID = b.EB_ID" + AllowMultiVersion.TrueString(" and a.EB_VERSION=b.EB_VERSION") + " where a.EB_ID=? and b.EB_LOGICDELETE = 0" + AllowMultiVersion.TrueString(" and b.EB_ACTIVE=1");
            return DBHelper.GetJArray(sql, id.getParam());
        }
        internal static JArray GetAllAction()
        {
            string sql = "select a.* from EB_JSONMODEL_TABLE a inner join EB_JSONMODEL_H b on  a.EB_ID = b.EB_ID" + AllowMultiVersion.TrueString(" and a.EB_VERSION=b.EB_VERSION") + " where b.EB_LOGICDELETE = 0" + AllowMultiVersion.TrueString(" and b.EB_ACTIVE=1");
            return DBHelper.GetJArray(sql, null);
        }


        /// <summary>
        /// Normalises a version value to an integer string, and any value that is not an integer
        /// becomes "1000". "12" gives "12", while "", null or "1002.5" give "1000" because
        /// int.TryParse rejects decimals. 1000 is also the version CheckImportData assigns to
        /// unversioned imports.
        /// </summary>
        internal static string GetVersionNo(string version)
        {
            int vno;
            if (!int.TryParse(version, out vno))
            {
                return "1000";
            }
            return vno.ToString();
        }

        /// <summary>
        /// Builds the read-method list. It loads headers, detail SQL, parameters and expressions in
        /// four bulk queries, then assembles each method in memory so no per-method query is
        /// needed.
        /// </summary>
        static List<DynamicContent> initDyContent()
        {
            using (DataAccess ds = new DataAccess())
            {
                // Repeats the getter's null test inside its lock. A caller that waited on the lock
                // returns the list already built instead of loading it again.
                if (_DyContent == null)
                {
                    List<DynamicContent> DyContent = new List<DynamicContent>();
                    // Only headers of type read are turned into DynamicContent here. Action
                    // headers are handled by initDyAction.
                    JArray DT = GetAllCustMethod("read");
                    List<EB_JSONMODEL_D> JD;
                    // With versioning, the detail rows are limited to active header versions of
                    // every type. Without it, all detail rows are loaded. Either way they are
                    // narrowed to one method by EB_ID inside the loop.
                    if (AllowMultiVersion)
                    {
                        JD = DBHelper.GetJArray("select d.* from EB_JSONMODEL_D d inner join EB_JSONMODEL_H h on d.EB_ID=h.EB_ID and d.EB_VERSION=h.EB_VERSION where h.EB_ACTIVE=1").JsonToList<EB_JSONMODEL_D>();
                    }
                    else
                    {
                        JD = DBHelper.GetJArray("select * from EB_JSONMODEL_D").JsonToList<EB_JSONMODEL_D>();
                    }

                    // Each parameter row is keyed by its SQL id, a "|" and its key, built with
                    // database-specific concatenation. SQL id S1 with key @a gives "S1|@a".
                    // Matching later on the prefix "S1|" keeps S10's rows out, because "S10|@a"
                    // does not start with "S1|".
                    var paramContent = DBHelper.GetKeyRow("select a.*," + SqlParse.SqlParse.ConcatString( "EB_SQL_ID", "'|'", "EB_PARAM_KEY") + " as pkey from EB_JSONMODEL_PARAM a", "pkey");
                    var expContent = DBHelper.GetKeyRow("select a.*," + SqlParse.SqlParse.ConcatString( "EB_SQL_ID", "'|'", "EB_EXP_KEY") + " as pkey from EB_JSONMODEL_EXP a", "pkey");

                    // Each header is built inside its own try block, so one broken definition is
                    // only recorded as a failure and does not stop the rest of the cache from
                    // loading.
                    for (int i = 0; i < DT.Count; i++)
                    {
                        DynamicContent dy = new DynamicContent();
                        var d = DT[i] as JObject;

                        // ID and Version are set before the try block so that the catch handler
                        // can report which method and version failed.
                        dy.ID = d["EB_ID"].GetString();

                        dy.Version = GetVersionNo(d["EB_VERSION"].GetString());

                        try
                        {
                            dy.OutParamTmp = d["EB_DATA_MODEL"].ToString();
                            dy.sql_li = JD.Where(p => p.EB_ID == dy.ID).ToList();

                            // When the timestamp text does not parse, DateTime.TryParse sets
                            // LoadTime to DateTime.MinValue.
                            DateTime.TryParse(d["EB_LASTMODIFY_DATETIME"].GetString(), out dy.LoadTime);
                            dy.InParam_li = new List<JsonParam>();

                            dy.sql_li.ForEach(p =>
                            {
                                // A null EB_PROPERTY is normalised to an empty string, so string
                                // operations on it later do not meet null.
                                p.EB_PROPERTY = p.EB_PROPERTY ?? "";
                                // An empty EB_LEVEL counts as 0. A non-numeric level makes
                                // int.Parse throw, and the catch below then marks the whole method
                                // as failed.
                                p.EB_PARAMS = paramContent.Where(param => param.Key.StartsWith(p.EB_SQL_ID + "|")).Select(param => new InnerParam
                                {
                                    EB_LEVEL = int.Parse(param.Value["EB_LEVEL"].GetString().IfEmpty("0")),
                                    EB_PARAM_KEY = param.Value["EB_PARAM_KEY"].GetString(),
                                    EB_PROPERTY = param.Value["EB_PROPERTY"].GetString(),
                                    EB_SQL_ID = param.Value["EB_SQL_ID"].GetString(),
                                }).ToList();

                                // Expression rows are serialised to JSON and read back as Exp
                                // objects. This copies their columns onto the matching Exp
                                // properties by name.
                                p.EB_EXPS = expContent.Where(exp => exp.Key.StartsWith(p.EB_SQL_ID + "|")).Select(exp => exp.Value).ObjectToJson().JsonToList<Exp>();

                                #region add injectmethod param
                                // Finds "@" followed by word characters in the SQL text. "where
                                // a=@code and b=@name2" yields "@code" and "@name2", each of which
                                // may become an input parameter.
                                var reg = "[@]{1}\\w+";
                                Match m;
                                var matchs = new List<string>();
                                for (m = Regex.Match(p.EB_SQL, reg); m.Success; m = m.NextMatch())
                                {
                                    matchs.Add(m.Value);
                                }
                                // Each expression contributes its EB_PARAM_KEY as an optional
                                // input, with necessary set to false and an empty value.
                                if (p.EB_EXPS != null)
                                    p.EB_EXPS.ForEach(exp => dy.InParam_li.Add(new JsonParam() { key = exp.EB_PARAM_KEY, value = "", necessary = false }));
                                matchs.ForEach(para =>
                                {
                                    // A placeholder becomes a required input only when it is not
                                    // already listed and is neither an expression key nor a bound
                                    // parameter key. Those two lists supply their values by other
                                    // means.
                                    if (!dy.InParam_li.Exists(j => j.key == para) && !p.EB_EXPS.Exists(j => j.EB_EXP_KEY == para) && !p.EB_PARAMS.Exists(j => j.EB_PARAM_KEY == para))
                                    {
                                        dy.InParam_li.Add(new JsonParam() { key = para, value = "", necessary = true });
                                    }
                                });
                                #endregion

                            });
                            // Several SQL rows can list the same key, so the inputs are grouped by
                            // key. A required entry wins over optional ones. "@a" optional from
                            // one row and required from another leaves one required "@a", and when
                            // every entry is optional the first one is kept.
                            dy.InParam_li = dy.InParam_li.GroupBy(o => o.key).Select(r => r.FirstOrDefault(p => p.necessary) ?? r.First()).ToList();
                            //入参，有值的情况
                            if (new JToken[] { d["EB_INPUT_TMP"] }.notNull())
                            {
                                dy.InParamTmp = d["EB_INPUT_TMP"].Value<string>();
                            }
                            else
                            {
                                // Without a stored input template, one is generated from the
                                // derived inputs by copying them into ShotJsonParam objects and
                                // serialising the result.
                                dy.InParamTmp = common.ObjValueClone<ShotJsonParam, JsonParam>(dy.InParam_li).ObjectToJsonString();
                            }
                            DyContent.Add(dy);
                            // Records a successful load with the read flag true and the error flag
                            // false.
                            CustMethodState.Update(dy.ID, dy.Version, true, false, "");
                        }
                        catch (Exception ex)
                        {
                            EX e = EX.GetException(ex) as EX ?? EX.Error(ex);
                            // The failure is recorded with its message and the method is left out
                            // of the returned list. Calls for this ID then fall through to the
                            // action cache or to the not-found exception.
                            CustMethodState.Update(dy.ID, dy.Version, true, true, e.Content);
                        }
                    }
                    return DyContent;
                }
                return _DyContent;
            }
        }

        /// <summary>
        /// Builds the action-method list from action headers and their EB_JSONMODEL_TABLE rows.
        /// Target-table column metadata is read per action row, so this build queries the database
        /// once for every table an action touches.
        /// </summary>
        static List<DynamicAction> initDyAction()
        {
            using (DataAccess ds = new DataAccess())
            {
                if (_DyAction == null)
                {
                    List<DynamicAction> DyAction = new List<DynamicAction>();
                    JArray DT = GetAllCustMethod("action");
                    //获取所有操作
                    Dictionary<string, JArray> dic;
                    if (AllowMultiVersion)
                    {
                        // Groups the action table rows by EB_ID, so each header can take its
                        // actions with one dictionary lookup.
                        dic = ds.GetKeyGroup("EB_ID", "select d.* from EB_JSONMODEL_TABLE d inner join EB_JSONMODEL_H h on d.EB_ID=h.EB_ID and d.EB_VERSION=h.EB_VERSION where h.EB_ACTIVE=1");
                    }
                    else
                    {
                        dic = ds.GetKeyGroup("EB_ID", "select * from EB_JSONMODEL_TABLE");
                    }
                    for (int i = 0; i < DT.Count; i++)
                    {
                        DynamicAction da = new DynamicAction();
                        var d = DT[i] as JObject;
                        da.ID = d["EB_ID"].GetString();

                        // As in initDyContent, ID and Version are set outside the try block so
                        // that failures can still be reported with them.
                        da.Version = GetVersionNo(d["EB_VERSION"].GetString());
                        try
                        {
                            DateTime.TryParse(d["EB_LASTMODIFY_DATETIME"].GetString(), out da.LoadTime);

                            var tmp = d["EB_DATA_MODEL"].GetString();
                            // When EB_INPUT_TMP is empty, the data model doubles as the input
                            // template. The raw model text in tmp is also used below to decide
                            // which table columns an action touches.
                            da.InParamTmp = d["EB_INPUT_TMP"].GetString().IfEmpty(tmp);

                            EX.Error(!dic.ContainsKey(da.ID), "当前接口没有执行任何操作项", "1");
                            da.li_action = dic[da.ID].JsonToList<ActionTable>();

                            da.li_action.ForEach(o =>
                            {
                                if (o.EB_ACTIONTYPE != "insert")
                                {
                                    string.IsNullOrEmpty(o.EB_PKEYS).Error("更新或删除操作必须带主键或条件[" + o.EB_ACTIONTYPE + "][" + da.ID + "]", "1");
                                    // Update and delete actions need EB_PKEYS, a "|"-separated key
                                    // list that is uppercased for matching. "id|Code" becomes
                                    // ["ID","CODE"]. Insert actions skip this step and their
                                    // li_key is not set here.
                                    o.li_key = o.EB_PKEYS.Split('|').Select(n => n.ToUpper()).ToList();
                                }
                                // Keeps a table column when its name appears anywhere in the raw
                                // data model text. This is a substring test on the whole text, so
                                // column CODE is kept when the model contains "PARENT_CODE".
                                o.li_field = ds.GetTable(SqlParse.SqlParse.GetTableInfoByName_s(ds, o.EB_TABLE)).ToList<ActionField>().Where(r => tmp.Contains(r.COLUMN_NAME)).ToList();
                                if (o.li_field.Count == 0)
                                {
                                    // When the metadata query yields no matching column, the field
                                    // list is built from common.GetDataColumnInfo instead, copying
                                    // Field into COLUMN_NAME and DBType into DATA_TYPE.
                                    o.li_field = common.ObjValueClone<ActionField, DataColumnInfo>(common.GetDataColumnInfo(ds, o.EB_TABLE, tmp), (T, F) => { T.COLUMN_NAME = F.Field; T.DATA_TYPE = F.DBType; });
                                }
                            });

                            DyAction.Add(da);
                            // Records a successful action load, with the read flag false to mark
                            // it as an action.
                            CustMethodState.Update(da.ID, da.Version, false, false, "");
                        }
                        catch (Exception ex)
                        {
                            EX e = EX.GetException(ex) as EX ?? EX.Error(ex);
                            CustMethodState.Update(da.ID, da.Version, false, true, e.Content);
                        }
                    }
                    return DyAction;
                }
                return _DyAction;
            }
        }

        /// <summary>
        /// Every lookup in this class calls Init first. After the first load each call only stamps
        /// InitTime and reads the cached lists, and the DataAccess it opens is used only when the
        /// module list is still null.
        /// </summary>
        public static void Init()
        {
            InitTime = DateTime.Now;
            using (DataAccess ds = new DataAccess())
            {
                // These reads go through the lazy getters, so they load whichever method cache is
                // still empty.
                var o1 = DyContent;
                var o2 = DyAction;

                if (DyModule == null)
                {
                    DyModule = ds.GetTable("select * from EB_MODULE_DYNAMIC").ToList<EB_MODULE_DYNAMIC>();
                }
            }
        }

        /// <summary>
        /// Reading DyAction goes through its getter and builds the action cache if it is empty. The
        /// other two reads are plain field reads.
        /// </summary>
        public static void KeepCache()
        {
            var t1 = _DyContent == null;
            var t2 = DyAction == null;
            var t3 = DyModule == null;
        }

        /// <summary>
        /// Reloads one module row and replaces its cached entry, then refreshes every method
        /// referenced by its seven slots. If the module cache was never loaded, Init loads it
        /// instead and the per-method refresh is skipped.
        /// </summary>
        public static void RefreshModule(DataAccess ds, string module_id)
        {
            var m = ds.GetJObject("select * from EB_MODULE_DYNAMIC where EB_MODULE_CODE = ?", module_id.getParam());
            EB_MODULE_DYNAMIC mod = ((JObject)m.CheckProxy(p => p == null, "该自定义模块摸存在！[" + module_id + "]")).ToObject<EB_MODULE_DYNAMIC>();
            List<string> chList = new List<string>();
            // The seven slots hold the method IDs for list config, list data, record config,
            // record data, insert, update and delete. Each one is refreshed on its own.
            chList.Add(mod.EB_LISTCONFIG_JMID);
            chList.Add(mod.EB_LISTDATA_JMID);
            chList.Add(mod.EB_RECORDCONFIG_JMID);
            chList.Add(mod.EB_RECORDDATA_JMID);
            chList.Add(mod.EB_INSERT_JMID);
            chList.Add(mod.EB_UPDATE_JMID);
            chList.Add(mod.EB_DELETE_JMID);
            if (DyModule == null)
            {
                Init();
            }
            else
            {
                // Removes the old entry by module code before adding the reloaded row, so a
                // refresh replaces the module instead of adding a second copy.
                var oldModule = DyModule.Where(p => p.EB_MODULE_CODE == module_id).FirstOrDefault();
                if (oldModule != null)
                {
                    DyModule.Remove(oldModule);
                }
                DyModule.Add(mod);
                foreach (var method in chList)
                {
                    // A slot whose ID matches no active, undeleted header goes to RefreshMethod's
                    // removal branch and drops any cached entry with that ID.
                    RefreshMethod(ds, method);
                }
            }
        }

        /// <summary>
        /// Reloads one header and replaces its cache entry in the read list or the action list
        /// according to EB_TYPE. When the header is missing, deleted or, with versioning, inactive,
        /// the ID is removed from both caches.
        /// </summary>
        public static void RefreshMethod(DataAccess ds, string method_id)
        {
            JObject method;
            if (AllowMultiVersion)
            {
                method = ds.GetJObject("select * from EB_JSONMODEL_H where EB_ID = ? and EB_LOGICDELETE = 0 and EB_ACTIVE=1", method_id.getParam());
            }
            else
            {
                method = ds.GetJObject("select * from EB_JSONMODEL_H where EB_ID = ? and EB_LOGICDELETE = 0", method_id.getParam());
            }

            if (method != null)
            {
                var curid = method["EB_ID"].ToString();
                // Only EB_TYPE "read" goes to the content cache. Every other type is handled as an
                // action.
                if (method["EB_TYPE"].ToString() == "read")
                {
                    if (DyContent == null)
                    {
                        Init();
                        return;
                    }
                    else
                    {
                        // Reading DyContent builds the full cache first if it was empty, so the
                        // replacement below then works on the freshly loaded list.
                        var oldContent = DyContent.Where(o => o.ID == curid).FirstOrDefault();
                        if (oldContent != null)
                        {
                            DyContent.Remove(oldContent);
                        }
                        // The replacement is built from the header row by the DynamicContent
                        // constructor on the caller's DataAccess. An exception there leaves the
                        // old entry already removed.
                        var dyc = new DynamicContent(method, ds);
                        DyContent.Add(dyc);
                        CustMethodState.Update(dyc.ID, dyc.Version, true, false, "");
                    }
                }
                else
                {
                    if (DyAction == null)
                    {
                        Init();
                        return;
                    }
                    else
                    {
                        // Same replace-by-ID step as for read methods: the old action is removed
                        // first, so the list keeps a single entry per ID.
                        var oldAction = DyAction.Where(o => o.ID == curid).FirstOrDefault();
                        if (oldAction != null)
                        {
                            DyAction.Remove(oldAction);
                        }

                        var dya = new DynamicAction(method, ds);
                        DyAction.Add(dya);
                        CustMethodState.Update(dya.ID, dya.Version, false, false, "");
                    }
                }
            }
            else
            {
                //已删除或停用的方法移出缓存
                if (_DyContent != null)
                {
                    // The fields are checked rather than the properties, so a cache that was never
                    // loaded is not loaded just to remove one ID from it.
                    _DyContent.RemoveAll(o => o.ID == method_id);
                }
                if (_DyAction != null)
                {
                    _DyAction.RemoveAll(o => o.ID == method_id);
                }
            }
        }

        /// <summary>
        /// 导出自定义模块信息
        /// </summary>
        /// <param name="ModuleID">模块编号</param>
        /// <param name="isCompatible">是否只导出可用版本（适用于多版本更新）</param>
        /// <returns></returns>
        public static import_object Exp_Module(List<string> ModuleID, bool isCompatible = false)
        {
            // Collects the module, menu and method rows needed to reproduce the given modules
            // elsewhere. With versioning, the ID lists are staged under unique temp keys and
            // joined in SQL. Without it, IN lists are used and each module is exported on its own.
            using (DataAccess ds = new DataAccess())
            {
                if (AllowMultiVersion)
                {
                    string permit_key = Helper.GetSingleUniqueKey(false),
                        method_key = Helper.GetSingleUniqueKey(false),
                        sql_key = Helper.GetSingleUniqueKey(false);

                    import_object obj = new import_object
                    {
                        EB_JSONMODEL_H_LI = new List<EB_JSONMODEL_H>(),
                        EB_JSONMODEL_D_LI = new List<EB_JSONMODEL_D>(),
                        EB_JSONMODEL_TABLE_LI = new List<EB_JSONMODEL_TABLE>(),
                        EB_JSONMODEL_EXP_LI = new List<EB_JSONMODEL_EXP>(),
                        EB_JSONMODEL_PARAM_LI = new List<EB_JSONMODEL_PARAM>(),
                    };

                    // TempDataMgr.CreateKeyTrans stores the module codes under permit_key.
                    // SqlBindTempKey then limits each select to rows whose named column is among
                    // them, so a long ID list never has to be pasted into the SQL text.
                    ds.TransRunQuery(TempDataMgr.CreateKeyTrans(permit_key, ModuleID, 1));
                    // Module codes double as permission codes, so the menu rows are found by
                    // STR_PERMIT_CODE with the same staged list.
                    obj.EB_PERMITINFO_DY_LI = ds.GetTable(TempDataMgr.SqlBindTempKey(permit_key, "select * from EB_PERMITINFO", "STR_PERMIT_CODE")).ToList<EB_PERMITINFO_DY>();
                    obj.EB_MODULE_DYNAMIC_LI = ds.GetTable(TempDataMgr.SqlBindTempKey(permit_key, "select * from EB_MODULE_DYNAMIC", "EB_MODULE_CODE")).ToList<EB_MODULE_DYNAMIC>();

                    List<string> methodList = new List<string>();
                    // Gathers every custom-method ID referenced by the exported modules, so they
                    // can be staged as the second key set.
                    obj.EB_MODULE_DYNAMIC_LI.ForEach(p => methodList.AddRange(p.GetCustMethodList()));

                    ds.TransRunQuery(TempDataMgr.CreateKeyTrans(method_key, methodList, 1));
                    // This branch exports only the active version of each method, whatever
                    // isCompatible says.
                    obj.EB_JSONMODEL_H_LI.AddRange(ds.GetTable(TempDataMgr.SqlBindTempKey(method_key, "select * from EB_JSONMODEL_H where EB_ACTIVE=1", "EB_ID")).ToList<EB_JSONMODEL_H>());
                    obj.EB_JSONMODEL_D_LI.AddRange(ds.GetTable(TempDataMgr.SqlBindTempKey(method_key, "select d.* from EB_JSONMODEL_D d inner join EB_JSONMODEL_H h on d.EB_ID=h.EB_ID and d.EB_VERSION=h.EB_VERSION where h.EB_ACTIVE=1", "EB_ID")).ToList<EB_JSONMODEL_D>());
                    obj.EB_JSONMODEL_TABLE_LI.AddRange(ds.GetTable(TempDataMgr.SqlBindTempKey(method_key, "select d.* from EB_JSONMODEL_TABLE d inner join EB_JSONMODEL_H h on d.EB_ID=h.EB_ID and d.EB_VERSION=h.EB_VERSION where h.EB_ACTIVE=1", "EB_ID")).ToList<EB_JSONMODEL_TABLE>());
                    // Expression and parameter rows are tied to SQL ids rather than method ids, so
                    // the SQL ids of the exported detail rows are staged as a third key set.
                    ds.TransRunQuery(TempDataMgr.CreateKeyTrans(sql_key, obj.EB_JSONMODEL_D_LI.Select(p => p.EB_SQL_ID).ToList(), 1));
                    obj.EB_JSONMODEL_EXP_LI.AddRange(ds.GetTable(TempDataMgr.SqlBindTempKey(sql_key, "select * from EB_JSONMODEL_EXP", "EB_SQL_ID")).ToList<EB_JSONMODEL_EXP>());
                    obj.EB_JSONMODEL_PARAM_LI.AddRange(ds.GetTable(TempDataMgr.SqlBindTempKey(sql_key, "select * from EB_JSONMODEL_PARAM", "EB_SQL_ID")).ToList<EB_JSONMODEL_PARAM>());
                    // Deletes all three staged key sets once every query has run.
                    ds.TransRunQuery(TempDataMgr.DeleteKeyTrans(permit_key, method_key, sql_key));
                    return obj;
                }
                else
                {
                    import_object obj = new import_object
                    {
                        EB_JSONMODEL_H_LI = new List<EB_JSONMODEL_H>(),
                        EB_JSONMODEL_D_LI = new List<EB_JSONMODEL_D>(),
                        EB_JSONMODEL_TABLE_LI = new List<EB_JSONMODEL_TABLE>(),
                        EB_JSONMODEL_EXP_LI = new List<EB_JSONMODEL_EXP>(),
                        EB_JSONMODEL_PARAM_LI = new List<EB_JSONMODEL_PARAM>(),
                    };
                    // Without versioning the module codes go into an IN list built by
                    // SqlParse.ToInSql.
                    obj.EB_PERMITINFO_DY_LI = ds.GetTable("select * from EB_PERMITINFO where STR_PERMIT_CODE in " + SqlParse.SqlParse.ToInSql(ModuleID)).ToList<EB_PERMITINFO_DY>();
                    // Collects the distinct non-empty parent codes of the exported menu rows and
                    // exports those parents too. Modules under parents P1 and none add P1's row,
                    // so the menu tree can be rebuilt on import.
                    var curParent = obj.EB_PERMITINFO_DY_LI.GroupBy(o => o.STR_PARENTCODE).Select(r => r.Key).Where(n => !string.IsNullOrEmpty(n)).ToList();
                    if (curParent.Count > 0)
                    {
                        obj.EB_PERMITINFO_DY_LI.AddRange(ds.GetTable("select * from EB_PERMITINFO where STR_PERMIT_CODE in " + SqlParse.SqlParse.ToInSql(curParent)).ToList<EB_PERMITINFO_DY>());
                    }
                    obj.EB_MODULE_DYNAMIC_LI = ds.GetTable("select * from EB_MODULE_DYNAMIC where EB_MODULE_CODE in " + SqlParse.SqlParse.ToInSql(ModuleID)).ToList<EB_MODULE_DYNAMIC>();
                    // Methods are exported module by module, each through the five Exp_Method_*
                    // helpers, and the results are appended to one batch.
                    obj.EB_MODULE_DYNAMIC_LI.ForEach(o =>
                    {
                        var methods = o.GetCustMethodList();
                        obj.EB_JSONMODEL_H_LI.AddRange(Exp_Method_H(ds, methods));
                        obj.EB_JSONMODEL_D_LI.AddRange(Exp_Method_D(ds, methods));
                        obj.EB_JSONMODEL_TABLE_LI.AddRange(Exp_Method_TB(ds, methods));
                        obj.EB_JSONMODEL_EXP_LI.AddRange(Exp_Method_EXP(ds, methods));
                        obj.EB_JSONMODEL_PARAM_LI.AddRange(Exp_Method_PARAM(ds, methods));
                    });
                    return obj;
                }
            }

        }


        /// <summary>
        /// 导出自定义方法
        /// </summary>
        /// <param name="MethodID">方法编号</param>
        /// <param name="isCompatible">是否只导出可用版本（适用于多版本更新）</param>
        /// <returns></returns>
        public static import_object Exp_Method(List<string> MethodID, bool isCompatible = false)
        {
            // isCompatible applies only in the versioned branch. There it limits headers, details
            // and action rows to active versions, and otherwise it exports every stored version.
            using (DataAccess ds = new DataAccess())
            {
                if (AllowMultiVersion)
                {
                    import_object obj = new import_object();
                    string method_key = Helper.GetSingleUniqueKey(false),
                        sql_key = Helper.GetSingleUniqueKey(false);

                    ds.TransRunQuery(TempDataMgr.CreateKeyTrans(method_key, MethodID, 1));
                    // With isCompatible false every version of each ID is exported. An ID with
                    // versions 1000 and 1001 then contributes two header rows.
                    obj.EB_JSONMODEL_H_LI = ds.GetTable(TempDataMgr.SqlBindTempKey(method_key, isCompatible ? "select * from EB_JSONMODEL_H where EB_ACTIVE=1" : " select * from EB_JSONMODEL_H", "EB_ID")).ToList<EB_JSONMODEL_H>();
                    obj.EB_JSONMODEL_D_LI = ds.GetTable(TempDataMgr.SqlBindTempKey(method_key, isCompatible ? "select d.* from EB_JSONMODEL_D d inner join EB_JSONMODEL_H h on d.EB_ID=h.EB_ID and d.EB_VERSION=h.EB_VERSION where h.EB_ACTIVE=1" : " select * from EB_JSONMODEL_D", "EB_ID")).ToList<EB_JSONMODEL_D>();
                    obj.EB_JSONMODEL_TABLE_LI = ds.GetTable(TempDataMgr.SqlBindTempKey(method_key, isCompatible ? "select d.* from EB_JSONMODEL_TABLE d inner join EB_JSONMODEL_H h on d.EB_ID=h.EB_ID and d.EB_VERSION=h.EB_VERSION where h.EB_ACTIVE=1" : " select * from EB_JSONMODEL_TABLE", "EB_ID")).ToList<EB_JSONMODEL_TABLE>();
                    // Expression and parameter rows are found through the SQL ids of the exported
                    // detail rows, so they follow whichever versions were selected above.
                    ds.TransRunQuery(TempDataMgr.CreateKeyTrans(sql_key, obj.EB_JSONMODEL_D_LI.Select(p => p.EB_SQL_ID).ToList(), 1));
                    obj.EB_JSONMODEL_EXP_LI = ds.GetTable(TempDataMgr.SqlBindTempKey(sql_key, "select * from EB_JSONMODEL_EXP", "EB_SQL_ID")).ToList<EB_JSONMODEL_EXP>();
                    obj.EB_JSONMODEL_PARAM_LI = ds.GetTable(TempDataMgr.SqlBindTempKey(sql_key, "select * from EB_JSONMODEL_PARAM", "EB_SQL_ID")).ToList<EB_JSONMODEL_PARAM>();
                    // Deletes both staged key sets after the queries finish.
                    ds.TransRunQuery(TempDataMgr.DeleteKeyTrans(method_key, sql_key));
                    return obj;
                }
                else
                {
                    // Without versioning there is one row set per ID, and the five helpers fetch
                    // it directly by IN list.
                    List<EB_JSONMODEL_H> hlist = new List<EB_JSONMODEL_H>();
                    List<EB_JSONMODEL_D> dlist = new List<EB_JSONMODEL_D>();
                    List<EB_JSONMODEL_TABLE> tablelist = new List<EB_JSONMODEL_TABLE>();
                    List<EB_JSONMODEL_EXP> explist = new List<EB_JSONMODEL_EXP>();
                    List<EB_JSONMODEL_PARAM> paramlist = new List<EB_JSONMODEL_PARAM>();
                    hlist.AddRange(Exp_Method_H(ds, MethodID));
                    dlist.AddRange(Exp_Method_D(ds, MethodID));
                    tablelist.AddRange(Exp_Method_TB(ds, MethodID));
                    explist.AddRange(Exp_Method_EXP(ds, MethodID));
                    paramlist.AddRange(Exp_Method_PARAM(ds, MethodID));
                    return new import_object()
                    {
                        EB_JSONMODEL_H_LI = hlist,
                        EB_JSONMODEL_D_LI = dlist,
                        EB_JSONMODEL_TABLE_LI = tablelist,
                        EB_JSONMODEL_EXP_LI = explist,
                        EB_JSONMODEL_PARAM_LI = paramlist,
                    };
                }
            }
        }

        public static List<EB_JSONMODEL_H> Exp_Method_H(DataAccess ds, List<string> MethodID)
        {
            var hlist = ds.GetTable("select * from EB_JSONMODEL_H where EB_ID in " + SqlParse.SqlParse.ToInSql(MethodID)).ToList<EB_JSONMODEL_H>();
            return hlist;
        }
        public static List<EB_JSONMODEL_D> Exp_Method_D(DataAccess ds, List<string> MethodID)
        {
            var dlist = ds.GetTable("select * from EB_JSONMODEL_D where EB_ID in " + SqlParse.SqlParse.ToInSql(MethodID)).ToList<EB_JSONMODEL_D>();
            return dlist;
        }
        public static List<EB_JSONMODEL_TABLE> Exp_Method_TB(DataAccess ds, List<string> MethodID)
        {
            var tablelist = ds.GetTable("select * from EB_JSONMODEL_TABLE where EB_ID in " + SqlParse.SqlParse.ToInSql(MethodID)).ToList<EB_JSONMODEL_TABLE>();
            return tablelist;
        }
        public static List<EB_JSONMODEL_EXP> Exp_Method_EXP(DataAccess ds, List<string> MethodID)
        {
            // Expressions have no EB_ID, so they are reached by joining through the detail rows of
            // the requested methods.
            var explist = ds.GetTable("select e.* from EB_JSONMODEL_EXP e inner join EB_JSONMODEL_D d on e.EB_SQL_ID = d.EB_SQL_ID where d.EB_ID in " + SqlParse.SqlParse.ToInSql(MethodID)).ToList<EB_JSONMODEL_EXP>();
            return explist;
        }
        public static List<EB_JSONMODEL_PARAM> Exp_Method_PARAM(DataAccess ds, List<string> MethodID)
        {
            // Parameters are reached the same way, through the EB_SQL_ID of the requested methods'
            // detail rows.
            var paramlist = ds.GetTable("select p.* from EB_JSONMODEL_PARAM p inner join EB_JSONMODEL_D d on p.EB_SQL_ID = d.EB_SQL_ID where d.EB_ID in " + SqlParse.SqlParse.ToInSql(MethodID)).ToList<EB_JSONMODEL_PARAM>();
            return paramlist;
        }

        /// <summary>
        /// Adjusts imported rows in place to match this database's versioning before they are
        /// written. It only changes the lists passed in, and both importers call it before building
        /// their transactions.
        /// </summary>
        internal static void CheckImportData(List<EB_JSONMODEL_H> hlist, List<EB_JSONMODEL_D> dlist, List<EB_JSONMODEL_TABLE> tablelist, List<EB_JSONMODEL_EXP> explist, List<EB_JSONMODEL_PARAM> paramlist)
        {
            if (!AllowMultiVersion)
            {
                // This target has no versions but the import does, so one version per ID is kept:
                // the active one if any, otherwise the highest. Versions 1000 (inactive), 1001
                // (active) and 1002 (inactive) keep 1001.
                if (hlist.Exists(p => p.EB_VERSION != 0))
                {
                    var dicVersion = hlist.GroupBy(p => p.EB_ID).ToDictionary(p => p.Key, p => p.OrderByDescending(x => x.EB_ACTIVE).ThenByDescending(x => x.EB_VERSION).First().EB_VERSION);
                    hlist.RemoveAll(p => !dicVersion.ContainsKey(p.EB_ID) || p.EB_VERSION != dicVersion[p.EB_ID]);
                    dlist.RemoveAll(p => !dicVersion.ContainsKey(p.EB_ID) || p.EB_VERSION != dicVersion[p.EB_ID]);
                    tablelist.RemoveAll(p => !dicVersion.ContainsKey(p.EB_ID) || p.EB_VERSION != dicVersion[p.EB_ID]);
                    // Expressions and parameters carry no version, so they are kept only when
                    // their SQL id still belongs to a surviving detail row.
                    explist.RemoveAll(p => !dlist.Exists(x => x.EB_SQL_ID == p.EB_SQL_ID));
                    paramlist.RemoveAll(p => !dlist.Exists(x => x.EB_SQL_ID == p.EB_SQL_ID));
                }
            }
            else
            {
                // The import comes from an unversioned source, so version 0 headers become version
                // 1000 and active. Detail and action rows at 0 get the same 1000, so the version
                // joins still pair them.
                if (hlist.Exists(p => p.EB_VERSION == 0))
                {
                    foreach (var h in hlist)
                    {
                        if (h.EB_VERSION == 0)
                        {
                            h.EB_VERSION = 1000m;
                            h.EB_ACTIVE = 1;
                        }
                    }
                    dlist.ForEach(p => p.EB_VERSION = p.EB_VERSION == 0 ? 1000m : p.EB_VERSION);
                    tablelist.ForEach(p => p.EB_VERSION = p.EB_VERSION == 0 ? 1000m : p.EB_VERSION);
                }
            }
        }

        /// <summary>
        /// 将自定义模块信息-进行运行时更新（先删除，再导入）
        /// </summary>
        /// <param name="obj"></param>
        public static void Imp_Module(import_object obj)
        {
            // Builds one transaction list that imports menus, modules and methods: rows are
            // deleted and re-inserted, and modules are updated or inserted. Nothing in this method
            // updates the cached lists, so cached methods keep their old definitions until they
            // are refreshed.
            using (DataAccess ds = new DataAccess())
            {
                if (AllowMultiVersion)
                {

                }

                List<TransParams> trans_li = new List<TransParams>();

                // Menu rows are deleted and re-inserted by permission code, and module rows are
                // updated or inserted, before any method rows are touched.
                trans_li.AddRange(menu_trans(ds, obj.EB_PERMITINFO_DY_LI));
                trans_li.AddRange(module_trans(ds, obj.EB_MODULE_DYNAMIC_LI));

                //重排数据
                CheckImportData(obj.EB_JSONMODEL_H_LI, obj.EB_JSONMODEL_D_LI, obj.EB_JSONMODEL_TABLE_LI, obj.EB_JSONMODEL_EXP_LI, obj.EB_JSONMODEL_PARAM_LI);

                // Deletes come before all inserts in the list, because the deletes match by EB_ID
                // and would otherwise remove rows this same batch inserts. Every version of each
                // imported ID is removed.
                trans_li.AddRange(RemoveCustMethodTrans(obj.EB_JSONMODEL_H_LI));
                trans_li.AddRange(exp_trans(ds, obj.EB_JSONMODEL_EXP_LI));
                trans_li.AddRange(param_trans(ds, obj.EB_JSONMODEL_PARAM_LI));
                trans_li.AddRange(jmodeld_trans(ds, obj.EB_JSONMODEL_D_LI));
                trans_li.AddRange(table_trans(ds, obj.EB_JSONMODEL_TABLE_LI));
                trans_li.AddRange(jmodelh_trans(ds, obj.EB_JSONMODEL_H_LI));
                // All statements run through one TransRunQuery call, so the deletes and inserts go
                // to the database together.
                ds.TransRunQuery(trans_li);



            }
        }
        /// <summary>
        /// 将自定义模块信息-进行运行时更新（先删除，再导入）
        /// </summary>
        /// <param name="obj"></param>
        public static void Imp_Method(import_object obj)
        {
            // Same delete-then-insert sequence as Imp_Module, without the menu and module
            // statements.
            using (DataAccess ds = new DataAccess())
            {
                List<TransParams> trans_li = new List<TransParams>();

                //重排数据
                CheckImportData(obj.EB_JSONMODEL_H_LI, obj.EB_JSONMODEL_D_LI, obj.EB_JSONMODEL_TABLE_LI, obj.EB_JSONMODEL_EXP_LI, obj.EB_JSONMODEL_PARAM_LI);

                trans_li.AddRange(RemoveCustMethodTrans(obj.EB_JSONMODEL_H_LI));
                trans_li.AddRange(exp_trans(ds, obj.EB_JSONMODEL_EXP_LI));
                trans_li.AddRange(param_trans(ds, obj.EB_JSONMODEL_PARAM_LI));
                trans_li.AddRange(jmodeld_trans(ds, obj.EB_JSONMODEL_D_LI));
                trans_li.AddRange(table_trans(ds, obj.EB_JSONMODEL_TABLE_LI));
                trans_li.AddRange(jmodelh_trans(ds, obj.EB_JSONMODEL_H_LI));
                ds.TransRunQuery(trans_li);
            }
        }

        public static List<TransParams> menu_trans(DataAccess ds, List<EB_PERMITINFO_DY> data_li)
        {
            var trs_li = new List<TransParams>();
            data_li.ForEach(o =>
            {
                // Each permission row is deleted by code before being inserted, so importing the
                // same code twice ends with a single row.
                trs_li.Add(new TransParams("delete from EB_PERMITINFO where STR_PERMIT_CODE=?", o.STR_PERMIT_CODE.getParam()));
                trs_li.Add(new DBRow
                {
                    tableName = "EB_PERMITINFO",
                    Cols = new Dictionary<string, object>
                    {
                        { "STR_PARENTCODE", o.STR_PARENTCODE},
                        {"STR_DESC", o.STR_DESC},
                        {"EB_ICON",o.EB_ICON},
                        {"EB_ISDATAPERMIT", o.EB_ISDATAPERMIT},
                        {"EB_ISDELETE",o.EB_ISDELETE },
                        {"EB_ISMOUDLUE",o.EB_ISMOUDLUE },
                        { "EB_LASTMODIFYBY", o.EB_LASTMODIFYBY},
                        {"EB_URL",o.EB_URL},
                        {"STR_PERMIT_CODE",o.STR_PERMIT_CODE}
                    }
                }.getTransParam(DBRow.DBRowModel.Insert));
            });
            return trs_li;
        }

        /// <summary>
        /// 如果已经存在，则进行更新，否则直接插入
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="data_li"></param>
        /// <returns></returns>
        public static List<TransParams> module_trans(DataAccess ds, List<EB_MODULE_DYNAMIC> data_li)
        {
            var trs_li = new List<TransParams>();
            data_li.ForEach(o =>
            {
                // Existence is tested while the list is built, not when it runs. An empty result
                // selects the insert statement and anything else selects the update.
                string max = ds.GetStringValue("select EB_MODULE_CODE from EB_MODULE_DYNAMIC where EB_MODULE_CODE = ?", o.EB_MODULE_CODE.getParam());
                List<dsParams> param = new List<dsParams>();
                param.Add(new dsParams("EB_MAIN_TABLE", o.EB_MAIN_TABLE));
                param.Add(new dsParams("EB_MODULE_DESC", o.EB_MODULE_DESC));
                param.Add(new dsParams("EB_LISTCONFIG_JMID", o.EB_LISTCONFIG_JMID));
                param.Add(new dsParams("EB_LISTDATA_JMID", o.EB_LISTDATA_JMID));
                param.Add(new dsParams("EB_RECORDCONFIG_JMID", o.EB_RECORDCONFIG_JMID));
                param.Add(new dsParams("EB_RECORDDATA_JMID", o.EB_RECORDDATA_JMID));
                param.Add(new dsParams("EB_INSERT_JMID", o.EB_INSERT_JMID));
                param.Add(new dsParams("EB_UPDATE_JMID", o.EB_UPDATE_JMID));
                param.Add(new dsParams("EB_DELETE_JMID", o.EB_DELETE_JMID));
                param.Add(new dsParams("EB_ISDELETE", o.EB_ISDELETE));
                // The parameters are positional. Their order matches both the insert column list
                // and the update's SET list, with EB_MODULE_CODE last so that in the update it
                // fills the WHERE clause.
                param.Add(new dsParams("EB_MODULE_CODE", o.EB_MODULE_CODE));
                if (max == "")
                {
                    trs_li.Add(new TransParams("insert into EB_MODULE_DYNAMIC(EB_MAIN_TABLE,EB_MODULE_DESC,EB_LISTCONFIG_JMID,EB_LISTDATA_JMID,EB_RECORDCONFIG_JMID,EB_RECORDDATA_JMID,EB_INSERT_JMID,EB_UPDATE_JMID,EB_DELETE_JMID,EB_ISDELETE,EB_MODULE_CODE)" + "values(?,?,?,?,?,?,?,?,?,?,?)", param));
                }
                else
                {
                    trs_li.Add(new TransParams("update EB_MODULE_DYNAMIC set EB_MAIN_TABLE = ?,EB_MODULE_DESC = ?,EB_LISTCONFIG_JMID = ?,EB_LISTDATA_JMID = ?,EB_RECORDCONFIG_JMID = ?,EB_RECORDDATA_JMID = ?,EB_INSERT_JMID = ?,EB_UPDATE_JMID = ?,EB_DELETE_JMID = ?,EB_ISDELETE = ? where EB_MODULE_CODE = ?", param));
                }
            });
            return trs_li;
        }

        /// <summary>
        /// Builds delete statements for every version of each header ID. Parameter and expression
        /// rows are deleted first, because their subquery finds SQL ids through EB_JSONMODEL_D rows
        /// that the fourth statement removes.
        /// </summary>
        internal static List<TransParams> RemoveCustMethodTrans(List<EB_JSONMODEL_H> hlist)
        {
            var trs_li = new List<TransParams>();
            hlist.ForEach(o =>
            {
                trs_li.Add(new TransParams("delete from EB_JSONMODEL_PARAM where EB_SQL_ID in (select EB_SQL_ID from EB_JSONMODEL_D where EB_ID = ?)", o.EB_ID.getParam()));
                trs_li.Add(new TransParams("delete from EB_JSONMODEL_EXP where EB_SQL_ID in (select EB_SQL_ID from EB_JSONMODEL_D where EB_ID = ?)", o.EB_ID.getParam()));
                trs_li.Add(new TransParams("delete from EB_JSONMODEL_TABLE where EB_ID = ?", o.EB_ID.getParam()));
                trs_li.Add(new TransParams("delete from EB_JSONMODEL_D where EB_ID = ?", o.EB_ID.getParam()));
                trs_li.Add(new TransParams("delete from EB_JSONMODEL_H where EB_ID = ?", o.EB_ID.getParam()));
            });
            return trs_li;
        }

        public static List<TransParams> jmodelh_trans(DataAccess ds, List<EB_JSONMODEL_H> data_li)
        {
            var trs_li = new List<TransParams>();
            data_li.ForEach(o =>
            {
                // Cols has no new expression, so the collection initializer calls Add on the
                // dictionary DBRow already holds.
                var data = new DBRow
                {
                    tableName = "EB_JSONMODEL_H",
                    Cols =
                    {
                        { "EB_LOGICDELETE", o.EB_LOGICDELETE },
                        {"EB_DESC", o.EB_DESC},
                        { "EB_DATA_MODEL", o.EB_DATA_MODEL},
                        { "EB_TYPE", o.EB_TYPE},
                        {"EB_INPUT_TMP",o.EB_INPUT_TMP},
                        {"EB_ID",o.EB_ID},
                        {"EB_MODEL_INFO",o.EB_MODEL_INFO }
                    }
                };
                // The version columns are written only when this database has them. Otherwise the
                // insert would name columns the table lacks.
                if (AllowMultiVersion)
                {
                    data.Cols.Add("EB_VERSION", o.EB_VERSION);
                    data.Cols.Add("EB_ACTIVE", o.EB_ACTIVE);
                }
                trs_li.Add(data.getTransParam(DBRow.DBRowModel.Insert));
            });
            return trs_li;
        }

        public static List<TransParams> jmodeld_trans(DataAccess ds, List<EB_JSONMODEL_D> data_li)
        {
            var trs_li = new List<TransParams>();
            data_li.ForEach(o =>
            {
                var data = new DBRow
                {
                    tableName = "EB_JSONMODEL_D",
                    Cols =
                    {
                        {"EB_SQL_ID",o.EB_SQL_ID},
                        {"EB_SQL", o.EB_SQL},
                        { "EB_VALUE", o.EB_VALUE},
                        { "EB_PROPERTY", o.EB_PROPERTY},
                        {"EB_ID",o.EB_ID}
                    }
                };
                // Detail rows carry EB_VERSION only in versioned databases, matching the join used
                // when the cache is loaded.
                if (AllowMultiVersion)
                {
                    data.Cols.Add("EB_VERSION", o.EB_VERSION);
                }
                trs_li.Add(data.getTransParam(DBRow.DBRowModel.Insert));
            });
            return trs_li;
        }

        public static List<TransParams> table_trans(DataAccess ds, List<EB_JSONMODEL_TABLE> table_li)
        {
            var trs_li = new List<TransParams>();
            table_li.ForEach(o =>
            {
                var data = new DBRow
                {
                    tableName = "EB_JSONMODEL_TABLE",
                    Cols =
                    {
                        {"EB_ACTIONTYPE",o.EB_ACTIONTYPE},
                        {"EB_PKEYS", o.EB_PKEYS},
                        {"EB_TABLE", o.EB_TABLE },
                        { "EB_PROPERTY", o.EB_PROPERTY},
                        {"EB_ID",o.EB_ID}
                    }
                };
                // Action rows follow the same rule and carry EB_VERSION only when versioning is
                // on.
                if (AllowMultiVersion)
                {
                    data.Cols.Add("EB_VERSION", o.EB_VERSION);
                }
                trs_li.Add(data.getTransParam(DBRow.DBRowModel.Insert));
            });
            return trs_li;
        }

        public static List<TransParams> exp_trans(DataAccess ds, List<EB_JSONMODEL_EXP> table_li)
        {
            var trs_li = new List<TransParams>();
            table_li.ForEach(o =>
            {
                List<dsParams> param = new List<dsParams>();
                param.Add(new dsParams("EB_EXP_CONTENT", o.EB_EXP_CONTENT));
                param.Add(new dsParams("EB_EXP_KEY", o.EB_EXP_KEY));
                param.Add(new dsParams("EB_PARAM_KEY", o.EB_PARAM_KEY));
                param.Add(new dsParams("EB_SQL_ID", o.EB_SQL_ID));
                // The parameter order matches the column list: content, expression key, parameter
                // key, SQL id.
                trs_li.Add(new TransParams("insert into EB_JSONMODEL_EXP(EB_EXP_CONTENT,EB_EXP_KEY,EB_PARAM_KEY,EB_SQL_ID)" + "values(?,?,?,?)", param));
            });
            return trs_li;
        }

        public static List<TransParams> param_trans(DataAccess ds, List<EB_JSONMODEL_PARAM> table_li)
        {
            var trs_li = new List<TransParams>();
            table_li.ForEach(o =>
            {
                List<dsParams> param = new List<dsParams>();
                param.Add(new dsParams("EB_LEVEL", o.EB_LEVEL));
                param.Add(new dsParams("EB_PARAM_KEY", o.EB_PARAM_KEY));
                param.Add(new dsParams("EB_PROPERTY", o.EB_PROPERTY));
                param.Add(new dsParams("EB_SQL_ID", o.EB_SQL_ID));
                // The parameter order matches the column list: level, parameter key, property, SQL
                // id.
                trs_li.Add(new TransParams("insert into EB_JSONMODEL_PARAM(EB_LEVEL,EB_PARAM_KEY,EB_PROPERTY,EB_SQL_ID)" + "values(?,?,?,?)", param));
            });
            return trs_li;
        }



        public static JToken SqlToJson(string sql)
        {
            using (DataAccess ds = new DataAccess())
            {
                // Wraps the SQL as a derived table with an always-false filter, so the database
                // returns the result columns and no rows. "select id, name from t" gives
                // {"id":"","name":""}, and JObject.Add throws when two columns share a name.
                DataTable DT = ds.GetTable("select * from (" + sql + ") t where 1 = 2");
                JObject obj = new JObject();
                for (int i = 0; i < DT.Columns.Count; i++)
                {
                    obj.Add(DT.Columns[i].ColumnName, "");
                }
                return obj;
            }
        }

        /// <summary>
        /// Builds documentation for the given method IDs. Each header gets input and output JSON
        /// plus HTML field tables, and its EB_DATA_MODEL is then cleared.
        /// </summary>
        public static List<EB_JSONMODEL_H> GetDynamicDoc(List<string> li)
        {
            using (DataAccess ds = new DataAccess())
            {
                List<EB_JSONMODEL_H> hli;
                StringBuilder sb = new StringBuilder();
                // The IN list is seeded with '1', so it is never empty, and each ID is quoted with
                // inner quotes doubled. ["A", "O'B"] gives "'1','A','O''B'", and a null ID becomes
                // ''.
                sb.Append("'1'");
                li.ForEach(o =>
                {
                    sb.Append(",'" + (o ?? "").Replace("'", "''") + "'");
                });
                //存在强制描述
                if (AllowMultiVersion)
                {
                    hli = ds.GetTable("select * from EB_JSONMODEL_H where EB_ACTIVE=1 and EB_LOGICDELETE = 0 and EB_ID in (" + sb.ToString() + ") order by EB_DESC").ToList<EB_JSONMODEL_H>();
                }
                else
                {
                    hli = ds.GetTable("select * from EB_JSONMODEL_H where EB_LOGICDELETE = 0 and EB_ID in (" + sb.ToString() + ") order by EB_DESC").ToList<EB_JSONMODEL_H>();
                }
                var li_doc = common.GetTableInfo();
                // Field documentation is grouped by field name, so a field described in several
                // places resolves to its first entry.
                var group_comments = li_doc.GroupBy(o => o.EB_FIELD).ToList();
                hli.ForEach(o =>
                {
                    var dyd = o.EB_DATA_MODEL.JsonToJson();
                    var custom_docli = new List<SUB_DOC>();
                    List<EB_JSONMODEL_D> sql_li;
                    if (AllowMultiVersion)
                    {
                        // With versioning, only the detail rows of the header's own version are
                        // read, one query per header.
                        sql_li = ds.GetTable("select * from EB_JSONMODEL_D where EB_ID = ? and EB_VERSION=?", NH.getParam(new object[] { o.EB_ID, o.EB_VERSION })).ToList<EB_JSONMODEL_D>();
                    }
                    else
                    {
                        sql_li = ds.GetTable("select * from EB_JSONMODEL_D where EB_ID = ?", o.EB_ID.getParam()).ToList<EB_JSONMODEL_D>();
                    }
                    sql_li.ForEach(n =>
                    {
                        if (n.EB_PROPERTY == null)
                        {
                            n.EB_PROPERTY = "";
                        }
                        // Parameters and expressions are loaded per SQL row so that
                        // DynamicContent.GetInParamTmp can work out the input list below.
                        n.EB_PARAMS = ds.GetTable("select * from EB_JSONMODEL_PARAM where EB_SQL_ID = " + ds.parsetext(n.EB_SQL_ID)).ToList<InnerParam>();
                        n.EB_EXPS = ds.GetTable("select * from EB_JSONMODEL_EXP where EB_SQL_ID = " + ds.parsetext(n.EB_SQL_ID)).ToList<Exp>();
                    });
                    List<DOC_GROUP> doc_group = new List<DOC_GROUP>();
                    //递归解析出HTML
                    jt_to_html(dyd, group_comments, ref doc_group, custom_docli, "MAIN");
                    // For actions, the documentation built from the data model describes the
                    // input. There is no output document.
                    if (o.EB_TYPE == "action")
                    {
                        if (string.IsNullOrEmpty(o.EB_INPUT_TMP))
                        {
                            o.IN_JSON = o.EB_DATA_MODEL;
                        }
                        else
                        {
                            o.IN_JSON = o.EB_INPUT_TMP;
                        }
                        o.IN_DOC = doc_group;
                        o.OUT_JSON = "";
                        o.OUT_DOC = null;
                    }
                    else if (o.EB_TYPE == "read")
                    {
                        //去除重复未描述的参数
                        List<JsonParam> tmp_li = DynamicContent.GetInParamTmp(sql_li);
                        // For reads, the inputs come from the SQL placeholders. "@" is stripped
                        // before the lookup, the field description is matched ignoring case, and
                        // inputs without any description are left out of the table.
                        var final_li = new List<SUB_DOC>();
                        tmp_li.ForEach(n =>
                        {
                            var curkey = n.key.Replace("@", "");
                            var customDoc = custom_docli.Where(r => r.EB_FIELD == curkey).FirstOrDefault();
                            if (customDoc != null)
                            {
                                // Required inputs show as not nullable ("N") and optional ones as
                                // nullable ("Y"), whichever document the description came from.
                                customDoc.EB_NULLABLE = n.necessary ? "N" : "Y";
                                final_li.Add(customDoc);
                            }
                            else
                            {
                                var tmp_comment = group_comments.Where(r => r.Key == curkey || r.Key.ToUpper() == curkey.ToUpper()).FirstOrDefault();
                                if (tmp_comment != null)
                                {
                                    var curdoc = tmp_comment.First();
                                    curdoc.EB_NULLABLE = n.necessary ? "N" : "Y";
                                    final_li.Add(curdoc);
                                }
                            }
                        });
                        //故意写后置
                        if (string.IsNullOrEmpty(o.EB_INPUT_TMP))
                        {
                            o.IN_JSON = common.ObjValueClone<ShotJsonParam, JsonParam>(tmp_li).ObjectToJsonString();
                        }
                        else
                        {
                            o.IN_JSON = o.EB_INPUT_TMP;
                        }
                        // The read input table is a single group, while OUT_DOC keeps the groups
                        // found by walking the data model.
                        o.IN_DOC = new List<DOC_GROUP>() { new DOC_GROUP() { NAME = "MAIN(单行)", HTML = AddDocDesc(final_li, sql_li) } };
                        o.OUT_JSON = o.EB_DATA_MODEL;
                        o.OUT_DOC = doc_group;
                    }
                    o.EB_DATA_MODEL = ""; //反正只存了解析后的注释，直实的结构可以用out_json解析出来，为了减少体积，干掉它
                });
                return hli;
            }
        }

        /// <summary>
        /// Walks a JSON model and adds one HTML group for each object with documented scalar
        /// fields. {"a":1,"rows":[{"b":2}]} with documented a and b gives "MAIN(单行)" with a, then
        /// "rows(多行)" with b.
        /// </summary>
        public static void jt_to_html(JToken item, List<IGrouping<string, SUB_DOC>> li, ref List<DOC_GROUP> doc_group, List<SUB_DOC> custom_docli, string Header, string mutstr = "(单行)")
        {
            // A bare scalar produces no group. Only objects and non-empty arrays are examined.
            if (item.Type == JTokenType.Integer || item.Type == JTokenType.String || item.Type == JTokenType.Float || item.Type == JTokenType.Boolean || item.Type == JTokenType.Null)
            {
            }
            else
            {
                if (item.Type == JTokenType.Object)
                {
                    var contentlist = new List<SUB_DOC>();
                    var ojlist = new List<JProperty>();

                    foreach (JProperty n in ((JObject)item).Properties())
                    {
                        if (n.Value.Type == JTokenType.Integer || n.Value.Type == JTokenType.String || n.Value.Type == JTokenType.Float || n.Value.Type == JTokenType.Boolean || n.Value.Type == JTokenType.Null)
                        {
                            // A matching custom description wins over the shared field
                            // documentation. Fields with neither are left out of the table.
                            var curlist = custom_docli.Where(o => o.EB_FIELD == n.Name).FirstOrDefault();
                            if (curlist != null)
                            {
                                contentlist.Add(curlist);
                            }
                            else
                            {
                                // This lookup compares names with exact case, unlike the
                                // ignore-case match used for read inputs in GetDynamicDoc.
                                var cur = li.Where(o => o.Key == n.Name).FirstOrDefault();
                                if (cur != null)
                                {
                                    contentlist.Add(cur.First());
                                }
                            }
                        }
                        else
                        {
                            ojlist.Add(n);
                        }
                    }

                    // An object with no documented scalar fields adds no group, but its nested
                    // objects are still visited.
                    if (contentlist.Count > 0)
                    {
                        var dg = new DOC_GROUP();
                        dg.NAME = Header + mutstr;
                        dg.HTML = AddDocDesc(contentlist);
                        doc_group.Add(dg);
                    }

                    //剩下的对象都为Object，需要下钻
                    foreach (var child in ojlist)
                    {
                        // Nested objects are visited under their own property name with the
                        // default "(单行)" label. An array restores "(多行)" when it is reached.
                        jt_to_html(child.Value, li, ref doc_group, custom_docli, child.Name);
                    }
                }
                else if (item.Type == JTokenType.Array && item.HasValues)
                {
                    // Only the first element of an array is documented, as the pattern for every
                    // row. An empty array adds nothing because HasValues is false.
                    mutstr = "(多行)";
                    JToken first = item[0].DeepClone();
                    jt_to_html(first, li, ref doc_group, custom_docli, Header, mutstr);
                }
            }
        }

        /// <summary>
        /// Renders the field descriptions as an HTML table with name, description, type, length and
        /// nullable columns. An empty list returns an empty string.
        /// </summary>
        static string AddDocDesc(List<SUB_DOC> doc_li, List<EB_JSONMODEL_D> sql_li = null)
        {
            StringBuilder sb = new StringBuilder();
            if (doc_li.Count > 0)
            {
                sb.Append("<table class=\"table-bordered\">");
                sb.Append(
                    "<tr>" +
                    "<td>属性名</td>" +
                    "<td>属性描述</td>" +
                    "<td>属性类型</td>" +
                    "<td>属性长度</td>" +
                    "<td>是否可空</td>" +
                    "</tr>");
                doc_li.ForEach(o =>
                {
                    var nullable = o.EB_NULLABLE == "Y" ? "是" : "否";
                    sb.Append("<tr>" +
                    "<td>" + o.EB_FIELD + "</td>" +
                    "<td>" + o.EB_DESC + "</td>" +
                    "<td>" + o.EB_TYPE + "</td>" +
                    "<td>" + (o.EB_LENGTH == 0 ? "" : o.EB_LENGTH.ToString()) + "</td>" +
                    "<td>" + nullable + "</td>" +
                    "</tr>");
                });
                sb.Append("</table>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// 动态方法代理统一接口（方法名，请求JSON）
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public static object DyMethodProxy(string ID, string request, List<InjectDyMethod> inject_li = null)
        {
            // A null or empty request becomes an empty JSON array. Text that fails to parse goes
            // to the second delegate.
            var reqjson = request.IfEmpty("[]").ConvertValue((p) => p.JsonToJson(), (p) =>
            {
                EX.Error("无效的请求参数", "InvalidCustMethodParam");
            });

            // Read methods also accept a plain object and turn it into the key/value array form.
            // {"code":"A1","@name":"x"} becomes
            // [{"key":"@code","value":"A1"},{"key":"@name","value":"x"}], because every "@" is
            // stripped and a single one is put back in front.
            if (CustMethodState.IsReadMethod(ID) && reqjson.Type == JTokenType.Object)
            {
                JArray ary = new JArray();
                (reqjson as JObject).Properties().Select(p => new JObject {
                    { "key", "@" + (p.Name.Contains("@") ? p.Name.Replace("@", "") : p.Name) },
                    { "value", p.Value.GetString() }
                }).ToList().ForEach(p => ary.Add(p));
                reqjson = ary;
            }

            List<InjectDyMethod> tmp = null;
            JToken res = null;
            if (inject_li != null)
                tmp = inject_li.Where(o => (o.key == ID) || (o.condition != null && o.condition(reqjson, ID))).ToList();

            if (tmp != null && tmp.Count > 0)
            {                
                // Every before hook runs, in list order, on the same request token, so changes
                // made by one hook are seen by the next and by the call itself.
                foreach (var sImp in tmp)
                {
                    if (sImp.before != null)
                    {
                        sImp.before(reqjson);
                    }
                }

                // Only the first hook with a replace delegate runs in place of GetDynamicResult,
                // and replace delegates on later hooks are ignored.
                var cur = tmp.Where(o => o.replace != null).FirstOrDefault();
                if (cur != null)
                {
                    res = cur.replace(reqjson, ID).ObjectToJson();
                }
                else
                {
                    res = GetDynamicResult(ID, reqjson);
                }

                // After hooks receive the result token. For an action method GetDynamicResult
                // returns null, so they receive null.
                foreach (var sImp in tmp)
                {
                    if (sImp.after != null)
                    {
                        sImp.after(res);
                    }
                }
            }
            else
            {
                res = GetDynamicResult(ID, reqjson);
            }
            return res;
        }

        public static object GetDynamicResult(string ID, string jtoken, Func<EB_JSONMODEL_D, string> sqlinj = null)
        {
            return GetDynamicResult(ID, jtoken.JsonToJson(), sqlinj);
        }

        /// <summary>
        /// Calls Init, then checks the read cache before the action cache for the ID. A read
        /// returns ReadData's result, an action runs ActionData and returns null, and an unknown ID
        /// throws.
        /// </summary>
        public static dynamic GetDynamicResult(string ID, JToken request, Func<EB_JSONMODEL_D, string> sqlinj = null)
        {
            Init();
            object res = null;
            var ds = DyContent.Where(o => o.ID == ID).FirstOrDefault();
            if (ds != null)
            {
                res = ds.ReadData(request, sqlinj);
            }
            else
            {
                var action = DyAction.Where(o => o.ID == ID).FirstOrDefault();
                if (action != null)
                {
                    action.ActionData(request);
                }
                else
                {
                    throw new Exception("未找到匹配ID的JSON数据模版");
                }
            }
            return res;
        }

        /// <summary>
        /// Calls Init so the cache exists, then returns the read method with this ID or throws when
        /// there is none.
        /// </summary>
        public static DynamicContent GetDynamicContent(string ID)
        {
            Init();
            var ds = DyContent.Where(o => o.ID == ID).FirstOrDefault();
            if (ds != null)
            {
                return ds;
            }
            else
            {
                throw new Exception("未找到匹配ID的JSON数据模版");
            }
        }

        /// <summary>
        /// Action counterpart of GetDynamicContent. It throws when no cached action has the ID.
        /// </summary>
        public static DynamicAction GetDynamicAction(string ID)
        {
            Init();
            var ds = DyAction.Where(o => o.ID == ID).FirstOrDefault();
            if (ds != null)
            {
                return ds;
            }
            else
            {
                throw new Exception("未找到匹配ID的JSON数据模版");
            }
        }

        /// <summary>
        /// Calls Init, which loads the module list if it is null, then returns the module with the
        /// given code or throws.
        /// </summary>
        public static EB_MODULE_DYNAMIC GetModule(string EB_MODULE_CODE)
        {
            Init();
            var ds = DyModule.Where(o => o.EB_MODULE_CODE == EB_MODULE_CODE).FirstOrDefault();
            if (ds != null)
            {
                return ds;
            }
            else
            {
                throw new Exception("未找到匹配ID的自定义模块");
            }
        }

        static string[] Text = new string[] { "VARCHAR", "VARCHAR2", "NVARCHAR", "NVARCHAR2", "varchar", "nvarchar", "longtext", "LONGTEXT", "char", "binary", "varbinary", "blob", "text", "tinytext", "mediumtext" };
        static string[] Int = new string[] { "NUMBER", "INT", "int", "integer", "smallint", "tinyint", "mediumint", "bigint" };
        static string[] Float = new string[] { "FLOAT", "DECIMAL", "decimal", "float", "double" };
        static string[] Date = new string[] { "DATE", "datetime", "date", "DATETIME", "time" };

        /// <summary>
        /// 根据表名，返回该表的字段类型
        /// </summary>
        /// <param name="tablename"></param>
        /// <returns></returns>
        public static List<ColumnInfo> GetColTmp(string tablename)
        {
            // Reads column metadata for a table and replaces each database type name with one of
            // four coarse names: string, int, float or date. A type found in none of the lists
            // keeps its database name.
            using (DataAccess ds = new DataAccess())
            {
                var li = ds.GetTable(SqlParse.SqlParse.GetTableInfoByName(ds, tablename)).ToList<ColumnInfo>();
                li.ForEach(o =>
                {
                    // The text and CLOB lists are checked first, and the first list that contains
                    // the type decides its coarse name.
                    if (common.Text.Contains(o.ColType) || common.Clob.Contains(o.ColType))
                    {
                        o.ColType = "string";
                    }
                    else if (common.Int.Contains(o.ColType))
                    {
                        o.ColType = "int";
                    }
                    else if (common.Float.Contains(o.ColType))
                    {
                        o.ColType = "float";
                    }
                    else if (common.Date.Contains(o.ColType))
                    {
                        o.ColType = "date";
                    }
                });
                return li;
            }
        }

        /// <summary>
        /// 根据表名，返回该表的主键
        /// </summary>
        /// <param name="tablename"></param>
        /// <returns></returns>
        public static List<string> GetTablePK(string tablename)
        {
            // The primary-key query depends on the database type. MySQL is limited to the schema
            // named by the connection's UID, Oracle reads the current user's constraints, and any
            // other type uses the standard INFORMATION_SCHEMA views.
            if (DBHelper.dataaccess.DBType == "MYSQL")
            {
                return DBHelper.GetOneDimArray("select COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS where table_name=? and TABLE_SCHEMA=? AND COLUMN_KEY='PRI'", NH.getParam(new object[] { tablename, DBHelper.dataaccess.UID }));
            }
            else if (DBHelper.dataaccess.DBType == "ORACLE")
            {
                return DBHelper.GetOneDimArray("select col.COLUMN_NAME from user_constraints con,user_cons_columns col where con.constraint_name=col.constraint_name and con.constraint_type='P'and col.table_name=?", tablename.getParam());
            }
            else
                return DBHelper.GetOneDimArray("SELECT k.COLUMN_NAME FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE k INNER JOIN INFORMATION_SCHEMA.TABLE_CONSTRAINTS c ON k.CONSTRAINT_NAME=c.CONSTRAINT_NAME AND k.TABLE_NAME=c.TABLE_NAME WHERE k.TABLE_NAME=? AND c.CONSTRAINT_TYPE='PRIMARY KEY'", tablename.getParam());
        }

        /// <summary>
        /// 根据自定义模块代号初始化自定义模块首页数据
        /// </summary>
        /// <param name="EB_MODULE_CODE"></param>
        /// <param name="inject_li"></param>
        /// <returns></returns>
        public static object DyModulePageInit(string EB_MODULE_CODE, List<InjectDyMethod> inject_li = null)
        {
            // Loads a module's landing page. The list configuration is read with no parameters,
            // and the list data goes through DyMethodProxy with a null request, so inject hooks
            // apply to the data call.
            EB_MODULE_DYNAMIC mod = DynamicMethod.GetModule(EB_MODULE_CODE);
            List<JsonParam> p1 = null;
            var config = DynamicMethod.GetDynamicContent(mod.EB_LISTCONFIG_JMID).ReadData(p1);
            var data = DynamicMethod.DyMethodProxy(mod.EB_LISTDATA_JMID, null, inject_li);
            return new
            {
                module = mod,
                config = config,
                data = data
            };
        }

        /// <summary>
        /// 获取Table的空数据格式
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static string GetListDataTmp(string json)
        {
            return GetListDataTmp(json.JsonToJson());
        }

        /// <summary>
        /// 获取Table的空数据格式
        /// </summary>
        /// <param name="jt"></param>
        /// <returns></returns>
        public static string GetListDataTmp(JToken jt)
        {
            // Expects an array of column definitions with ColID and returns a one-row array of
            // empty values. [{"ColID":"A"},{"ColID":"B"}] gives [{"A":"","B":""}], and a repeated
            // ColID makes JObject.Add throw.
            JArray columns = (JArray)jt;
            JArray new_data = new JArray();
            JObject tmp = new JObject();
            foreach (var item in columns)
            {
                tmp.Add(item["ColID"].ToString(), "");
            }
            new_data.Add(tmp);
            return new_data.ToString();
        }

        /// <summary>
        /// 获取Table的删除方法
        /// </summary>
        /// <param name="json"></param>
        /// <param name="tablename"></param>
        /// <returns></returns>
        public static string GetListDeleteTmp(string json, string tablename)
        {
            return GetListDeleteTmp(json.JsonToJson(), tablename);
        }

        /// <summary>
        /// 获取Table的删除方法
        /// </summary>
        /// <param name="jt"></param>
        /// <param name="tablename"></param>
        /// <returns></returns>
        public static string GetListDeleteTmp(JToken jt, string tablename)
        {
            // Wraps the one-row template under the table name. Table T with columns A and B gives
            // {"T":[{"A":"","B":""}]}.
            return new JObject { {
                    tablename, GetListDataTmp(jt).JsonToJson()
                } }.ToString();
        }

        /// <summary>
        /// 获取动态详情的空数据格式
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static string GetDetailDataTmp(string json)
        {
            return GetDetailDataTmp(json.JsonToJson());
        }

        /// <summary>
        /// 获取动态详情的空数据格式
        /// </summary>
        /// <param name="jt"></param>
        /// <returns></returns>
        public static string GetDetailDataTmp(JToken jt)
        {
            // Input that is not an array yields "{}". Each array-valued property of a section
            // becomes a template: a form object keyed by FIELD when ISGRID reads "false",
            // otherwise a one-row grid keyed by ColID.
            JObject new_data = new JObject();
            if (jt.Type == JTokenType.Array)
            {
                foreach (JObject KID in (JArray)jt)
                {
                    foreach (JProperty KData in KID.Properties())
                    {
                        if (KData.Value.Type == JTokenType.Array)
                        {
                            // [{"ISGRID":"false","head":[{"FIELD":"a"}]},{"ISGRID":"true","lines":[{"ColID":"b"}]}]
                            // gives {"head":{"a":""},"lines":[{"b":""}]}.
                            if (KID["ISGRID"].ToString() == "false")
                            {
                                JObject tmpForm = new JObject();
                                foreach (var col in (JArray)KData.Value)
                                {
                                    tmpForm.Add(col["FIELD"].ToString(), "");
                                }
                                new_data.Add(KData.Name, tmpForm);
                            }
                            else
                            {
                                JArray tmp = new JArray();
                                JObject tmpForm = new JObject();
                                foreach (var col in (JArray)KData.Value)
                                {
                                    tmpForm.Add(col["ColID"].ToString(), "");
                                }
                                tmp.Add(tmpForm);
                                new_data.Add(KData.Name, tmp);
                            }
                        }
                    }
                }
            }
            return new_data.ToString();
        }

        /// <summary>
        /// 获取动态详情的空数据格式
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static string GetDetailActionTmp(string json)
        {
            return GetDetailActionTmp(json.JsonToJson());
        }

        /// <summary>
        /// 获取动态详情的空数据格式
        /// </summary>
        /// <param name="jt"></param>
        /// <returns></returns>
        public static string GetDetailActionTmp(JToken jt)
        {
            // Same walk as GetDetailDataTmp, except that each grid section becomes three keys for
            // insert, update and delete rows.
            JObject new_data = new JObject();
            if (jt.Type == JTokenType.Array)
            {
                foreach (JObject KID in (JArray)jt)
                {
                    foreach (JProperty KData in KID.Properties())
                    {
                        if (KData.Value.Type == JTokenType.Array)
                        {
                            if (KID["ISGRID"].ToString() == "false")
                            {
                                JObject tmpForm = new JObject();
                                foreach (var col in (JArray)KData.Value)
                                {
                                    tmpForm.Add(col["FIELD"].ToString(), "");
                                    if (col["TYPE"].ToString() == "")
                                    {
                                    }
                                }
                                new_data.Add(KData.Name, tmpForm);
                            }
                            else
                            {
                                JArray tmp = new JArray();
                                JObject tmpForm = new JObject();
                                foreach (var col in (JArray)KData.Value)
                                {
                                    tmpForm.Add(col["ColID"].ToString(), "");
                                }
                                tmp.Add(tmpForm);
                                // The same array is added three times. Json.NET clones a token
                                // that already has a parent, so lines_INSERT, lines_UPDATE and
                                // lines_DELETE each hold their own copy of [{"b":""}].
                                new_data.Add(KData.Name + "_INSERT", tmp);
                                new_data.Add(KData.Name + "_UPDATE", tmp);
                                new_data.Add(KData.Name + "_DELETE", tmp);
                            }
                        }
                    }
                }
            }
            return new_data.ToString();
        }
        #endregion
    }
}
