/*
 * Represents one division of a dimension: a list of conditions, a description and a from/to value
 * pair. It lazily turns those conditions into a predicate over dictionary rows. The expression and
 * its compiled delegate are each built once, on first request, and cached separately, so replacing
 * EB_CONDITION afterwards does not change them.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using EB_CORE;


namespace MibeLix
{
    public class BI_Division
    {
        string dimensionId; List<MemoryCondition> conditions; string description; dynamic fromValue; dynamic toValue;
        public string EB_DIMENSION_ID { get => dimensionId; set => dimensionId = value; }
        public List<MemoryCondition> EB_CONDITION { get => conditions; set => conditions = value; }
        public string EB_DESC { get => description; set => description = value; }
        public dynamic FromValue { get => fromValue; set => fromValue = value; }
        public dynamic ToValue { get => toValue; set => toValue = value; }

        public Func<Dictionary<string, object>, bool> GetFun()
        {
            // This builds its own expression rather than reusing pExp, so calling both getters
            // runs DynamicExp twice.
            if (pFun == null)
            {
                pFun = ORMCommon.DynamicExp(EB_CONDITION).Compile();
            }
            return pFun as Func<Dictionary<string, object>, bool>;
        }

        public Expression<Func<Dictionary<string, object>, bool>> GetExp()
        {
            if (pExp == null)
            {
                pExp = ORMCommon.DynamicExp(EB_CONDITION);

            }
            // The `as` cast returns null if DynamicExp produced a different expression type.
            return pExp as Expression<Func<Dictionary<string, object>, bool>>;
        }

        Delegate pFun = null; Expression pExp = null;
       
    }
}
