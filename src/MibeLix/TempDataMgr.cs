/*
 * Stages string values in EB_TEMPDATA under a key, filters another query against them, and removes
 * them again. Each method only builds SQL text or statement-parameter pairs and executes nothing.
 * The inserts from CreateKeyTrans must run before the query from SqlBindTempKey for its rows to
 * match.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using EB_CORE;

namespace MibeLix
{
    /// <summary>
    /// 附归类于绑定的临时数据的类
    /// </summary>
    public class TempDataMgr
    {
        /// <summary>
        /// 创建写入临时数据的语句参数，用于辅助需要使用临时数据进行计算（比如根据ID判断是否匹配等...）的SQL语句执行查询。
        /// 每条数据以key为键插入EB_TEMPDATA表，过期时间为当天加上expireDay天。
        /// </summary>
        /// <param name="key">临时数据对应的key</param>
        /// <param name="data">list类型的临时数据。如果data为null的话，将不会生成任何语句。</param>
        /// <param name="expireDay">期限：1~365天，超出范围时按1天处理</param>
        /// <returns>每条数据对应的插入语句和参数。如果data为null的话，将会返回一个空的list。</returns>
        public static List<TransParams> CreateKeyTrans(string key, List<string> data, int expireDay = 1)
        {
            if (expireDay < 1 || expireDay > 365)
                expireDay = 1;

            // A null list returns before the key check, so an empty key raises no error here.
            if (data == null)
                return new List<TransParams>();
            EX.Error(key.IsEmpty(), "临时数据的键不能为空");

            // The expiry expression is fixed into the SQL text, so only key and value are bound,
            // in that order.
            string sql = "insert into EB_TEMPDATA(EB_KEY,EB_DATA,EB_EXPIRE_TIME) values(?,?,"+SqlParse.SqlParse.AddDate(SqlParse.SqlParse.GetToday(),expireDay)+")";
            // Duplicate values yield duplicate inserts.
            return data.Select(p => new TransParams(sql, NH.getParam(key, p))).ToList();
        }


        /// <summary>
        /// 返回SQL绑定EB_TempData表。
        /// </summary>
        /// <param name="key"></param>
        /// <param name="sql"></param>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public static string SqlBindTempKey(string key, string sql, string columnName)
        {
            // Only the key is quote-escaped, while sql and columnName go in verbatim; columnName
            // must name a column of the inner result.
            return "select * from (" + sql + ") crmtmpdata_ where exists (select 1 from EB_TEMPDATA where EB_KEY='" + key.Replace("'", "''") + "' and EB_DATA=crmtmpdata_." + columnName + ")";
        }

        /// <summary>
        /// 根据key删除数据
        /// </summary>
        /// <param name="keys"></param>
        /// <returns></returns>
        public static List<TransParams> DeleteKeyTrans(params string[] keys)
        {
            if (keys == null || keys.Length == 0)
                return new List<TransParams>();
            string sql = "delete from EB_TEMPDATA where EB_KEY=?";
            // Each key gets its own delete statement.
            return keys.Select(p => new TransParams(sql, NH.getParam(p))).ToList();
        }
    }
}
