/*
 * Defines the condition, paging and sorting models, plus ORMCommon, which turns a list of
 * conditions into a filter expression over dictionary rows or DataRows, or into a SQL where
 * clause. Conditions combine left to right: each one after the first joins the result so far with
 * its Logic. A SubCon group joins with toParentLogic instead, and is built recursively so that it
 * joins as one unit. At run time the expressions call TestRow or TestDataRow for each condition,
 * and both go through Test and Compare. The SQL path writes every value into the text as a literal
 * rather than binding parameters. Values may be JSON tokens, plain CLR values or DBNull, and Plain
 * normalizes them first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using EB_CORE;
using MibeLix.SqlParse;
using Newtonsoft.Json.Linq;

namespace EB_CORE
{
    /// <summary>
    /// 条件值的类型（同一含义的其他名称为别名）
    /// </summary>
    public enum MType
    {
        /// <summary>
        /// An alias shares the value of the first name, so MType.Int == MType.num and parsing any
        /// alias gives the same member.
        /// </summary>
        str, String = str, Text = str,
        num, Int = num,
        dec, Decimal = dec,
        date, DateTime = date, Date = date,
        boolean,
        /// <summary>
        /// 子条件组（subCondition）
        /// </summary>
        SubCon
    }

    /// <summary>
    /// 比较方式
    /// </summary>
    public enum MOperator
    {
        Equal,
        /// <summary>
        /// 在两值之间（含两端），value为两个元素
        /// </summary>
        between,
        /// <summary>
        /// 在逗号分隔的列表中
        /// </summary>
        InString,
        /// <summary>
        /// 包含value（文字）
        /// </summary>
        Include,
        /// <summary>
        /// 大于等于（区间的下界）
        /// </summary>
        GreaterOrEqual,
        /// <summary>
        /// 大于
        /// </summary>
        Greater,
        /// <summary>
        /// 小于（区间的上界）
        /// </summary>
        Less
    }

    /// <summary>
    /// 与前一个条件的连接方式
    /// </summary>
    public enum MLogic { And, Or }

    public enum Direction { asc, desc }

    /// <summary>
    /// 内存/SQL查询条件
    /// </summary>
    public class MemoryCondition
    {
        /// <summary>
        /// Used as a dictionary key or DataRow column in memory, and written as-is into SQL.
        /// </summary>
        public string Field { get; set; }
        public MOperator Operator { get; set; }
        /// <summary>
        /// A scalar for most operators. between needs an enumerable of two items, and InString
        /// needs a comma-separated string.
        /// </summary>
        public object value { get; set; }
        /// <summary>
        /// Chooses how values are compared and written as literals. str, and any member without its
        /// own case, compares as strings.
        /// </summary>
        public MType Type { get; set; }
        /// <summary>
        /// 与前一个条件的连接方式（第一个条件不用）
        /// </summary>
        public MLogic Logic { get; set; }
        /// <summary>
        /// Read only when Type is SubCon. In that case Field, Operator and value are ignored, and
        /// subCondition.toParentLogic takes the place of Logic.
        /// </summary>
        public SubCondition subCondition { get; set; }
    }

    /// <summary>
    /// 子条件组，以toParentLogic与前一个条件连接
    /// </summary>
    public class SubCondition
    {
        public MLogic toParentLogic { get; set; }
        public List<MemoryCondition> l_Condition { get; set; }
    }

    /// <summary>
    /// 分页：PageIndex从0开始，RecordCount、PageCount由查询填写
    /// </summary>
    public class MemoryPaging
    {
        public int PageSize { get; set; }
        public int PageIndex { get; set; }
        public int RecordCount { get; set; }
        public int PageCount { get; set; }
    }

    public class MemorySorting
    {
        public string Field { get; set; }
        public Direction SortDirection { get; set; }
    }

    /// <summary>
    /// 内存表：编号与取数SQL
    /// </summary>
    public class MemoryObjConfigModel
    {
        public string Code { get; set; }
        public string MainView { get; set; }
    }
}

namespace MibeLix
{
    /// <summary>
    /// 条件转为表达式或SQL
    /// </summary>
    public static class ORMCommon
    {
        /// <summary>
        /// 字典行的过滤表达式
        /// </summary>
        public static Expression<Func<Dictionary<string, object>, bool>> DynamicExp(List<MemoryCondition> list)
        {
            // Each leaf is a call to TestRow with the condition embedded as a constant. GetMethod
            // finds TestRow by name among public methods, so it must stay public and must not be
            // overloaded.
            var p = Expression.Parameter(typeof(Dictionary<string, object>), "o");
            return Expression.Lambda<Func<Dictionary<string, object>, bool>>(Build(list, c => Expression.Call(typeof(ORMCommon).GetMethod("TestRow"), p, Expression.Constant(c))), p);
        }

        /// <summary>
        /// DataRow的过滤表达式
        /// </summary>
        public static Expression<Func<DataRow, bool>> makeexp(List<MemoryCondition> list)
        {
            var p = Expression.Parameter(typeof(DataRow), "r");
            return Expression.Lambda<Func<DataRow, bool>>(Build(list, c => Expression.Call(typeof(ORMCommon).GetMethod("TestDataRow"), p, Expression.Constant(c))), p);
        }

        /// <summary>
        /// SQL条件：没有条件时为空串，否则为 " where ..."；parms得到条件部分
        /// </summary>
        public static string getwhere(List<MemoryCondition> list, ref string parms)
        {
            // A null or empty list gives parms "" and no where clause. parms receives the
            // condition text without the where keyword.
            parms = SqlOf(list ?? new List<MemoryCondition>());
            return parms == "" ? "" : " where " + parms;
        }

        /// <summary>
        /// Combines strictly left to right, with no precedence: A and B or C becomes ((A &amp;&amp;
        /// B) || C), and AndAlso and OrElse short-circuit. An empty list or empty group yields the
        /// constant true.
        /// </summary>
        static Expression Build(List<MemoryCondition> list, Func<MemoryCondition, Expression> leaf)
        {
            Expression body = null;
            foreach (var c in list ?? new List<MemoryCondition>())
            {
                var e = c.Type == MType.SubCon ? Build(c.subCondition.l_Condition, leaf) : leaf(c);
                var logic = c.Type == MType.SubCon ? c.subCondition.toParentLogic : c.Logic;
                if (body == null)
                {
                    body = e;
                }
                else
                {
                    body = logic == MLogic.Or ? Expression.OrElse(body, e) : Expression.AndAlso(body, e);
                }
            }
            return body ?? Expression.Constant(true);
        }

        static string SqlOf(List<MemoryCondition> list)
        {
            string sql = "";
            foreach (var c in list)
            {
                // A group is always parenthesized, and an empty group becomes (1 = 1) so that the
                // surrounding and/or still has an operand. Plain conditions are joined without
                // parentheses.
                string e = c.Type == MType.SubCon ? "(" + SqlOf(c.subCondition.l_Condition).IfEmpty("1 = 1") + ")" : SqlOf(c);
                var logic = c.Type == MType.SubCon ? c.subCondition.toParentLogic : c.Logic;
                if (sql != "")
                {
                    sql += logic == MLogic.Or ? " or " : " and ";
                }
                sql += e;
            }
            return sql;
        }

        /// <summary>
        /// between uses the first two items of value, and Include wraps the value in % for like.
        /// InString splits on commas without trimming, so "a, b" gives the items a and " b".
        /// </summary>
        static string SqlOf(MemoryCondition c)
        {
            switch (c.Operator)
            {
                case MOperator.between:
                    var pair = Values(c.value);
                    return c.Field + " between " + Literal(pair[0], c.Type) + " and " + Literal(pair[1], c.Type);
                case MOperator.InString:
                    return c.Field + " in " + Convert.ToString(Plain(c.value)).Split(',').ToList().ToInSql();
                case MOperator.Include:
                    return c.Field + " like " + ("%" + Plain(c.value) + "%").ToText();
            }
            return c.Field + new Dictionary<MOperator, string> { { MOperator.Equal, " = " }, { MOperator.GreaterOrEqual, " >= " }, { MOperator.Greater, " > " }, { MOperator.Less, " < " } }[c.Operator] + Literal(c.value, c.Type);
        }

        /// <summary>
        /// num and dec both pass through decimal with the invariant culture, so 1.5 is always
        /// written as 1.5 and a double 1E3 as 1000. boolean becomes 1 or 0, and date is formatted
        /// as yyyy-MM-dd HH:mm:ss before ToDateTime. A null num becomes 0, because
        /// Convert.ToDecimal(null) returns 0.
        /// </summary>
        static string Literal(object v, MType type)
        {
            v = Plain(v);
            switch (type)
            {
                case MType.num:
                case MType.dec:
                    return Convert.ToDecimal(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                case MType.date:
                    return Convert.ToDateTime(v).ToString("yyyy-MM-dd HH:mm:ss").ToDateTime();
                case MType.boolean:
                    return Convert.ToBoolean(v) ? "1" : "0";
            }
            return Convert.ToString(v).ToText();
        }

        public static bool TestRow(Dictionary<string, object> row, MemoryCondition c)
        {
            object v;
            // A missing key leaves v null, so it behaves like a null cell.
            row.TryGetValue(c.Field, out v);
            return Test(v, c);
        }

        public static bool TestDataRow(DataRow row, MemoryCondition c)
        {
            // A missing column is treated as a null cell, the same as TestRow.
            return Test(row.Table.Columns.Contains(c.Field) ? row[c.Field] : null, c);
        }

        /// <summary>
        /// Unwraps a JValue and maps DBNull to null, so later checks see a single null form. Other
        /// tokens, such as a JArray, pass through unchanged.
        /// </summary>
        static object Plain(object v)
        {
            var jv = v as JValue;
            if (jv != null)
            {
                return jv.Value;
            }
            return v == DBNull.Value ? null : v;
        }

        static List<object> Values(object v)
        {
            // After unwrapping, value must be enumerable, for example a JArray [1,5] or an
            // object[], and each item is unwrapped again. A string is enumerable too, so "15"
            // gives the characters 1 and 5.
            return ((IEnumerable)Plain(v)).Cast<object>().Select(Plain).ToList();
        }

        /// <summary>
        /// 按条件的类型比较：空值只等于空值
        /// </summary>
        static bool Test(object cell, MemoryCondition c)
        {
            cell = Plain(cell);
            switch (c.Operator)
            {
                case MOperator.between:
                    var pair = Values(c.value);
                    // Inclusive at both ends: for num with [1,5], cells 1 and 5 pass and 5.5
                    // fails. A null cell never passes.
                    return cell != null && Compare(cell, pair[0], c.Type) >= 0 && Compare(cell, pair[1], c.Type) <= 0;
                case MOperator.InString:
                    // An item must match the cell's text exactly. Value "1,2" matches cell 2, but
                    // value "1, 2" does not, because the item is " 2".
                    return cell != null && Convert.ToString(Plain(c.value)).Split(',').Contains(Convert.ToString(cell));
                case MOperator.Include:
                    return cell != null && Convert.ToString(cell).Contains(Convert.ToString(Plain(c.value)));
                case MOperator.Equal:
                    // When either side is null, both sides are compared as text, and
                    // Convert.ToString(null) is "". So a null cell matches a null value, and it
                    // also matches an empty-string value.
                    return cell == null || Plain(c.value) == null ? Convert.ToString(cell) == Convert.ToString(Plain(c.value)) : Compare(cell, c.value, c.Type) == 0;
            }
            // GreaterOrEqual, Greater and Less never match a null cell.
            if (cell == null)
            {
                return false;
            }
            int r = Compare(cell, c.value, c.Type);
            if (c.Operator == MOperator.GreaterOrEqual)
            {
                return r >= 0;
            }
            // Every operator other than GreaterOrEqual and Greater reaches this point as Less.
            return c.Operator == MOperator.Greater ? r > 0 : r < 0;
        }

        /// <summary>
        /// Test has already unwrapped a; b is unwrapped here. num compares as double and dec as
        /// decimal, so 10 is greater than 9, whereas the string fallback compares ordinally and
        /// puts "10" before "9". A failed conversion, such as "abc" as num, throws FormatException.
        /// </summary>
        static int Compare(object a, object b, MType type)
        {
            b = Plain(b);
            switch (type)
            {
                case MType.num:
                    return Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture));
                case MType.dec:
                    return Convert.ToDecimal(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(b, CultureInfo.InvariantCulture));
                case MType.date:
                    return Convert.ToDateTime(a).CompareTo(Convert.ToDateTime(b));
                case MType.boolean:
                    return Convert.ToBoolean(a).CompareTo(Convert.ToBoolean(b));
            }
            return string.CompareOrdinal(Convert.ToString(a), Convert.ToString(b));
        }
    }
}
