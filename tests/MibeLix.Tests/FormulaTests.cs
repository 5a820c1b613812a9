/*
 * Checks formula evaluation against a live database. The constructor rebuilds an order table and
 * two stored formulas. Each formula is a query whose rows are tested against rule conditions, and
 * each match is given the rule's computed value. The first test runs formulas by id, by a list of
 * ids and from an unsaved header object. The second checks that broken rule expressions raise
 * errors naming the rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MibeLix.DynamicFormula;
using Xunit;

namespace MibeLix.Tests
{
    public class FormulaTests
    {
        readonly DataAccess ds = new DataAccess();

        public FormulaTests()
        {
            ds.RunQuery("create table if not exists T_FORMULA_ORDER(ORDER_NO varchar(10), STORE varchar(10), AMOUNT decimal(10,2))");
            ds.RunQuery("delete from T_FORMULA_ORDER");
            // Store S1 has amounts 150, 60 and 10, so in F1 rule R1 matches only 150, R2 matches
            // only 60, and 10 matches neither rule.
            ds.RunQuery("insert into T_FORMULA_ORDER values('O1','S1',150),('O2','S1',60),('O3','S1',10),('O4','S2',500)");
            ds.RunQuery("delete from eb_formula_h");
            ds.RunQuery("delete from eb_formula_d");
            ds.RunQuery("insert into eb_formula_h values('F1','select ORDER_NO,AMOUNT from T_FORMULA_ORDER where STORE = ''@STORE''','折扣'),('F2','select 3 as QTY','数量')");
            ds.RunQuery("insert into eb_formula_d values('F1','R1','AMOUNT >= 100','AMOUNT * 0.1','满100打折'),('F1','R2','AMOUNT < 100 and AMOUNT >= 50','AMOUNT - 5','满50减5'),('F2','R3','QTY > 1','QTY * 2','')");
        }

        [Fact]
        public void EachMatchingRowGetsItsRuleResult()
        {
            var param = new Dictionary<string, string> { { "@STORE", "S1" } };
            var one = Formula.RunFormula("F1", ds, param);
            Assert.Equal(new[] { "R1", "R2" }, one.Select(o => o.EB_RULE_ID).OrderBy(o => o));
            // 150 * 0.1 gives 15 and 60 - 5 gives 55; DATA comes back as a string and is parsed
            // before comparing.
            Assert.Equal(15m, decimal.Parse((string)one.Single(o => o.EB_RULE_ID == "R1").DATA));
            Assert.Equal(55m, decimal.Parse((string)one.Single(o => o.EB_RULE_ID == "R2").DATA));

            var two = Formula.RunFormula(new List<string> { "F1", "F2" }, ds, param);
            // The count is F1's two hits plus F2's single row, where QTY 3 > 1 yields 3 * 2 = 6.
            Assert.Equal(3, two.Count);
            Assert.Equal("6", (string)two.Single(o => o.EB_FORMULA_ID == "F2").DATA);

            var h = new EB_FORMULA_H
            {
                EB_FORMULA_ID = "X",
                EB_FORMULA_SQL = "select AMOUNT from T_FORMULA_ORDER where STORE = 'S2'",
                DETIAL_LI = new List<EB_FORMULA_D> { new EB_FORMULA_D { EB_FORMULA_ID = "X", EB_RULE_ID = "RX", EB_CONDITION_EXP = "AMOUNT > 1000", EB_ALGORITHM_EXP = "AMOUNT" } }
            };
            // Store S2 has only 500, which fails AMOUNT > 1000, so the result is an empty list and
            // no error is raised.
            Assert.Empty(Formula.RunFormula(h, ds));

            // 列名互相包含
            h.EB_FORMULA_SQL = "select 10 as A, 2 as AB";
            h.DETIAL_LI[0].EB_CONDITION_EXP = "A > 1";
            h.DETIAL_LI[0].EB_ALGORITHM_EXP = "AB * A";
            // 2 * 10 = 20 shows AB is read as its own column, not as A followed by B.
            Assert.Equal("20", (string)Formula.RunFormula(h, ds).Single().DATA);
        }

        [Fact]
        public void BadRuleExpressionsNameTheRule()
        {
            var h = new EB_FORMULA_H
            {
                EB_FORMULA_SQL = "select 1 as A",
                DETIAL_LI = new List<EB_FORMULA_D> { new EB_FORMULA_D { EB_RULE_ID = "R9", EB_CONDITION_EXP = "A >", EB_ALGORITHM_EXP = "A" } }
            };
            Assert.StartsWith("规则ID：R9执行表达式：A >", Assert.Throws<Exception>(() => Formula.RunFormula(h, ds)).Message);
            // The condition now holds for the row with A = 1, so evaluation reaches the broken
            // calculation.
            h.DETIAL_LI[0].EB_CONDITION_EXP = "A = 1";
            h.DETIAL_LI[0].EB_ALGORITHM_EXP = "A +";
            Assert.Contains("计算公式：A +", Assert.Throws<Exception>(() => Formula.RunFormula(h, ds)).Message);
        }
    }
}
