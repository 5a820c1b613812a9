/*
 * Turns row dictionaries into per-column frequency tables, where each distinct value of a column
 * is counted and then split by counts of a target column. CountAttributes reads its rows through
 * DataAccess and splits by the fixed key "target". ConvertData splits by the Target property, then
 * numbers columns and values so that each row can be mapped to integer codes. CuttingSet builds
 * candidate left index sets of growing size.
 */
using System;
using System.Timers;
using System.Data;
using System.Data.SqlClient;
using EB_CORE;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using System.Security.Cryptography;
using System.Web;
using Microsoft.Web.Administration;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Runtime.Serialization.Json;
using System.ServiceProcess;
namespace MibeLix.Forecast
{
    public class RandomForst
    {
        /// <summary>
        /// Names the column that ConvertData and Continuous split and sort by, so it must be set
        /// before either is called.
        /// </summary>
        public string Target { get; set; }

        /// <summary>
        /// Takes the first row's keys as the column list, so every row must carry those keys.
        /// ToList runs the sort, so each row's id must be a boxed decimal and its target a string
        /// or null, or the cast throws. With no rows, the loop runs over an empty dictionary and
        /// nothing is built.
        /// </summary>
        public static void CountAttributes()
        {
            using (MibeLix.DataAccess da = new DataAccess())
            {
                List<Dictionary<string, object>> dicli = da.GetDynamicList("");
                dicli.OrderBy(o => (decimal)o["id"]).ThenBy(o => (string)o["target"]).ToList();
                Dictionary<string, object> dic = dicli.FirstOrDefault();
                List<FC_Attribute> F_li = new List<FC_Attribute>();
                foreach (var item in dic ?? new Dictionary<string, object>())
                {
                    F_li.Add(
                        new FC_Attribute()
                        {
                            Field = item.Key,
                            Feature_li = dicli.GroupBy(o => Convert.ToString(o[item.Key])).Select(r =>
                            {
                                FC_Feature f = new FC_Feature()
                                {
                                    Field = item.Key,
                                    Value = r.Key,
                                    Count = r.Count(),
                                    Target_li = r.GroupBy(m => (string)m["target"]).Select(n =>
                                        new FC_Target()
                                        {
                                            Field="target",
                                            Value=n.Key,
                                            Count=n.Count()
                                        })
                                                .ToList()
                                };
                                return f;
                            }).ToList()
                        });
                }

            }

        }

        public void Continuous(List<Dictionary<string, object>> dicli)
        {
            // ToList forces the sort, so every row needs a decimal id and a string or null in the
            // Target column.
            dicli.OrderBy(o => (decimal)o["id"]).ThenBy(o => (string)o[Target]).ToList();
            dicli.ForEach(o => { 


            });
        }


        public void ConvertData(List<Dictionary<string, object>> dicli)
        {

            // Needs at least one row: with an empty list dic is null and the foreach below throws.
            Dictionary<string, object> dic = dicli.FirstOrDefault();

            List<FC_Attribute> F_li = new List<FC_Attribute>();
            #region 限制输入结构

            foreach (var item in dic)
            {
                F_li.Add(
                    new FC_Attribute()
                    {
                        Field = item.Key,
                        Feature_li = dicli.GroupBy(o => (string)o[item.Key]).Select(r =>
                        {
                            FC_Feature f = new FC_Feature()
                            {
                                Field = item.Key,
                                Value = r.Key,
                                Count = r.Count(),
                                Target_li = r.GroupBy(m => (string)m[Target]).Select(n =>
                                    new FC_Target()
                                    {
                                        Field = Target,
                                        Value = n.Key,
                                        Count = n.Count()
                                    })
                                            .ToList()
                            };
                            return f;
                        }).ToList()
                    });
            }

            // Numbers columns by position and values by group order, which follows first
            // appearance in dicli. For example, values seen as B, A, B give B=0 and A=1.
            for (int i = 0; i < F_li.Count; i++)
            {
                F_li[i].FieldID = i;
                for (int j = 0; j < F_li[i].Feature_li.Count; j++)
                {
                    F_li[i].Feature_li[j].ValueID = j;
                }
            }
            #endregion



            #region 转为数字

            List<Dictionary<int, decimal>> lis = new List<Dictionary<int, decimal>>();
            dicli.ForEach(o =>
            {

                Dictionary<int, decimal> obj = new Dictionary<int, decimal>();
                
                F_li.ForEach(r=>{
                    // Finds the feature whose Value matches this row's string and stores its
                    // ValueID under the column's FieldID. The groups were built from these same
                    // rows, so every value has a match.
                    obj.Add(r.FieldID, r.Feature_li.Where(m => m.Value == (string)o[m.Field]).First().ValueID);
                });

            });


    

            #endregion


        }



        /// <summary>
        /// For each size i from 1 to half the feature count (rounded down), collects indexes 0 to
        /// i-1 as a left set. For example, 5 features give near 2 and the sets {0} and {0,1}. Zero
        /// or one feature gives no sets.
        /// </summary>
        public static void CuttingSet(List<FC_Feature> f_li)
        {

            int count = f_li.Count;
            int near = f_li.Count / 2;
            List<FC_GINI> gl = new List<FC_GINI>();
            for (int i = 1; i <= near; i++)
            {
                int l_cut = i;
                List<int> F_El = new List<int>();
                for (int j = 0; j < count; j++)
                {
                    F_El.Add(j);
                    if (F_El.Count >= l_cut)
                        break;
                }
                gl.Add(new FC_GINI() { Left = F_El });
            }
        }

        public static void gh(int level)
        {
        }


    
    }
    /// <summary>
    /// Holds a split of feature indexes into Left and Right lists. Both are null until assigned,
    /// and CuttingSet fills only Left.
    /// </summary>
    public class FC_GINI
    {
        /// <summary>
        ///fiels取左值或右值
        /// </summary>
        private List<int> v_left;
        public List<int> Left
        {
            get { return v_left; }
            set { v_left = value; }
        }
        private List<int> v_right;

        /// <summary>
        /// fiels取左值或右值
        /// </summary>
        public List<int> Right
        {
            get { return v_right; }
            set { v_right = value; }
        }

    }
}
