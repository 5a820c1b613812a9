using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using EB_CORE;
using EB_CORE.Transform;
using Newtonsoft.Json;
using System.Dynamic;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Web;

namespace MibeLix
{
    public class SimpleBI
    {
        /// <summary>
        /// 触发flag=1 执行 simpledata计算
        /// </summary>
        /// <param name="func">当code为自定义simpledata时，触发的方法</param>
        public static void CalSimpleData(DataAccess ds, Func<string, object> func = null)
        {
            // Every row in EB_BI_SIMPLEDATA is loaded on each run. Only these five columns are
            // read, and their names match the properties of EB_BI_SIMPLEDATA. EB_DATA is only
            // written, never read here.
            var simpleData = ds.GetTable("select EB_SIMPLEDATA_CODE,EB_CYCLE,EB_CYCLE_VECTOR,EB_CAL_ONCE,EB_SQL from EB_BI_SIMPLEDATA").ToList<EB_BI_SIMPLEDATA>();

            var dueData = simpleData.Where(o =>
            {
                // A row with EB_CAL_ONCE = 0 is due no matter what its cycle says. Because the
                // update below always sets EB_CAL_ONCE to 1, resetting a row to 0 forces exactly
                // one extra calculation on the next run.
                if (o.EB_CAL_ONCE == 0)
                {
                    return true;
                }

                // Rows already calculated at least once are due only when NightJobCycle returns
                // true for their cycle settings.
                return common.NightJobCycle(o.EB_CYCLE, o.EB_CYCLE_VECTOR, o.EB_CAL_ONCE) ? true : false;
            }).ToList();

            // Rows are processed one at a time, and each one is written straight away. If func,
            // the SQL or the update throws, the remaining rows are skipped, while rows written
            // earlier keep their new data.
            dueData.ForEach(o =>
            {
                // If func returns null and EB_SQL is empty, or there is no func and EB_SQL is
                // empty, an empty string is written over any earlier EB_DATA.
                string jsondata = "";
                if (func != null)
                {
                    // The callback is tried first for every code. A null result means it does not
                    // handle that code, so the row falls back to its EB_SQL.
                    dynamic result = func(o.EB_SIMPLEDATA_CODE);
                    if (result == null)
                    {
                        if (!string.IsNullOrEmpty(o.EB_SQL))
                        {
                            // The whole result table of the row's own SQL is stored as JSON. For
                            // example, two result rows become a JSON array of two objects.
                            jsondata = ds.GetTable(o.EB_SQL).ObjectToJsonString();
                        }
                    }
                    else
                    {
                        jsondata = Transform.ObjectToJsonString(result);
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(o.EB_SQL))
                    {
                        jsondata = ds.GetTable(o.EB_SQL).ObjectToJsonString();
                    }
                }

                // The placeholders are positional, so the parameter list must keep EB_DATA first
                // and the code second. Setting EB_CAL_ONCE = 1 here is what moves the row from the
                // always-due branch onto its cycle.
                ds.RunQuery("update EB_BI_SIMPLEDATA set EB_DATA = ?,EB_CAL_ONCE = 1 where EB_SIMPLEDATA_CODE = ?", new List<dsParams> {new dsParams("EB_DATA", jsondata), new dsParams("EB_SIMPLEDATA_CODE", o.EB_SIMPLEDATA_CODE)});
            });
        }
    }

    public class EB_BI_ACTION
    {
        /// <summary>
        /// 函数ID
        /// </summary>
        public string EB_ACTION_ID { get; set; }
        
        /// <summary>
        /// 函数描述
        /// </summary>
        public string EB_ACTION_DESCI { get; set; }
        
        /// <summary>
        /// 函数类型
        /// 	01 数据库
        /// 		02：QDP
        /// </summary>
        public string EB_ACTION_TYPE { get; set; }
        
        /// <summary>
        /// 01：SQL
        /// 		02：LIST
        /// </summary>
        public string EB_DATA_SOURCE_TYPE { get; set; }
        
        public string EB_DATA_SQL { get; set; }
        
        public string EB_DATA_LIST { get; set; }
    }

    /// <summary>
    /// Row shape read by CalSimpleData. EB_CYCLE_VECTOR and EB_CAL_ONCE are ints, so those columns
    /// must hold numeric values.
    /// </summary>
    public class EB_BI_SIMPLEDATA
    {
        /// <summary>
        /// BI数据编码
        /// </summary>
        public string EB_SIMPLEDATA_CODE { get; set; }
        
        /// <summary>
        /// BI周期类型
        /// </summary>
        public string EB_CYCLE { get; set; }
        
        /// <summary>
        /// BI周期
        /// </summary>
        public int EB_CYCLE_VECTOR { get; set; }
        
        /// <summary>
        /// 执行一次
        /// </summary>
        public int EB_CAL_ONCE { get; set; }

        /// <summary>
        /// sql
        /// </summary>
        public string EB_SQL { get; set; }
    }

    #region TAG

    /// <summary>
    /// TAB 基础模型
    /// </summary>
    public class TagDimension
    {
        /// <summary>
        /// 维度类型
        /// </summary>
        public string EB_TAGTYPE { get; set; }
        
        /// <summary>
        /// 维度编码
        /// </summary>
        public string EB_TAGKEY { get; set; }
        
        /// <summary>
        /// 维度描述
        /// </summary>
        public string EB_TAGDESC { get; set; }
        
        /// <summary>
        /// VIEW
        /// </summary>
        public string EB_TAGVIEW { get; set; }
        
        /// <summary>
        /// VIEW主键
        /// </summary>
        public string EB_TAGVIEW_PK { get; set; }
        
        /// <summary>
        /// 周期类型
        /// </summary>
        public string EB_TAG_CYCLE { get; set; }
        
        /// <summary>
        /// 周期
        /// </summary>
        public int EB_TAG_CYCLE_VECTOR { get; set; }
        
        /// <summary>
        /// 目标表名
        /// </summary>
        public string EB_INTOTABLE { get; set; }
        
        /// <summary>
        /// 目标字段名
        /// </summary>
        public string EB_INTOFIELD { get; set; }
        
        /// <summary>
        /// 目标数据行主键
        /// </summary>
        public string EB_INTOKEY { get; set; }
        
        /// <summary>
        /// 热加载
        /// </summary>
        public int EB_CAL_ONCE { get; set; }

        /// <summary>
        /// 标签值分组
        /// </summary>
        public List<IGrouping<string, Dictionary<string, object>>> IG { get; set; }

        /// <summary>
        /// 标签新引用的值列表
        /// </summary>
        public List<TagDimensionValue> TDvalues { get; set; }
    }

    /// <summary>
    /// Tag取值方式 1
    /// </summary>
    public class TagTable
    {
        /// <summary>
        /// tag编码
        /// </summary>
        public string EB_TAGID { get; set; }
        
        /// <summary>
        /// tag的描述
        /// </summary>
        public string EB_TAGDESC { get; set; }
        
        /// <summary>
        /// 关联表名
        /// </summary>
        public string EB_TABLE { get; set; }
        
        /// <summary>
        /// 表的主键
        /// </summary>
        public string EB_PK_FIELD { get; set; }
        
        /// <summary>
        /// tag值的view，优先于【EB_TABLE】表
        /// </summary>
        public string EB_TAGVIEW { get; set; }

        /// <summary>
        /// 标签新引用的值列表
        /// </summary>
        public List<TagTableValue> TDvalues { get; set; }
    }

    /// <summary>
    /// Tag取值方式 2
    /// </summary>
    public class TagTableValue
    {
        /// <summary>
        /// tag编码
        /// </summary>
        public string EB_TAGID { get; set; }
        
        /// <summary>
        /// 表字段
        /// </summary>
        public string EB_VALUE_FIELD { get; set; }
        
        /// <summary>
        /// 值
        /// </summary>
        public string EB_VALUE { get; set; }
        
        /// <summary>
        /// 值的描述
        /// </summary>
        public string EB_VALUEDESC { get; set; }
        
        /// <summary>
        /// 值的条件
        /// </summary>
        public string EB_VALUECLAUSE { get; set; }
    }

    /// <summary>
    /// 2：二级维度：维度组
    /// </summary>
    public class TagDimensionValue
    {
        /// <summary>
        /// 维度类型
        /// </summary>
        public string EB_TAGTYPE { get; set; }
        
        /// <summary>
        /// 维度编码
        /// </summary>
        public string EB_TAGKEY { get; set; }
        
        /// <summary>
        /// 维度的value
        /// </summary>
        public string EB_VALUEKEY { get; set; }
        
        /// <summary>
        /// key值描述
        /// </summary>
        public string EB_VALUEDESC { get; set; }
        
        /// <summary>
        /// key值的条件
        /// </summary>
        public string EB_VALUECLAUSE { get; set; }
    }

    /// <summary>
    /// tag 定制信息
    /// </summary>
    public class tag_imp_obj
    {
        /// <summary>
        /// tag集合
        /// </summary>
        public List<EB_TAG_DIMENSION_BASE> tag { get; set; }
        
        /// <summary>
        /// tag值集合
        /// </summary>
        public List<EB_TAG_DIMENSION_VALUE_BASE> tagvalue { get; set; }
    }

    /// <summary>
    /// EB_TAG_DIMENSION_BASE
    /// </summary>
    public class EB_TAG_DIMENSION_BASE
    {
        /// <summary>
        /// 维度类型
        /// </summary>
        public string EB_TAGTYPE { get; set; }
        
        /// <summary>
        /// 维度编码
        /// </summary>
        public string EB_TAGKEY { get; set; }
        
        /// <summary>
        /// 维度描述
        /// </summary>
        public string EB_TAGDESC { get; set; }
        
        /// <summary>
        /// 维度值的view
        /// </summary>
        public string EB_TAGVIEW { get; set; }
        
        /// <summary>
        /// 视图主字段
        /// </summary>
        public string EB_TAGVIEW_PK { get; set; }
        
        /// <summary>
        /// 创建者
        /// </summary>
        public string EB_CREATEBY { get; set; }
        
        /// <summary>
        /// 修改者
        /// </summary>
        public string EB_LASTMODIFYBY { get; set; }
        
        /// <summary>
        /// 计算周期
        /// </summary>
        public string EB_TAG_CYCLE { get; set; }
        
        /// <summary>
        /// 计算周期向量
        /// </summary>
        public int EB_TAG_CYCLE_VECTOR { get; set; }
        
        /// <summary>
        /// 目标表
        /// </summary>
        public string EB_INTOTABLE { get; set; }
        
        /// <summary>
        /// 目标表的字段
        /// </summary>
        public string EB_INTOFIELD { get; set; }
        
        /// <summary>
        /// 目标主键
        /// </summary>
        public string EB_INTOKEY { get; set; }
        
        /// <summary>
        /// 执行一次
        /// </summary>
        public int EB_CAL_ONCE { get; set; }
    }

    /// <summary>
    /// EB_TAG_DIMENSION_VALUE_BASE
    /// </summary>
    public class EB_TAG_DIMENSION_VALUE_BASE
    {
        /// <summary>
        /// 维度类型
        /// </summary>
        public string EB_TAGTYPE { get; set; }
        
        /// <summary>
        /// 维度编码
        /// </summary>
        public string EB_TAGKEY { get; set; }
        
        /// <summary>
        /// 维度的value
        /// </summary>
        public string EB_VALUEKEY { get; set; }
        
        /// <summary>
        /// value值描述
        /// </summary>
        public string EB_VALUEDESC { get; set; }
        
        /// <summary>
        /// value值的条件
        /// </summary>
        public string EB_VALUECLAUSE { get; set; }
        
        /// <summary>
        /// 创建者
        /// </summary>
        public string EB_CREATEBY { get; set; }
        
        /// <summary>
        /// 修改者
        /// </summary>
        public string EB_LASTMODIFYBY { get; set; }
    }

    #endregion
}
