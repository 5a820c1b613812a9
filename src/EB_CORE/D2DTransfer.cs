/*
 * Writes a batch of dictionary rows into the table named by Table as one transaction. Transfer
 * reads the target's column names and, unless keys are given, its primary-key columns. For each
 * row it queues a keyed delete, an insert of the matching columns, and any statements the after
 * callback returns. Nothing runs until the whole queue reaches TransRunQuery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EB_CORE;

namespace MibeLix
{
    /// <summary>
    /// 一行数据中的一个字段
    /// </summary>
    public class tablefield
    {
        public string COLUMN_NAME { get; set; }
        public string VALUE { get; set; }
    }

    /// <summary>
    /// 把下载的数据行写入本地表：同主键的行先删后插，逐行附加回调给出的语句，整体在一个事务中
    /// </summary>
    public class D2DTransfer
    {
        /// <summary>
        /// 目标表
        /// </summary>
        public string Table { get; set; }

        /// <param name="rows">数据行</param>
        /// <param name="ds">目标库</param>
        /// <param name="keys">判断同一行的字段，null取目标表的主键</param>
        /// <param name="before">不使用（调用方传null）</param>
        /// <param name="after">每行写入后执行的语句</param>
        public void Transfer(List<Dictionary<string, object>> rows, DataAccess ds, List<string> keys = null, Func<List<tablefield>, List<TransParams>> before = null, Func<List<tablefield>, List<TransParams>> after = null)
        {
            // An empty column list means the table was not found; the check waits until after the
            // key lookup.
            var columns = ds.GetDynamicList(SqlParse.SqlParse.GetTableInfoByName_s(ds, Table)).Select(o => o["COLUMN_NAME"].ToString()).ToList();
            // The column name is taken as the last value of each primary-key metadata row.
            keys = keys ?? ds.GetDynamicList(SqlParse.SqlParse.GetPKByTable(ds, Table)).Select(o => o.Values.Last().ToString()).ToList();
            EX.Error(columns.Count == 0, "目标表不存在：" + Table);
            var trans = new List<TransParams>();
            foreach (var row in rows)
            {
                // Row keys are matched to columns case-insensitively but keep the table's
                // spelling, and row keys with no column are dropped. For example, {code:'P1',
                // extra:1} against CODE, NAME yields {CODE:'P1'}.
                var values = columns.Where(c => row.Keys.Any(k => k.Equals(c, StringComparison.OrdinalIgnoreCase)))
                    .ToDictionary(c => c, c => row.First(k => k.Key.Equals(c, StringComparison.OrdinalIgnoreCase)).Value);
                var fields = values.Select(o => new tablefield { COLUMN_NAME = o.Key, VALUE = o.Value == null ? null : Convert.ToString(o.Value) }).ToList();
                if (keys.Count > 0)
                {
                    // A key column absent from the row binds null, because FirstOrDefault returns
                    // an empty pair.
                    trans.Add(new TransParams("delete from " + Table + " where " + string.Join(" and ", keys.Select(k => k + " = ?")),
                        keys.Select(k => new dsParams(k, values.FirstOrDefault(v => v.Key.Equals(k, StringComparison.OrdinalIgnoreCase)).Value)).ToList()));
                }
                trans.Add(new TransParams("insert into " + Table + "(" + string.Join(",", values.Keys) + ")values(" + string.Join(",", values.Keys.Select(o => "?")) + ")",
                    values.Select(o => new dsParams(o.Key, o.Value)).ToList()));
                if (after != null)
                {
                    // The callback sees the row's values as strings, and its statements run right
                    // after that row's insert in the same transaction.
                    trans.AddRange(after(fields));
                }
            }
            ds.TransRunQuery(trans);
        }
    }
}
