/*
 * Evaluates rule-based formulas against database rows. Header and detail definitions for the
 * requested IDs are loaded, and each detail is attached to its header. For each header, its
 * parameter SQL runs once after placeholder substitution. Each detail's condition filters those
 * rows in memory. For every matching row, the row's column values are written into the detail's
 * algorithm text, and the database evaluates it with "select ... from dual". Every evaluation
 * becomes one FormulaResult, in header order and then detail order.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;
using Microsoft.Web.Administration;
using System.Data;
using System.Linq;
using System.Web;
using System.Dynamic;
using MibeLix.SqlParse;

namespace MibeLix.DynamicFormula
{
    public class Formula
    {
        /// <summary>
        /// 运行公式计算，返回各结果集
        /// </summary>
        /// <param name="eb_formula_id">公式计算结果ID</param>
        /// <returns>公式计算结果集</returns>
        public static List<FormulaResult> RunFormula(List<string> eb_formula_id,DataAccess ds, Dictionary<string, string> param = null)
        {
            // Headers and details are read with the same IN list, so details arrive in one query
            // for all headers and are grouped in memory below.
            List<EB_FORMULA_H> h = EB_CORE.Transform.Transform.ToList<EB_FORMULA_H>(ds.GetTable("select * from eb_formula_h where eb_formula_id in " + SqlParse.SqlParse.ToInSql(eb_formula_id),null,null, CommandType.Text));
            List<EB_FORMULA_D> li_d = EB_CORE.Transform.Transform.ToList<EB_FORMULA_D>(ds.GetTable("select * from eb_formula_d where eb_formula_id in " + SqlParse.SqlParse.ToInSql(eb_formula_id), null, null, CommandType.Text));
            List<FormulaResult> ResultSet = new List<FormulaResult>();

            h.ForEach(o =>
            {
                // A header with no matching details gets an empty list and yields no results.
                // Details whose formula ID matches no loaded header are never used.
                o.DETIAL_LI = li_d.Where(r => r.EB_FORMULA_ID == o.EB_FORMULA_ID).ToList();
                // The EB_FORMULA_H overload needs DETIAL_LI filled, which is why it is assigned
                // first.
                ResultSet.AddRange(Formula.RunFormula(o, ds, param));
            });
            return ResultSet;
            
        }

        /// <summary>
        /// 运行公式计算，返回各结果集
        /// </summary>
        /// <param name="eb_formula_id">公式计算结果ID</param>
        /// <returns>公式计算结果集</returns>
        public static List<FormulaResult> RunFormula(string eb_formula_id, DataAccess ds, Dictionary<string, string> param = null)
        {
            // A single ID takes the same path as a one-element list.
            List<string> li = new List<string>() { eb_formula_id };
            return RunFormula(li, ds, param);
        }

        /// <summary>
        /// 运行公式计算
        /// </summary>
        /// <param name="formula_obj">公式头对象</param>
        /// <returns>公式计算结果</returns>
        public static List<FormulaResult> RunFormula(EB_FORMULA_H formula_obj, DataAccess ds, Dictionary<string, string> param = null)
        {
            List<FormulaResult> result_li = new List<FormulaResult>();

            // A null header gives an empty list, not an exception.
            if (formula_obj!=null)
            {
                // All rules of this header share one parameter table. It is queried once here, not
                // once per rule.
                DataTable params_data = ds.GetTable(ReplaceSQL(formula_obj.EB_FORMULA_SQL, param), null, null, CommandType.Text);

                // DETIAL_LI must be non-null. The list overload sets it, but direct callers of
                // this overload must set it themselves.
                formula_obj.DETIAL_LI.ForEach(o =>
                {
                    try
                    {
                        // DataTable.Select uses DataColumn expression syntax. A condition such as
                        // "A = 10" keeps only rows whose column A equals 10, and an empty or null
                        // filter keeps every row.
                        DataRow[] rs = params_data.Select(o.EB_CONDITION_EXP);

                        // One result is produced per matching row, so a rule can yield zero, one
                        // or many results.
                        for (int i = 0; i < rs.Length; i++)
                        {
                            try
                            {
                                result_li.Add(new FormulaResult
                                {
                                    EB_FORMULA_ID = o.EB_FORMULA_ID,
                                    EB_RULE_ID = o.EB_RULE_ID,
                                    DATA = ds.GetStringValue(" select " + ReplaceParam(o.EB_ALGORITHM_EXP, rs[i]) + " as result from dual", null, CommandType.Text)
                                });
                            }
                            catch (Exception ex)
                            {
                                // This exception is caught again by the outer catch below. The
                                // final message therefore carries both the condition prefix and
                                // this algorithm prefix. The first failure aborts the whole run,
                                // and results gathered so far are not returned.
                                throw new Exception("规则ID：" + o.EB_RULE_ID + "计算公式：" + o.EB_ALGORITHM_EXP + " 时异常---" + ex.Message);
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        throw new Exception("规则ID："+o.EB_RULE_ID+"执行表达式："+o.EB_CONDITION_EXP+" 时异常---" + ex.Message);
                    }
                });
            }
            return result_li;
        }

        public static void PromoFormula(DataAccess ds)
        {
            List<FormulaPromo> formula_obj= new List<FormulaPromo>();

            DataTable dt = new DataTable();
            List<PromoResult> result_li = new List<PromoResult>();

            formula_obj.ForEach(o =>
            {
                DataRow[] rs = dt.Select(o.EB_CONDITION_EXP);

                if (rs.Length > 0)
                {
                    try
                    {
                        string alg_rp = ReplaceParam(o.EB_ALGORITHM_EXP, rs[0]);
                        result_li.Add(new PromoResult
                        {
                            EB_FORMULA_ID = o.EB_FORMULA_ID,
                            EB_CONDITION_EXP = o.EB_CONDITION_EXP,
                            EB_ALGORITHM_EXP = o.EB_ALGORITHM_EXP,
                            EB_ALGORITHM_EXP_RP = alg_rp,
                            DATA = Convert.ToDecimal(ds.GetStringValue(" select " + alg_rp + " as result from dual", null, CommandType.Text))
                        });
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("规则ID：" + o.EB_FORMULA_ID + "计算公式：" + o.EB_ALGORITHM_EXP + " 时异常---" + ex.Message);
                    }
                }
            });
        }

        /// <summary>
        /// 传入单组数据进行测算
        /// </summary>
        /// <param name="param">传入单组数据</param>
        public static void Estimate(object param)
        {
            List<PromoObj> formula_obj = new List<PromoObj>();

            formula_obj.Add(test());

            formula_obj.ForEach(o =>
            {
                if (o.EB_PARAM.GetType().Name==param.GetType().Name)
                {
                    if (o.EB_CONDITION_EXP(param))
                    {
                        decimal result=o.EB_ALGORITHM_EXP(param);
                    }
                }
            });

        }

        public static PromoObj test()
        {
            PromoObj o = new PromoObj { EB_PARAM = new EB_FORMULA_H { DETIAL_LI = new List<EB_FORMULA_D>() }, EB_TRIGGER = null, EB_CONDITION_EXP = param => { string value = param; return true; }, EB_ALGORITHM_EXP = param => { DataTable dt = param; return ""; }, Action = new Func<string, DataRow, string>(ReplaceParam) };
            return o;
        }

        /// <summary>
        /// 传入数据行，取出列和列对应值替换到公式中
        /// </summary>
        /// <param name="str"></param>
        /// <param name="dr"></param>
        /// <returns></returns>
        private static string ReplaceParam(string str, DataRow dr)
        {
            //按整词一次替换：列名互相包含、值中含列名时都不会误替换
            return System.Text.RegularExpressions.Regex.Replace(str, @"\w+", m => dr.Table.Columns.Contains(m.Value) && dr.Table.Columns[m.Value].ColumnName == m.Value ? dr[m.Value].ToString() : m.Value);
        }

        /// <summary>
        /// Each dictionary key is replaced as plain text wherever it occurs, in enumeration order.
        /// For example, keys ":a" and ":ab" both match inside ":ab", so the result depends on which
        /// key is replaced first.
        /// </summary>
        private static string ReplaceSQL(string str, Dictionary<string, string> param)
        {
            // With no dictionary, the SQL is run exactly as stored.
            if (param != null)
            {
                foreach (KeyValuePair<string, string> kvp in param)
                {
                    str = str.Replace(kvp.Key, kvp.Value);
                }
            }
            return str;
        }
    }
}
