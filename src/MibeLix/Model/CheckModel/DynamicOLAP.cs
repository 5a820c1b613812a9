/*
 * Builds OLAP cubes from configuration rows in EB_BI_CUBE, EB_BI_DIMENSION, EB_BI_MEASURE and
 * EB_BI_LINK. GetCubeConfig loads a cube and CheckCube validates its SQL columns. CalculateCube
 * then prepares dimensions (InitDimension, with InnerDivision for range buckets), reshapes each
 * fact row, groups rows by dimension values and aggregates measures with GetValues. Memory cubes
 * keep the result on the object; stored cubes have it written back as JSON, and NightJobCalData
 * recomputes them on a schedule. The static memory_cube list and memory_table dictionary are
 * shared by every caller, and GetMemoryResult filters, groups, sorts and pages such tables,
 * optionally with PLINQ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MibeLix;
using EB_CORE;
using EB_CORE.Transform;
using System.Configuration;
using System.Collections;
using MibeLix.Validation;
using MibeLix.SqlParse;
using System.Data;
using System.Linq.Expressions;


namespace MibeLix
{
    /// <summary>
    /// 注意：ConfigurationManager.*、HttpContext.Current.Session 属性不是线程安全。
    /// </summary>
    public class DynamicOLAP
    {
        //多线程开关
        private static string IsParallel = ConfigurationManager.AppSettings["IsParallel"] == null ? "0" : ConfigurationManager.AppSettings["IsParallel"].ToString();

        //内存表
        public static Dictionary<string, object> memory_table = new Dictionary<string, object>();

        /// <summary>
        /// 获取内存表
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> GetMemoryTable(string Code)
        {
            // Throws KeyNotFoundException when Code was never registered through AddMemory; the
            // as-cast yields null if the stored value is not a List of row dictionaries.
            return memory_table[Code] as List<Dictionary<string, object>>;
        }


        /// <summary>
        /// 内存数据立方
        /// </summary>
        public static List<EB_BI_CUBE> memory_cube = new List<EB_BI_CUBE>();

        /// <summary>
        /// 获取内存实体立方
        /// </summary>
        public static EB_BI_CUBE GetMemoryCube(string Code)
        {
            // Linear scan of the shared memory_cube list by exact, case-sensitive id; AddCube
            // keeps ids unique, so at most one match is expected and a missing id is rejected with
            // the message below instead of being returned as null.
            var cube = memory_cube.Where(o => o.EB_CUBE_ID == Code).FirstOrDefault();
            Validation.Validation.CheckExp(cube == null, "该编号的数据立方不存在");

            return cube;
        }

        /// <summary>
        /// 保持级联刷新
        /// </summary>
        public static void KeepCache()
        {
        }

        /// <summary>
        /// 删除内存立方（无法删除多线程变量）
        /// </summary>
        public static void RemoveCube(string Code)
        {
            // RemoveAll returns how many cubes matched; zero means the id was unknown and the call
            // is rejected.
            Int32 num = memory_cube.RemoveAll(o => o.EB_CUBE_ID == Code);
            Validation.Validation.CheckExp(num == 0, "没有找到编号为：" + Code + "的数据立方");
        }

        /// <summary>
        /// 删除内存表（无法删除多线程变量）
        /// </summary>
        public static void RemoveTable(string Code)
        {
            // Dictionary.Remove returns false for an absent key, which is turned into a not-found
            // rejection rather than a silent no-op.
            bool flag = memory_table.Remove(Code);
            Validation.Validation.CheckExp(!flag, "没有找到编号为：" + Code + "的内存表");
        }


        #region 定时任务计算RS_BI立方
        /// <summary>
        /// 获取数据立方配置
        /// </summary>
        public static EB_BI_CUBE GetCubeConfig(string Code, DataAccess ds)
        {
            // Loads the single configuration row for Code; the column list includes EB_CAL_ONCE,
            // which NightJobCalData uses to decide whether the cube is always recalculated.
            DataTable dt = ds.GetTable("select EB_CUBE_ID,EB_SQL,EB_DESC,EB_ISMEMORY,EB_ISSIMPLE,EB_PK,EB_TAG_SQL,EB_CREATEBY,EB_CREATE_DATETIME,EB_LASTMODIFY_DATETIME,EB_LASTMODIFYBY,EB_CYCLE,EB_CYCLE_VECTOR,EB_CAL_ONCE from EB_BI_CUBE where EB_CUBE_ID = " + SqlParse.SqlParse.ToText(Code));
            
            // An unknown id yields null rather than an exception; NightJobCalData relies on this
            // and skips such ids.
            if (dt.Rows.Count > 0)
            {
                EB_BI_CUBE obj = EB_CORE.Transform.Transform.ToList<EB_BI_CUBE>(dt).FirstOrDefault();
                // The flags come back as text: only the exact string "0" means false, so "1", an
                // empty string or a DBNull value (whose ToString is empty) all become true. These
                // two assignments overwrite whatever Transform.ToList mapped for the flags.
                obj.EB_ISMEMORY = dt.Rows[0]["EB_ISMEMORY"].ToString() == "0" ? false : true;
                obj.EB_ISSIMPLE = dt.Rows[0]["EB_ISSIMPLE"].ToString() == "0" ? false : true;

                DataTable dimdt = ds.GetTable("select * from EB_BI_DIMENSION where EB_CUBE_ID = " + SqlParse.SqlParse.ToText(Code));
                obj.Dimension = Transform.ToList<BI_Dimension>(dimdt);
                obj.Dimension.ForEach(o =>
                {
                    // EB_SPECIAL is resolved per dimension by taking the first row with the same
                    // EB_FIELD and applying the same "0" rule; if two dimensions share a field
                    // name, both take the first row's flag.
                    o.EB_SPECIAL = dimdt.AsEnumerable().Where(r => r["EB_FIELD"].ToString() == o.EB_FIELD).Select(m => m["EB_SPECIAL"].ToString()).FirstOrDefault() == "0" ? false : true;
                });
                DataTable measurdt = ds.GetTable("select * from EB_BI_MEASURE where EB_CUBE_ID = " + SqlParse.SqlParse.ToText(Code));

                obj.Measure = new List<BI_Measure>();
                for(int i =0;i < measurdt.Rows.Count;i++)
                {
                    // Measures are built by hand so the stored aggregation code can pass through
                    // Get_AGType; for example a row with EB_AG_TYPE "2" becomes Aggregation.t_Max.
                    obj.Measure.Add(new BI_Measure
                    {
                        EB_FIELD = measurdt.Rows[i]["EB_FIELD"].ToString(),
                        EB_DESC = measurdt.Rows[i]["EB_DESC"].ToString(),
                        EB_MEASURE_ID = measurdt.Rows[i]["EB_MEASURE_ID"].ToString(),
                        EB_AG_TYPE = Get_AGType(measurdt.Rows[i]["EB_AG_TYPE"].ToString())
                    });
                }

                // Link rows supply the foreign-key fields that CalculateCube copies into every
                // reshaped fact row.
                obj.LinkConfig
                    = Transform.ToList<EB_BI_LINK>(ds.GetTable("select * from EB_BI_LINK where EB_CUBE_ID = " + SqlParse.SqlParse.ToText(Code)));

                return obj;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 凌晨自动计算数据
        /// </summary>
        /// <param name="ds"></param>
        public static void NightJobCalData(DataAccess ds)
        {
            // Every configured cube is loaded first, each costing four queries in GetCubeConfig,
            // before the schedule filter runs.
            DataTable dt = ds.GetTable("select EB_CUBE_ID from EB_BI_CUBE");
            List<EB_BI_CUBE> lst = new List<EB_BI_CUBE>();
            for(int i =0;i < dt.Rows.Count;i++)
            {
               EB_BI_CUBE obj = GetCubeConfig(dt.Rows[i]["EB_CUBE_ID"].ToString(), ds);
               if(obj!=null)
               {
                   lst.Add(obj);
               }
            }

            //符合调度计划的存储立方体
            var realist = lst.Where(o =>
            {
                //内存立方体不算
                if(!o.EB_ISMEMORY && o.EB_CAL_ONCE == 0)
                {
                    // A stored cube whose EB_CAL_ONCE is 0 has not been calculated yet, so it is
                    // always selected; CalculateCube sets EB_CAL_ONCE to 1 when it writes EB_DATA.
                    // Memory cubes and already-calculated stored cubes are left to
                    // common.NightJobCycle to decide from EB_CYCLE and EB_CYCLE_VECTOR.
                    return true;
                }
                else
                {
                    return common.NightJobCycle(o.EB_CYCLE, o.EB_CYCLE_VECTOR, o.EB_CAL_ONCE);//是否符合调度条件
                }

            }).ToList();
            realist.ForEach(o=> {
                // IsReload true forces CalculateCube past its early returns, so stored cubes are
                // recomputed and written back even though they are not memory cubes. The objects
                // here are freshly loaded and are not added to memory_cube.
                CalculateCube(ds, o, true);
            });


        }

        /// <summary>
        /// 静态聚合类型转枚举（枚举无法作为参数webapi传递 ）
        /// </summary>
        public static Aggregation Get_AGType(string agnum)
        {
            // Maps the numeric code stored in EB_AG_TYPE: "0" Sum, "1" Avg, "2" Max, "3" Min;
            // every other value, including an empty string, falls through to Count.
            if(agnum == "0")
            {
                return Aggregation.t_Sum;
            }
            else if(agnum == "1")
            {
                return Aggregation.t_Avg;
            }
            else if (agnum == "2")
            {
                return Aggregation.t_Max;
            }
            else if (agnum == "3")
            {
                return Aggregation.t_Min;
            }
            else
            {
                return Aggregation.t_Count;
            }
        }

        /// <summary>
        /// 事实表、维度设定检测
        /// </summary>
        public static void CheckCube(DataAccess ds, EB_BI_CUBE obj)
        {
            //事实表数据结构
            List<DataColumnInfo> fact = common.GetDataColumnInfo(obj.EB_SQL);


            // A simple cube's SQL must already be the final result, so its column count must equal
            // dimensions plus measures; with 3 dimensions and 2 measures, exactly 5 columns pass.
            if (obj.EB_ISSIMPLE)
            {
                Validation.Validation.CheckExp(!(fact.Count() == (obj.Dimension.Count() + obj.Measure.Count())), "最终立方体的SQL结果集的字段数必须等于 维度与量度 的总和");
            }

            obj.Measure.ForEach(o =>
            {
                // A non-simple cube aggregates raw fact rows, so each measure's source column
                // EB_FIELD must exist; a simple cube's columns are already named by EB_MEASURE_ID.
                // Both comparisons are case-sensitive.
                if (!obj.EB_ISSIMPLE)
                {   //此处需要验证量纲字段是不是在结果集中
                    Validation.Validation.CheckExp(
                     !(fact.Exists(r => r.Field == o.EB_FIELD)), "事实表的SQL结果集视图并不包含量度：" + o.EB_DESC + " 的关联字段：" + o.EB_FIELD);
                }
                else
                {
                    Validation.Validation.CheckExp(
                     !(fact.Exists(r => r.Field == o.EB_MEASURE_ID)), "最终立方体的SQL结果集视图并不包含量度：" + o.EB_DESC + " ID：" + o.EB_MEASURE_ID);
                }
            });

            //此处需要验证维度字段是不是在结果集中
            obj.Dimension.ForEach(o =>
            {
                if (!obj.EB_ISSIMPLE)
                {
                    // Unlike the measure checks, dimension columns are matched case-insensitively;
                    // the matched fact column is kept for the type comparison below.
                    DataColumnInfo factColumn = fact.Where(k => k.Field.ToUpper() == o.EB_FIELD.ToUpper()).FirstOrDefault();
                    if (factColumn == null)
                    {
                        throw new Exception("事实表的SQL结果集视图并不包含维度：" + o.EB_DESC + " 的关联字段：" + o.EB_FIELD);
                    }


                    //保证维度数据类型与事实表数据类型一致
                    if (!string.IsNullOrEmpty(o.EB_DIMENSION_SQL))
                    {
                        // The dimension SQL is only inspected when present; a dimension without
                        // one takes its values straight from the fact column.
                        List<DataColumnInfo> dim = common.GetDataColumnInfo(ds, o.EB_DIMENSION_SQL);
                        if (o.EB_SPECIAL)
                        {
                            // A range dimension splits fact values into buckets, so the bucket
                            // start EB_FROM must have the same database type as the fact column it
                            // is compared with during CalculateCube.
                            DataColumnInfo fromColumn = dim.Where(l => l.Field.ToUpper() == "EB_FROM").FirstOrDefault();
                            if(fromColumn == null)
                            {
                                throw new Exception("区间分割缺少 EB_FROM 字段");
                            }
                            if (fromColumn.DBType != factColumn.DBType)
                            {
                                throw new Exception("区间分割的数据类型（EB_FROM -- 当前类型：" + fromColumn.DBType + "） 与 对应事实表字段 （" + o.EB_FIELD + " -- 当前类型：" + factColumn.DBType + "） 的数据类型不一致");
                            }

                            // This second check is case-sensitive, so an EB_FROM found above in
                            // another case still fails here; EB_TO and EB_DESCI are required
                            // because InnerDivision reads exactly those keys.
                            Validation.Validation.CheckExp(!(dim.Exists(r => r.Field == "EB_FROM") && 
                                dim.Exists(r => r.Field == "EB_TO")
                                && dim.Exists(r => r.Field == "EB_DESCI")), "维度：" + o.EB_DESC + " 需要按范围切割，起始值字段别名必须为 EB_FROM  结束值字段别名必须为EB_TO  , 描述别名必须为EB_DESCI");
                        }
                        else
                        {
                            // A plain lookup dimension needs only the description column EB_DESCI.
                            Validation.Validation.CheckExp(!(dim.Exists(r => r.Field == "EB_DESCI")), "维度：" + o.EB_DESC + " 的查询语句 描述关联值必须为EB_DESCI");
                        }
                        
                    }
                }
                else
                {
                    // In a simple cube the dimension column is expected under its EB_DIMENSION_ID
                    // rather than a fact field name.
                    Validation.Validation.CheckExp(
                     !(fact.Exists(r => r.Field == o.EB_DIMENSION_ID)), "最终立方体的SQL结果集视图并不包含维度：" + o.EB_DESC + " ID：" + o.EB_DIMENSION_ID);
                }

            });

            if (!String.IsNullOrEmpty(obj.EB_TAG_SQL))
            {
                // Tag rows link back to fact rows through the fact primary key, so EB_PK must be
                // configured before EB_TAG_SQL is accepted.
                Validation.Validation.CheckExp(string.IsNullOrEmpty(obj.EB_PK), "加载标签属性时，必须为事实表设置主键");
                List<DataColumnInfo> tag = common.GetDataColumnInfo(obj.EB_TAG_SQL);
                Validation.Validation.CheckExp(!(
                    tag.Exists(r => r.Field == "EB_PK")
                    && tag.Exists(r => r.Field == "EB_TAG_KEY")
                    && tag.Exists(r => r.Field == "EB_TAG_VALUE")
                    ), "标签关联外键 别名必须为 EB_PK，表示标签属性别名必须为 EB_TAG_KEY ,表示标签值别名必须为 EB_TAG_VALUE");
            }
        }


        /// <summary>
        /// 初始化构建立方体
        /// </summary>
        public static EB_BI_CUBE CalculateCube(DataAccess ds, EB_BI_CUBE obj, Boolean IsReload = false)
        {
            List<Dictionary<String, object>> dt = null;
            // A simple cube's SQL result is taken as the finished cube data, with no reshaping or
            // grouping; only the storage steps at the end apply to it.
            if (obj.EB_ISSIMPLE)
            {
                dt = ds.GetDynamicList(obj.EB_SQL);
            }
            else
            {
                //量度初始化
                obj.Dimension = InitDimension(ds, obj.Dimension);

                // InitDimension and InitMeasure upper-case field and measure names in place and
                // load dimension data and range buckets; the reshaping below depends on those
                // upper-case names and on the sorted buckets.
                obj.Measure = InitMeasure(ds, obj.Measure);
                // The order of dimensionIds follows obj.Dimension and fixes both the group-key
                // order and the column order of each output row.
                List<String> dimensionIds = new List<String>();
                obj.Dimension.ForEach(o =>
                {
                    dimensionIds.Add(o.EB_DIMENSION_ID);
                });

                //非 非重载 并且  非内存数据立方体
                if (!IsReload && !obj.EB_ISMEMORY)
                {
                    // Without a reload, a stored cube only gets its configuration initialised; the
                    // fact query is skipped and nothing is written.
                    return obj;
                }

                //创建关系视图
                var rows = ds.GetDynamicList(obj.EB_SQL, useCache: false, resultFunc: dic =>
                {
                    // Each fact row is reshaped into a new dictionary holding one value per
                    // dimension id, the raw value per measure id and each link FK, so grouping and
                    // aggregation below never see the original column names.
                    var newdic = new Dictionary<string, object>();
                    obj.Dimension.ForEach(o =>
                    {
                        // InitDimension sets division only for range dimensions (EB_SPECIAL with
                        // dimension SQL); for them the fact value is replaced by a bucket
                        // description.
                        if (o.division != null)//如果是区间分割
                        {
                            //区间转换
                            if(o.EB_TYPE == MType.num)
                            {
                                // The fact value is converted to the type used for the buckets
                                // before searching: DBNull becomes 0 for numbers and
                                // DateTime.MinValue for dates. Other types, including dec, are
                                // searched with the value unchanged.
                                dic[o.EB_FIELD] = dic[o.EB_FIELD] == DBNull.Value ? 0M : Convert.ToDecimal(dic[o.EB_FIELD]);
                            }else if(o.EB_TYPE == MType.date)
                            {
                                dic[o.EB_FIELD] = dic[o.EB_FIELD] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(dic[o.EB_FIELD]);
                            }

                            // The buckets were ordered by FromValue in InitDimension, and the
                            // search over this dimension's division list depends on that order.
                            BI_Division division = o.BinarySearch(dic[o.EB_FIELD]);
                            if (division != null)
                            {
                                newdic.Add(o.EB_DIMENSION_ID,division.EB_DESC);
                            }
                            else
                            {
                                // A value outside every bucket is labelled "其他" so it still forms
                                // its own group instead of being dropped.
                                newdic.Add(o.EB_DIMENSION_ID,"其他");
                            }
                        }
                        else
                        {
                            // Empty values, including DBNull whose ToString is empty, are labelled
                            // "其他" as well; a null value would throw NullReferenceException on
                            // ToString.
                            newdic.Add(o.EB_DIMENSION_ID, string.IsNullOrEmpty(dic[o.EB_FIELD].ToString()) ? "其他" : dic[o.EB_FIELD]);
                        }

                    });

                    obj.Measure.ForEach(o =>
                    {
                        // Measure values are copied raw under EB_MEASURE_ID; aggregation happens
                        // later in GetValues.
                        newdic.Add(o.EB_MEASURE_ID, dic[o.EB_FIELD]);
                    });

                    //关系配置
                    obj.LinkConfig.ForEach(o =>
                    {
                        // FK values are kept under their own names so the link grouping can
                        // collect them per dimension group.
                        newdic.Add(o.EB_FK, dic[o.EB_FK]);
                    });

                    return newdic;
                });

                //多关系处理
                var link_li = ds.GetDynamicList("select * from EB_BI_LINK where EB_CUBE_ID = " + SqlParse.SqlParse.ToText(obj.EB_CUBE_ID));
                // The link rows are queried again here rather than taken from obj.LinkConfig; when
                // any exist, a second grouping records, for each dimension combination, which FK
                // values contributed to it.
                if (link_li.Count > 0)
                {
                    // For example, a group of three rows with FK values A, B, A yields
                    // item["FK_LINK"] = [A, B], the distinct values in first-seen order, next to
                    // the group's dimension values.
                    var list = rows.GroupBy(o => GetGroupKey(dimensionIds, o)).Select(r => {
                        Dictionary<String, object> item = new Dictionary<string, object>();
                        
                        CutGroupKey(r.FirstOrDefault(), ref item, dimensionIds);
                        //这个关联条件 会处理多次
                        link_li.ForEach(l=> {
                            // One entry is added per link row; two link rows with the same EB_FK
                            // would add the same key twice and Dictionary.Add would throw.
                            item.Add(l["EB_FK"].ToString()+"_LINK",r.Select(g => g[l["EB_FK"].ToString()].ToString()).GroupBy(m=>m).Select(m=>m.Key).ToList());
                        });

                        return item;
                    }).ToList();

                    //多关联查询结果集
                    if (obj.EB_ISMEMORY)
                    {
                        obj.EB_LINK_DATA = list;
                    }
                    else
                    {
                        // Stored cubes persist the link result as JSON in EB_LINK_DATA; memory
                        // cubes keep it on the object instead.
                        ds.RunQuery("update EB_BI_CUBE set EB_LINK_DATA = ? where EB_CUBE_ID = ? ", new List<dsParams>() { new dsParams("EB_LINK_DATA", EB_CORE.Transform.Transform.ObjectToJsonString(list)), new dsParams("EB_CUBE_ID", obj.EB_CUBE_ID) });
                    }

                    // EB_HASLINK_DATA tells readers whether EB_LINK_DATA was produced by this
                    // calculation.
                    obj.EB_HASLINK_DATA = true;//包含多关联查询
                }
                else
                {
                    obj.EB_HASLINK_DATA = false;//不包含多关联查询
                }

                //直接查询结果集
                dt = rows.GroupBy(o => GetGroupKey(dimensionIds, o)).Select(r => {
                    var item = new Dictionary<string, object>();
                    //合并维度，生成新的结果集
                    CutGroupKey(r.FirstOrDefault(), ref item, dimensionIds);
                    GetValues(obj.Measure, r, ref item);
                    return item;
                }).ToList();
            }

            //非 非重载 并且  非内存数据立方体
            if (!IsReload && !obj.EB_ISMEMORY)
            {
                // Repeated for the simple path, which never reaches the earlier guard: a simple
                // stored cube without reload returns the object without storing the queried rows.
                return obj;
            }

            //如果是内存数据立方
            if (obj.EB_ISMEMORY)
            {
                obj.EB_DATA = dt;
            }
            else
            {
                // Writing EB_CAL_ONCE = 1 together with the data is what stops NightJobCalData
                // from always selecting this cube again.
                ds.RunQuery("update EB_BI_CUBE set EB_DATA = ?,EB_CAL_ONCE = 1 where EB_CUBE_ID = ?", new List<dsParams>() { new dsParams("EB_DATA", EB_CORE.Transform.Transform.ObjectToJsonString(dt)), new dsParams("EB_CUBE_ID", obj.EB_CUBE_ID) });
            }

            return obj;
        }

        /// <summary>
        /// 注册一个数据立方
        /// </summary>
        public static void AddCube(EB_BI_CUBE obj, Boolean IsReload = false)
        {
            //查询是否存在该对象名
            var cube = memory_cube.Where(o => o.EB_CUBE_ID == obj.EB_CUBE_ID).FirstOrDefault();

            // Ids must be unique within memory_cube because GetMemoryCube and RemoveCube look
            // cubes up by id alone.
            Validation.Validation.CheckExp(
                !(cube == null)
                , "该内存数据立方编号已经存在！");

            // Dimension must be set because CalculateCube iterates it; Measure is not checked
            // here.
            Validation.Validation.CheckExp(obj.Dimension == null, "维度不能为空！");


            using (DataAccess ds = new DataAccess())
            {
                // IsReload defaults to false, so a memory cube is calculated while a stored cube
                // is only initialised; either way the result is registered.
                obj = CalculateCube(ds, obj, IsReload);
            }

            // Registration happens after calculation, so a failing CalculateCube leaves
            // memory_cube unchanged.
            memory_cube.Add(obj);
        }

        /// <summary>
        /// 注册一个内存表
        /// </summary>
        /// <param name="obj"></param>
        public static void AddMemory(MemoryObjConfigModel obj)
        {
            //查询是否存在该对象名
            Validation.Validation.CheckExp(
                memory_table.Keys.Contains(obj.Code)
                , "该内存表编号已经存在！");

            // The main view is loaded once with caching enabled and held as a row list; later
            // queries go through GetMemoryResult without touching the database.
            using (DataAccess ds = new DataAccess())
            {
                var t = ds.GetDynamicList(obj.MainView, useCache: true);
                // Dictionary.Add would also reject a duplicate code, but the explicit check above
                // gives a readable message.
                memory_table.Add(obj.Code, t);
            }
        }


        /// <summary>
        /// 区间处理
        /// </summary>
        /// <param name="dim"></param>
        /// <returns></returns>
        public static List<BI_Division> InnerDivision(BI_Dimension dim)
        {
            // Builds one BI_Division per distinct bucket from the dimension data rows.
            List<BI_Division> divisions = new List<BI_Division>();
            //去重，获取区间
            dim.EB_DIMENSION_DATA
                .GroupBy(g => {
                    // Rows are grouped on every column except EB_FROM and EB_TO, so rows with the
                    // same description and attributes merge. For example, {EB_FROM 0, EB_TO 10,
                    // EB_DESCI low} and {EB_FROM 10, EB_TO 20, EB_DESCI low} become one bucket
                    // from 0 to 20. A null value among those columns would throw on ToString.
                    String key = "";
                    foreach(var item in g)
                    {
                        if (item.Key == "EB_FROM" || item.Key == "EB_TO")
                            continue;
                        key += item.Value.ToString() + "|";
                    }
                    // Min of EB_FROM and Max of EB_TO compare boxed values with the default
                    // comparer, so all bounds in a bucket must share one comparable type.
                    return key;
                })
                .ToList()
                .Select(r => new Dictionary<string, object>() {
                    { "EB_FROM" ,r.Min(m=>m["EB_FROM"])},
                    { "EB_TO",r.Max(m=>m["EB_TO"]) },
                    {"EB_DESCI",r.FirstOrDefault()["EB_DESCI"]}
                }).ToList().ForEach(o => {

                    // The bucket type comes from the runtime type of EB_FROM, so an Int32 column
                    // gives num and its bounds are converted to double; a string or DBNull start
                    // gives str, and the condition then gets no value or bounds.
                    MType type = GetTypeString(o["EB_FROM"].GetType().ToString());

                    BI_Division item = new BI_Division();
                    item.EB_DESC = o["EB_DESCI"].ToString();

                    item.EB_CONDITION = new List<MemoryCondition>();
                    // Each bucket carries a between condition on the dimension's fact field
                    // holding the pair [from, to].
                    MemoryCondition condition = new MemoryCondition
                    {
                        Field = dim.EB_FIELD,
                        Type = type,
                        Operator = MOperator.between
                    };
                    if (type == MType.num)
                    {
                        var from = Convert.ToDouble(o["EB_FROM"]);
                        var to = Convert.ToDouble(o["EB_TO"]);
                        condition.value = new double[] { from, to };
                        item.FromValue = from;
                        item.ToValue = to;
                    }
                    else if (type == MType.dec)
                    {
                        var from = Convert.ToDecimal(o["EB_FROM"]);
                        var to = Convert.ToDecimal(o["EB_TO"]);
                        condition.value = new decimal[] { from, to };
                        item.FromValue = from;
                        item.ToValue = to;
                    }
                    else if (type == MType.date)
                    {
                        var from = Convert.ToDateTime(o["EB_FROM"]);
                        var to = Convert.ToDateTime(o["EB_TO"]);
                        condition.value = new DateTime[] { from, to };
                        item.FromValue = from;
                        item.ToValue = to;
                    }

                    item.EB_CONDITION.Add(condition);

                    divisions.Add(item);
                });

          
            return divisions;
        }

        /// <summary>
        /// 类型识别
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static MType GetTypeString(string type)
        {
            //Int32 = int  ,Int64 = long
            //System.Int32  System.Double System.Decimal
            if (type == "System.Int32" || type == "System.Int64" || type == "System.Int16")
            {
                // Int16, Int32 and Int64 share num with Double, so integer and floating ranges are
                // handled alike by InnerDivision and CalculateCube; names are compared as full CLR
                // type names from Type.ToString.
                return MType.num;
            }
            else if (type == "System.Double")
            {
                return MType.num;
            }
            else if (type == "System.Decimal")
            {
                return MType.dec;
            }
            else if (type == "System.DateTime")
            {
                return MType.date;
            }
            else
            {
                // Any other type name, such as System.String, System.Single or System.DBNull, maps
                // to str.
                return MType.str;
            }
        }
        #endregion

        /// <summary>
        /// Mutates each dimension in place and returns the same list. A non-range dimension whose
        /// SQL returns two columns is single-level and a third column makes it multi-level; a range
        /// dimension allows three columns before counting as multi-level.
        /// </summary>
        private static List<BI_Dimension> InitDimension(DataAccess ds, List<BI_Dimension> dim)
        {
            //初始化维度信息等
            dim.ForEach(o =>
            {
                //初始化所有关联字段 为 大写
                o.EB_FIELD = o.EB_FIELD.ToUpper();

                //加载数据库中维度
                if (String.IsNullOrEmpty(o.EB_DIMENSION_SQL))
                {
                    // Without dimension SQL there is no dimension data, no buckets and no tag
                    // levels.
                    o.EB_MUTI_LEVEL = false;
                }
                else
                {
                    o.EB_DIMENSION_DATA = ds.GetDynamicList(o.EB_DIMENSION_SQL);
                    var oFirst = o.EB_DIMENSION_DATA.FirstOrDefault();
                    // An empty dimension query is rejected because its first row is needed to
                    // detect the column count and the bucket type.
                    Validation.Validation.CheckExp(oFirst == null, "维度：" + o.EB_DESC + "数据不能为空");
                    //识别为区间且维度长度大于3（也就是说主值、描述、fk、froom、too五个列不一样） 
                    o.EB_TYPE = MType.str;
                    if (o.EB_SPECIAL)
                    {//如果按照范围分割 主值EB_FROM不能为 描述 / 标志
                        
                        // Range rows need EB_FROM, EB_TO and EB_DESCI; any extra column is treated
                        // as a tag level.
                        o.EB_MUTI_LEVEL = oFirst.Keys.Count > 3;

                        // The bucket type is taken from the first row only, and every later row is
                        // assumed to have the same type.
                        o.EB_TYPE = GetTypeString(oFirst["EB_FROM"].GetType().ToString());
                       
                    }
                    else
                    {
                        //如果不是范围切割 主值EB_FROM可为 描述 / 标志
                        o.EB_MUTI_LEVEL = oFirst.Keys.Count > 2;
                    }

                    if (o.EB_MUTI_LEVEL)//多级
                    {
                        // Tag copies drop EB_FROM and EB_TO; JSrender reads the first of them to
                        // add tag headers.
                        o.EB_MUT_DIMENSION_DATA = o.EB_DIMENSION_DATA.Select(r =>
                        {
                            var dic = r.Where(m => m.Key != "EB_FROM" && m.Key != "EB_TO").ToList();
                            Dictionary<string, object> tempdic = new Dictionary<string, object>();
                            dic.ForEach(m => {
                                tempdic.Add(m.Key, m.Value);
                            });

                            return tempdic;
                        }).ToList();
                    }

                    if (o.EB_SPECIAL)
                    {
                        o.division = InnerDivision(o);
                    }
                }

                //排序
                if (o.EB_TYPE == MType.dec || o.EB_TYPE == MType.num || o.EB_TYPE == MType.boolean || o.EB_TYPE == MType.date)
                {
                    // Buckets are sorted by start value so the search in CalculateCube sees them
                    // in ascending order.
                    o.division = o.division.OrderBy(n => n.FromValue).ToList();
                }
            });

            return dim;
        }

        private static List<BI_Measure> InitMeasure(DataAccess ds, List<BI_Measure> Mea)
        {
            //初始化所有关联字段 为 大写
            Mea.ForEach(o =>
            {
                // Measure ids are upper-cased too, so cube output keys for measures are upper-case
                // while dimension ids keep their configured case.
                o.EB_FIELD = o.EB_FIELD.ToUpper();
                o.EB_MEASURE_ID = o.EB_MEASURE_ID.ToUpper();
            });

            return Mea;
        }


        /// <summary>
        /// 从数据库查询
        /// </summary>
        /// <returns></returns>
        public static List<Dictionary<string, object>> GetSqlResult(
            string sql
            , List<MemoryCondition> Fillter = null
            , MemoryGroup Groupping = null
            , MemoryPaging Paging = null
            , List<MemorySorting> Sorting = null
            ) 
            {
                // Runs the query in the database, then passes the rows through GetMemoryResult
                // with only paging and sorting, so grouping and filtering happen in SQL while
                // ordering and page slicing happen in memory.
                using (DataAccess ds = new DataAccess())
                {
                    #region 过滤

                    #endregion
                    #region 分组匹配
                    // For example, Keys [A, B] give "A,B", which is used both in the select list
                    // and in group by.
                    String rkeys = "";
                    for (int i = 0; Groupping != null && i < Groupping.Keys.Count; i++)
                    {
                        rkeys += (i > 0 ? "," : "") + Groupping.Keys[i];
                    }
                    string rsummary = "";
                    // Each summary gets a leading comma so it can follow the keys; a Sum measure
                    // on F with id M adds ", sum(F) as M".
                    for (int i = 0; Groupping != null && i < Groupping.Summary.Count; i++)
                    {
                        rsummary += "," + MemoryMeaToSql(Groupping.Summary[i]);
                    }
                    #endregion
                    #region 动态执行方法
                    string parms = null;
                    string where = "";
                    // When no filter is given, the where text stays empty and nothing is appended
                    // after the alias t.
                    if (Fillter != null)
                    {
                        where = ORMCommon.getwhere(Fillter, ref parms);
                    }
                    #endregion

                    //分组结果按内存查询器排序、分页
                    if (Groupping == null)
                    {
                        //不分组时直接排序、分页明细
                        return GetMemoryResult(ds.GetDynamicList("select * from (" + sql + ") t " + where), null, null, Paging, Sorting);
                    }
                    // For example, sql "select * from X" with Keys [A] and the Sum measure above
                    // produces "select A, sum(F) as M from (select * from X) t  group by A".
                    return GetMemoryResult(ds.GetDynamicList("select " + rkeys + rsummary + " from (" + sql + ") t " + where + " group by " + rkeys), null, null, Paging, Sorting);
                }
            }

        private static string MemoryMeaToSql(BI_Measure Mea)
        {
            String r = "";
            // Maps each aggregation to its SQL function name; the leading space keeps the text
            // apart from the preceding comma.
            if (Mea.EB_AG_TYPE == Aggregation.t_Avg)
            {
                r = " avg";
            }
            else if (Mea.EB_AG_TYPE == Aggregation.t_Count)
            {
                r = " count";
            }
            else if (Mea.EB_AG_TYPE == Aggregation.t_Max)
            {
                r = " max";
            }
            else if (Mea.EB_AG_TYPE == Aggregation.t_Min)
            {
                r = " min";
            }
            else if (Mea.EB_AG_TYPE == Aggregation.t_Sum)
            {
                r = " sum";
            }
            else
            {
                // Any enum value outside the five handled cases is rejected rather than emitted as
                // invalid SQL.
                throw new Exception("非法的聚合类型");
            }

            // For example, t_Avg on field PRICE with id AVG_PRICE gives " avg(PRICE) as
            // AVG_PRICE".
            return r + "(" + Mea.EB_FIELD + ") as " + Mea.EB_MEASURE_ID;
        }


        /// <summary>
        /// 多数立方体查询器
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> GetMemoryResult(
            string Code
            , List<MemoryCondition> Fillter = null
            , MemoryGroup Groupping = null
            , MemoryPaging Paging = null
            , List<MemorySorting> Sorting = null)
        {

            // Looks up a table registered by AddMemory and delegates to the list overload.
            Validation.Validation.CheckExp(!memory_table.Keys.Contains(Code), "该编号的内存表不存在");
            var table = memory_table[Code] as IEnumerable<Dictionary<string, object>>;

            return GetMemoryResult(table, Fillter, Groupping, Paging, Sorting);
        }


        /// <summary>
        /// 内存多维表查询器
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static List<Dictionary<string, object>> GetMemoryResult(IEnumerable<Dictionary<string, object>> table
            , List<MemoryCondition> Fillter = null
            , MemoryGroup Groupping = null
            , MemoryPaging Paging = null
            , List<MemorySorting> Sorting = null
            , Action<Dictionary<string, object>> GroupAct = null
            )
        {

            #region 过滤表达式

            // The filter is compiled from the condition list by ORMCommon.DynamicExp and applied
            // lazily; nothing runs until the paging step or the final ToList.
            if (Fillter != null)
            {
                // IsParallel is read from app settings once, when the class is initialised; "0" or
                // a missing setting selects plain LINQ, and any other value switches filtering and
                // grouping to PLINQ.
                if (IsParallel == "0")
                {
                    table = table.Where(ORMCommon.DynamicExp(Fillter).Compile());
                }
                else
                {
                    table = table.AsParallel().Where(ORMCommon.DynamicExp(Fillter).Compile());
                }
            }
            #endregion
            #region 分组表达式
            if (Groupping != null)
            {
                // Rows are grouped by the "|"-joined values of Groupping.Keys, as built by
                // GetGroupKey.
                Func<Dictionary<String, object>, String> func = o=>DynamicOLAP.GetGroupKey(Groupping.Keys, o);

                if (IsParallel == "0")
                {
                    // A null table that reaches this point without a filter is rejected here.
                    Validation.Validation.CheckExp(table == null, "分析数据为空！");
                    table = table.GroupBy(func).Select(r =>
                    {
                        var item = new Dictionary<string, object>();
                        DynamicOLAP.CutGroupKey(r.FirstOrDefault(), ref item, Groupping.Keys);
                        // isGetResult true treats the input as already aggregated: a Count measure
                        // sums the stored counts instead of counting rows, so rows with counts 3
                        // and 4 give 7, not 2.
                        DynamicOLAP.GetValues(Groupping.Summary, r, ref item, true);
                        if (GroupAct != null)
                        {
                            // GroupAct can add or change fields on each grouped row; it runs
                            // lazily and, in the PLINQ branch, possibly on several threads at
                            // once.
                            GroupAct(item);
                        }
                        return item;
                    });
                }
                else
                {
                    Validation.Validation.CheckExp(table == null, "分析数据为空！");
                    // PLINQ does not preserve input order here, so without Sorting the grouped
                    // rows come back in an unspecified order.
                    table = table.AsParallel().GroupBy(func).Select(r =>
                    {
                        var item = new Dictionary<string, object>();
                        DynamicOLAP.CutGroupKey(r.FirstOrDefault(), ref item, Groupping.Keys);
                        DynamicOLAP.GetValues(Groupping.Summary, r, ref item, true);
                        if (GroupAct != null)
                        {
                            GroupAct(item);
                        }
                        return item;
                    });
                }
               
            }
            #endregion

            #region 排序表达式

            // The first sort field uses OrderBy and later ones ThenBy, so earlier entries take
            // precedence. field is declared inside the loop so each deferred key selector keeps
            // its own name. Values are compared as objects with the default comparer, so a column
            // must hold mutually comparable values, and a missing key throws when sorting runs.
            if (Sorting != null)
            {
                IOrderedEnumerable<Dictionary<string, object>> ordered = null;
                for (int i = 0; i < Sorting.Count; i++)
                {
                    var field = Sorting[i].Field;
                    if (i == 0)
                    {
                        if (Sorting[i].SortDirection == Direction.asc)
                        {
                            ordered = table.OrderBy(o => o[field]);
                        }
                        else
                        {
                            ordered = table.OrderByDescending(o => o[field]);
                        }
                    }
                    else
                    {
                        if (Sorting[i].SortDirection == Direction.asc)
                        {
                            ordered = ordered.ThenBy(o => o[field]);
                        }
                        else
                        {
                            ordered = ordered.ThenByDescending(o => o[field]);
                        }
                    }
                }
                // An empty Sorting list leaves ordered null and the table unsorted.
                if (ordered != null)
                {
                    table = ordered;
                }
            }
            #endregion

            if (Paging != null)
            {
                //只执行一次查询，计数与分页基于同一结果
                table = table.ToList();
                // Materialising first means the count and the page come from the same filtered,
                // grouped and sorted sequence instead of running it twice.
                var count = table.Count();
                Paging.RecordCount = count;
                // Ceiling division: 25 rows with PageSize 10 give PageCount 3. A PageSize of 0
                // throws DivideByZeroException.
                Paging.PageCount = (count + Paging.PageSize - 1) / Paging.PageSize;
                // PageIndex is zero-based: PageIndex 2 with PageSize 10 skips 20 rows and returns
                // the last 5 of 25.
                table = table.Skip(Paging.PageSize * Paging.PageIndex).Take(Paging.PageSize).ToList();
            }

            return table.ToList();
        }


        /// <summary>
        /// 获取键值
        /// </summary>
        /// <param name="fields"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static String GetGroupKey(List<string> fields, Dictionary<string, object> obj)
        {
            // For example, fields [A, B] over values 1 and "x" give "1|x|"; a null value
            // contributes an empty segment, and a missing field throws KeyNotFoundException.
            String groupkey = "";
            fields.ForEach(o =>
            {
                groupkey += obj[o] + "|";
            });

            return groupkey;
        }

        /// <summary>
        /// 获取维键值
        /// </summary>
        /// <param name="Dimension"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static String GetDynamicGroupKey(List<BI_Dimension> Dimension, Dictionary<string, object> obj)
        {
            // Builds a key from BI_Dimension definitions rather than plain field names: plain
            // dimensions use the raw value of EB_FIELD, and range dimensions use the description
            // of the first bucket whose GetFun predicate accepts the row.
            String groupkey = "";
            Dimension.ForEach(o =>
            {
                if (o.division == null)
                {
                    groupkey += obj[o.EB_FIELD] + "|";
                }
                else
                {
                    var dm = o.division.Where(p => p.GetFun().Invoke(obj)).FirstOrDefault();
                    // When no bucket matches, nothing is appended for that dimension, not even the
                    // separator.
                    if (dm != null)
                    {
                        groupkey += dm.EB_DESC + "|";
                    }
                }
            });

            return groupkey;
        }

        /// <summary>
        /// 合并维度
        /// 比如：某一数据结构如下
        /// {地区：ab,分公司：bc，sdfd：adsf，adsf：sf}
        /// 我们需要合并 地区和分公司 形成新的数据结构
        /// {地区：ab,分公司：bc}
        /// </summary>
        public static void CutGroupKey(Dictionary<string, object> firstobj, ref Dictionary<string, object> obj, List<string> keys,List<BI_Division> dv_li = null)
        {
            // Every row in a group shares the key values, so copying them from the first row is
            // enough. A key listed twice makes Dictionary.Add throw.
            foreach (var item in keys)
            {
                obj.Add(item, firstobj[item]);
            }
        }

        //根据聚合类型，计算量度值
        private static void GetValues(IList<BI_Measure> ms, IGrouping<string, Dictionary<string, object>> data, ref Dictionary<string, object> obj, Boolean isGetResult = false)
        {
            // Each measure is aggregated from values stored under EB_MEASURE_ID, not EB_FIELD,
            // because the inputs are either rows reshaped by CalculateCube or existing cube rows.
            foreach (var m in ms)
            {
                // isGetResult false means raw rows, so Count is the number of rows in the group.
                // Other measures convert each value with Convert.ToDecimal, which turns null into
                // 0 and throws for DBNull or non-numeric text.
                if (!isGetResult)
                {
                    //设置量度结果集
                    switch (m.EB_AG_TYPE)
                    {
                        // An aggregation type outside these cases adds no entry for that measure.
                        case Aggregation.t_Sum:
                            obj.Add(m.EB_MEASURE_ID, data.Sum(o => Convert.ToDecimal(o[m.EB_MEASURE_ID])));
                            break;
                        case Aggregation.t_Count:
                            obj.Add(m.EB_MEASURE_ID, data.Count());
                            break;
                        case Aggregation.t_Avg:
                            obj.Add(m.EB_MEASURE_ID, data.Average(o => Convert.ToDecimal(o[m.EB_MEASURE_ID])));
                            break;
                        case Aggregation.t_Max:
                            obj.Add(m.EB_MEASURE_ID, data.Max(o => Convert.ToDecimal(o[m.EB_MEASURE_ID])));
                            break;
                        case Aggregation.t_Min:
                            obj.Add(m.EB_MEASURE_ID, data.Min(o => Convert.ToDecimal(o[m.EB_MEASURE_ID])));
                            break;
                    }
                }
                else {
                    //设置count结果集
                    switch (m.EB_AG_TYPE)
                    {
                        case Aggregation.t_Sum:
                            obj.Add(m.EB_MEASURE_ID, data.Sum(o => Convert.ToDecimal(o[m.EB_MEASURE_ID])));
                            break;
                        case Aggregation.t_Count:
                            // Summed counts are converted to Int64 so that rolled-up counts stay
                            // integers.
                            obj.Add(m.EB_MEASURE_ID, Convert.ToInt64(data.Sum(o => Convert.ToDecimal(o[m.EB_MEASURE_ID]))));
                            break;
                        case Aggregation.t_Avg:
                            obj.Add(m.EB_MEASURE_ID, data.Average(o => Convert.ToDecimal(o[m.EB_MEASURE_ID])));
                            break;
                        case Aggregation.t_Max:
                            obj.Add(m.EB_MEASURE_ID, data.Max(o => Convert.ToDecimal(o[m.EB_MEASURE_ID])));
                            break;
                        case Aggregation.t_Min:
                            obj.Add(m.EB_MEASURE_ID, data.Min(o => Convert.ToDecimal(o[m.EB_MEASURE_ID])));
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// 多维表导出
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string JSrender(List<Dictionary<string, object>> data, List<BI_Dimension> dim, List<BI_Measure> mea = null)
        {
            // The first row fixes the column order and captions for the whole export, so every row
            // is expected to share its keys and key order.
            Dictionary<string, object> one = data.FirstOrDefault();
            Validation.Validation.CheckExp(one == null, "结果中没有任何数据！");
            var headid = new List<Dictionary<String, object>>();
            List<object> head = new List<object>();

            foreach (var item in one)
            {
                string fill = item.Key;
                // A key that matches a dimension id gets a header entry mapping the id to its
                // description, and its caption becomes that description.
                var ddim = dim.Where(o => o.EB_DIMENSION_ID == item.Key).FirstOrDefault();
                if (ddim != null)
                {
                    Dictionary<String, object> dic = new Dictionary<string, object>();
                    dic.Add(ddim.EB_DIMENSION_ID, ddim.EB_DESC);
                    headid.Add(dic);

                    //标签导出
                    if (ddim.EB_MUT_DIMENSION_DATA != null)
                    {
                        // Tag headers come from the first tag row's keys other than EB_PK,
                        // EB_FROM, EB_TO and EB_DESCI, each added as a header entry mapping the
                        // key to itself.
                        var tags = ddim.EB_MUT_DIMENSION_DATA.FirstOrDefault().Where(x => !new string[] { "EB_PK", "EB_FROM", "EB_TO", "EB_DESCI" }.Contains(x.Key)).ToList();
                        tags.ForEach(n => {
                            Dictionary<String, object> tagdic = new Dictionary<string, object>();
                            tagdic.Add(n.Key, n.Key);
                            headid.Add(tagdic);
                        });
                    }

                    fill = ddim.EB_DESC;
                }
                else if (mea != null)
                {
                    // Measure columns only get their description as caption when mea is passed;
                    // otherwise the raw key is used. Measures never get a header entry.
                    var mmea = mea.Where(o => o.EB_MEASURE_ID == item.Key).FirstOrDefault();
                    if (mmea != null)
                    {
                        fill = mmea.EB_DESC;
                    }
                }

                head.Add(fill);
            }

            List<List<object>> output = new List<List<object>>();
            output.Add(head);

            // Each data row becomes a list of values in the row's own key order.
            data.ForEach(o => {
                List<object> item = new List<object>();

                foreach (var obj in o)
                {
                    item.Add(obj.Value);
                }

                output.Add(item);
            });

            var renderdata = new
            {
                header = headid,
                data = output
            };
            // Serialised as {header, data}, where data[0] holds the captions.
            return EB_CORE.Transform.Transform.ObjectToJsonString(renderdata);
        }

        #region 数据立方体导出包
        /// <summary>
        /// 单/多导出
        /// </summary>
        /// <param name="CubeID"></param>
        /// <returns></returns>
        public static cube_imp_obj CubeExport(List<string> CubeID)
        {

            using (DataAccess ds = new DataAccess())
            {
                // Cube rows are selected without EB_DATA, EB_LINK_DATA or EB_CAL_ONCE, so the
                // package carries configuration only, never calculated data.
                var cube = EB_CORE.Transform.Transform.ToList<EB_BI_CUBE_BASE>
                    (ds.GetTable("select EB_CUBE_ID,EB_SQL,EB_DESC,EB_ISMEMORY,EB_ISSIMPLE,EB_PK,EB_TAG_SQL,EB_CREATEBY,EB_CREATE_DATETIME,EB_LASTMODIFY_DATETIME,EB_LASTMODIFYBY,EB_CYCLE,EB_CYCLE_VECTOR from EB_BI_CUBE where EB_CUBE_ID in " + SqlParse.SqlParse.ToInSql(CubeID)));
                var dim = EB_CORE.Transform.Transform.ToList<EB_BI_DIMENSION_BASE>(ds.GetTable("select * from EB_BI_DIMENSION where EB_CUBE_ID in " + SqlParse.SqlParse.ToInSql(CubeID)));
                var mea = EB_CORE.Transform.Transform.ToList<EB_BI_MEASURE_BASE>(ds.GetTable("select * from EB_BI_MEASURE where EB_CUBE_ID in " + SqlParse.SqlParse.ToInSql(CubeID)));
                var link = EB_CORE.Transform.Transform.ToList<EB_BI_LINK>(ds.GetTable("select * from EB_BI_LINK where EB_CUBE_ID in " + SqlParse.SqlParse.ToInSql(CubeID)));
                return new cube_imp_obj()
                {
                    cube = cube,
                    dim = dim,
                    mea = mea,
                    link = link
                };
            }

        }

        /// <summary>
        /// 导入
        /// </summary>
        /// <param name="CubeData"></param>
        public static void CubeImport(cube_imp_obj CubeData)
        {
            using (DataAccess ds = new DataAccess())
            {
                // All statements are collected here and submitted together by the single
                // TransRunQuery call at the end.
                List<TransParams> trs_li = new List<TransParams>();

                CubeData.cube.ForEach(o =>
                {
                    // Each imported cube first has its existing cube, dimension, measure and link
                    // rows deleted, so re-importing replaces them rather than duplicating them.
                    // Dimension, measure and link rows are inserted as given; rows for a cube id
                    // missing from CubeData.cube are added without any delete.
                    trs_li.Add(new TransParams("delete from EB_BI_CUBE where EB_CUBE_ID = " + SqlParse.SqlParse.ToText(o.EB_CUBE_ID)));
                    trs_li.Add(new TransParams("delete from EB_BI_DIMENSION where EB_CUBE_ID = " + SqlParse.SqlParse.ToText(o.EB_CUBE_ID)));
                    trs_li.Add(new TransParams("delete from EB_BI_MEASURE where EB_CUBE_ID = " + SqlParse.SqlParse.ToText(o.EB_CUBE_ID)));
                    trs_li.Add(new TransParams("delete from EB_BI_LINK where EB_CUBE_ID = " + SqlParse.SqlParse.ToText(o.EB_CUBE_ID)));

                    var para_cube = new List<dsParams>();
                    para_cube.Add(new dsParams("EB_CUBE_ID", o.EB_CUBE_ID));
                    para_cube.Add(new dsParams("EB_SQL", o.EB_SQL));
                    para_cube.Add(new dsParams("EB_DESC", o.EB_DESC));
                    para_cube.Add(new dsParams("EB_ISMEMORY", o.EB_ISMEMORY));
                    para_cube.Add(new dsParams("EB_ISSIMPLE", o.EB_ISSIMPLE));
                    para_cube.Add(new dsParams("EB_PK", o.EB_PK));
                    para_cube.Add(new dsParams("EB_TAG_SQL", o.EB_TAG_SQL));
                    para_cube.Add(new dsParams("EB_CYCLE", o.EB_CYCLE));
                    para_cube.Add(new dsParams("EB_CYCLE_VECTOR", o.EB_CYCLE_VECTOR));
                    // The ? placeholders are positional, so the order in which parameters are
                    // added must match the column list.
                    trs_li.Add(new TransParams("insert into EB_BI_CUBE(EB_CUBE_ID,EB_SQL,EB_DESC,EB_ISMEMORY,EB_ISSIMPLE,EB_PK,EB_TAG_SQL,EB_CYCLE,EB_CYCLE_VECTOR)values(?,?,?,?,?,?,?,?,?)",param: para_cube));
                });

                CubeData.dim.ForEach(o =>
                {
                    var para_cube = new List<dsParams>();
                    para_cube.Add(new dsParams("EB_DIMENSION_ID", o.EB_DIMENSION_ID));
                    para_cube.Add(new dsParams("EB_FIELD", o.EB_FIELD));
                    para_cube.Add(new dsParams("EB_DESC", o.EB_DESC));
                    para_cube.Add(new dsParams("EB_CUBE_ID", o.EB_CUBE_ID));
                    para_cube.Add(new dsParams("EB_DIMENSION_SQL", o.EB_DIMENSION_SQL));
                    para_cube.Add(new dsParams("EB_SPECIAL", o.EB_SPECIAL));
                    trs_li.Add(new TransParams("insert into EB_BI_DIMENSION(EB_DIMENSION_ID,EB_FIELD,EB_DESC,EB_CUBE_ID,EB_DIMENSION_SQL,EB_SPECIAL)values(?,?,?,?,?,?)", param: para_cube));
                });
                    
                CubeData.mea.ForEach(o => {
                    var para_cube = new List<dsParams>();
                    para_cube.Add(new dsParams("EB_CUBE_ID", o.EB_CUBE_ID));
                    para_cube.Add(new dsParams("EB_MEASURE_ID", o.EB_MEASURE_ID));
                    para_cube.Add(new dsParams("EB_FIELD", o.EB_FIELD));
                    para_cube.Add(new dsParams("EB_DESC", o.EB_DESC));
                    para_cube.Add(new dsParams("EB_AG_TYPE", o.EB_AG_TYPE));
                    trs_li.Add(new TransParams("insert into EB_BI_MEASURE(EB_CUBE_ID,EB_MEASURE_ID,EB_FIELD,EB_DESC,EB_AG_TYPE)values(?,?,?,?,?)", param: para_cube));
                });
                    
                CubeData.link.ForEach(o =>
                {
                    var para_cube = new List<dsParams>();
                    para_cube.Add(new dsParams("EB_CUBE_ID", o.EB_CUBE_ID));
                    para_cube.Add(new dsParams("EB_LINK_SQL", o.EB_LINK_SQL));
                    para_cube.Add(new dsParams("EB_FK", o.EB_FK));
                    para_cube.Add(new dsParams("EB_DESC", o.EB_DESC));
                    para_cube.Add(new dsParams("EB_LINK_JSON", o.EB_LINK_JSON));
                    trs_li.Add(new TransParams("insert into EB_BI_LINK(EB_CUBE_ID,EB_LINK_SQL,EB_FK,EB_DESC,EB_LINK_JSON)values(?,?,?,?,?)", param: para_cube));
                });

                ds.TransRunQuery(trs_li);
                
            }
        }
        #endregion

        #region 分析函数
        /// <summary>
        /// 加权平均停留时间（现版本未在持续使用的客户忠诚度系数）
        /// </summary>
        /// <param name="IG"></param>
        /// <returns>客户忠诚度系数</returns>
        public static double WMLE(IGrouping<string, Dictionary<string, object>> IG, DateTime from, DateTime to)
        {
            //取不重复的交易时间
            var dtlist = IG.Select(o => Convert.ToDateTime(o["XF_TXDATETIME"])).GroupBy(o=>o).
                        Select(r=>r.Key).OrderBy(o=>o).ToList();
            //最后一次交易时间
            DateTime last = from;

            // Intervals run from `from` to the first distinct transaction date, then between
            // dates, then from the last date to `to`; the k-th interval is weighted by k. For
            // example, from day 0, dates day 30 and 35, to day 40: intervals 30, 5, 5;
            // weightedDays 30+10+15=55, totalDays 40, times 6, id 3; result round(40/3 − 55/6) =
            // 4.17.
            double weightedDays = 0;//时间差乘积和
            double totalDays = 0;//时间查和

            int id = 1;
            int times = 0;
            foreach(var item in dtlist)
            {
                // TimeSpan.Days keeps only whole days, so sub-day gaps count as 0; a date before
                // `from` gives a negative interval.
                weightedDays += (item - last).Days * id;
                totalDays += (item - last).Days;
                times += id;
                id++;
                last = item;
            }

            // The closing interval up to `to` gets the next weight, so an empty group gives
            // weighted = total = to − from, times 1, id 1, and a result of 0.
            weightedDays += (to - last).Days * id;
            totalDays += (to - last).Days;
            times += id;
            //加权平均停留时间 - 依据日期差的权重*时间间隔的差值 / 消费次数
            double first = weightedDays / times;
            // second is the plain mean interval over id intervals; first divides by the sum of the
            // weights, so later intervals count more in it.
            double second = totalDays / id;
            return Math.Round(second - first, 2);
        }
        #endregion
    }

}
