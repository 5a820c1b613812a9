/*
 * Extension helpers that turn failed checks into thrown exceptions. Each check tests a condition,
 * and when the condition holds it passes a description, an optional error code and an optional
 * friendly message to BaseEx, which builds and throws the exception. Several checks return their
 * input so that calls can be chained. ConvertValue runs a conversion and either reports its
 * exception message to a callback or throws it with code "1". CheckClassEmpty walks an object's
 * properties by reflection. It collects a message for each unset PropertyConfig property marked
 * not nullable and recurses into nested objects and list items, then throws once with the joined
 * text.
 */
using System;
using System.Collections.Generic;
using EB_CORE;

namespace MibeLix.Validation
{
    /// <summary>
    /// 帮助类--验证模块
    /// </summary>
    public static class Validation
    {
        /// <summary>
        /// 判断字符是否为空
        /// </summary>
        /// <param name="obj">需要判断的参数</param>
        /// <param name="Desc">当参数为空时要抛出的异常</param>
        /// <param name="code">异常返回码 为null则按系统默认编码返回</param>
        public static void CheckEmpty(this string obj,  string Desc , string code = null, string FriendlyMsg = null)
        {
            // A null or "" string throws, while a string of only spaces passes, since only
            // IsNullOrEmpty is tested.
            CheckProxy(() =>
            {
                return string.IsNullOrEmpty(obj);
            }, Desc, code, FriendlyMsg);
        }
        /// <summary>
        /// 通用验证代理模式 改方法返回true的情况会抛出异常 
        /// </summary>
        /// <param name="Desc"></param>
        /// <param name="code"></param>
        /// <param name="FriendlyMsg"></param>
        public  static void CheckProxy(Func<bool> fun ,string Desc , string code = null, string FriendlyMsg = null)
        {
            // The delegate returns true on failure, so it states the bad condition rather than the
            // valid one; any exception it throws propagates unchanged.
            if (fun())
            {
                BaseEx(Desc, code, FriendlyMsg);
            }
        }

        /// <summary>
        /// Unlike the Func&lt;bool&gt; overload, this one receives the value, treats a throwing
        /// predicate as a failure, and hands the value back for chaining.
        /// </summary>
        public static T CheckProxy<T>( this T value, Func<T,bool> fun, string Desc , string code = null, string FriendlyMsg = null)
        {
            bool b = false;
            try
            {

                // If the predicate throws, its exception is dropped and replaced by one built from
                // Desc; because BaseEx always throws, the check on b below is not reached in that
                // case.
                b =  fun(value);// 这里有异常会被try到
            }
            catch 
            {
                BaseEx(Desc, code, FriendlyMsg);
            }
            if (b)
            {
                BaseEx(Desc, code, FriendlyMsg);
            }
            return value;
        }



        private static V ConvertValue<T, V>(T value, Func<T, V> fun, out string errmsg)
        {

            // errStr starts empty, so a successful call reports "" through errmsg; the finally
            // block assigns the out parameter on both paths.
            string errStr = "";
            try
            {
                return fun(value);
            }
            catch (Exception ex)
            {
                errStr = ex.Message;
                // On failure the caller gets default(V), for example 0 for int or null for a
                // reference type, together with the exception's message.
                return default(V);
            }
            finally
            {
                errmsg = errStr;
            }
        }


        public static V ConvertValue<T, V>(this T value, Func<T, V> fun, Action<string> errorFunc = null)
        {

            string errmsg;
            // The private overload does not throw for a failing conversion; it returns default(V)
            // and passes the message out through errmsg.
            var retv = ConvertValue(value, fun, out errmsg);

            if (!errmsg.IsEmpty())
            {
                // With a callback the error is only reported and the default value is returned;
                // without one the message is thrown with error code "1", so the return on the else
                // path is never reached.
                if (errorFunc != null)
                {
                    errorFunc(errmsg);
                    return retv;
                }
                else
                {
                    BaseEx(errmsg, "1");
                    return retv;
                }
            }

            return retv;
        }

      



        /// <summary>
        /// 通用验证代理模式 改条件为true的情况会抛出异常 
        /// </summary>
        /// <param name="Exp"></param>
        /// <param name="Desc"></param>
        /// <param name="code"></param>
        /// <param name="FriendlyMsg"></param>
        public static void CheckExp(this bool Exp, string Desc, string code = null, string FriendlyMsg = null)
        {
            if (Exp)
            {
                BaseEx(Desc, code, FriendlyMsg);
            }
        }


        /// <summary>
        /// 判断对象是否为Null ，如果为Null则抛出异常
        /// </summary>
        /// <typeparam name="T">对象类型</typeparam>
        /// <param name="obj">对象</param>
        /// <param name="Desc">描述</param>
        /// <param name="code">异常码</param>
        /// <param name="FriendlyMsg">友好提示</param>
        public static T ObjCheckNull<T>(this T obj, string Desc, string code = null, string FriendlyMsg = null)
        {
            // For a value-type T the comparison with null is false, so no exception is thrown.
            if (obj == null)
            {
                BaseEx(Desc, code, FriendlyMsg);
            }

            return obj;
        }

        /// <summary>
        /// 判断集合是否为空 如果为空会抛异常
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="li"></param>
        /// <param name="Desc"></param>
        /// <param name="code"></param>
        /// <param name="FriendlyMsg"></param>
        /// <returns></returns>
        public static List<T> ListNullorEmpty<T>(this List<T> li, string Desc, string code = null, string FriendlyMsg = null)
        {
            // A null list and an empty list both throw with the same Desc, so the message alone
            // cannot tell the two apart.
            if (li == null)
            {
                BaseEx(Desc, code, FriendlyMsg);
            }
            else
            {
                if (li.Count == 0)
                {
                    BaseEx(Desc, code, FriendlyMsg);
                }

            }
            return li;
        }




        /// <summary>
        /// 判断Class不为NULL的属性 且 不为null 的属性进行判断
        /// v1.1.4以后 对所有的内部对象进行递归非空检查
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        public static void CheckClassEmpty<T>(this T obj, string code = null, string FriendlyMsg = null)
        {
            // Messages from all levels build up in msg, and a non-empty result throws once, so
            // every missing property is reported together.
            string msg ="";
           
          
            CheckClassEmpty(obj, ref msg , code,FriendlyMsg);
              if(msg !="")
              {
                 BaseEx(msg , code, FriendlyMsg);
              }
        }


        /// <summary>
        /// 判断Class不为NULL的属性 且 不为null 的属性进行判断
        /// v1.1.4以后 对所有的内部对象进行递归非空检查
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        public static void CheckClassEmpty<T>(this T obj, ref string msg, string code = null, string FriendlyMsg = null)
        {
                // Starts the walk at depth 0; this overload appends to the caller's msg without
                // throwing and leaves that decision to the caller.
                CheckClassEmpty(obj, 0, ref msg , code,FriendlyMsg);
        }
        

        private static void CheckClassEmpty<T>(this T obj, int depth, ref string msg, string code = null, string FriendlyMsg = null)
        {

            // 递归最大深度20次 超过20次则不在进行深度检查
            if (depth > 20)
            {
                // Depths 0 through 20 are checked, so anything 21 or more levels below the root is
                // skipped silently, which also stops a cycle of references from recursing without
                // end.
                return;
            }

            try
            {
                if (obj != null)
                {

                  
                    //索引器不能无参读取，跳过
                    var ps = Array.FindAll(obj.GetType().GetProperties(), o => o.GetIndexParameters().Length == 0);
                    foreach (var p in ps)
                    {
                        var customAttributeObj = p.GetCustomAttributes(typeof(PropertyConfig), true);
                        // Only the first PropertyConfig attribute is read, and values are tested
                        // only when NullAble is false; properties without the attribute are still
                        // recursed into below.
                        if (customAttributeObj.Length > 0)
                        {

                            var val = p.GetValue(obj, null);
                            PropertyConfig column = customAttributeObj[0] as PropertyConfig;
                            if (column != null)
                            {

                                if (!column.NullAble)
                                {
                                    
                                     // An unset DateTime equals DateTime.MinValue; a DateTime?
                                     // property matches none of these branches because
                                     // Nullable<DateTime> is a struct, and other value types such
                                     // as int are not checked either.
                                     if (p.PropertyType == typeof(DateTime))
                                    {
                                        if ((DateTime)val == DateTime.MinValue)
                                        {
                                            // Each entry ends with " |", so a missing Name on
                                            // class Order appends " 字符串属性：Order.Name 不能为空 |".
                                            msg += " 日期属性：" + obj.GetType().Name + "." + p.Name + " 不能为空 |";
                                        }
                                    }
                                    else if (p.PropertyType == typeof(String))
                                    {
                                        if (string.IsNullOrEmpty((String)val))
                                        {
                                            msg += " 字符串属性：" + obj.GetType().Name + "." + p.Name + " 不能为空 |";
                                        }
                                    }
                                    else if (p.PropertyType.GetInterface("IList") == typeof(System.Collections.IList))
                                    {
                                        // Casting a null val gives null, and val == null is tested
                                        // first, so Count is only read on a non-null list.
                                        var value = (System.Collections.IList)val;
                                        if (val == null || value.Count == 0)
                                        {
                                            msg += " 集合属性：" + obj.GetType().Name + "." + p.Name + " 不能为NULL 或 空集合 |";
                                        }
                                    }
                                    else if (p.PropertyType.IsClass)
                                    {
                                        if (val == null)
                                        {
                                            msg += " 类：" + obj.GetType().Name + "." + p.Name + " 不能为NULL |";
                                        }
                                    }

                                }


                            }


                        }

                        // The IList test goes by interface name and runs for every property, with
                        // or without the attribute, so each item of a list is checked as an object
                        // in its own right at depth + 1.
                        if (p.PropertyType.GetInterface("IList") == typeof(System.Collections.IList))
                        {
                            var val = p.GetValue(obj, null);
                            var value = (System.Collections.IList)val;
                            if (val != null)
                            {
                                foreach (var item in value)
                                {
                                    item.CheckClassEmpty(depth + 1, ref msg , code,FriendlyMsg);
                                }

                            }
                        }

                        else if (p.PropertyType.IsClass && p.PropertyType != typeof(string))
                        {
                            // string is excluded from this branch because it is a class but has no
                            // properties worth walking.
                            var val = p.GetValue(obj, null);
                            if (val != null)
                            {
                                val.CheckClassEmpty(depth + 1, ref msg , code,FriendlyMsg);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any reflection or cast error becomes a plain Exception with this prefix; an
                // error raised at a nested level is wrapped again by each enclosing level, so the
                // prefix repeats.
                throw new Exception("类型非空判断底层异常：" + ex.Message);
            }
        }

        /// <summary>
        /// 多个条件按顺序判断 返回boolean
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <param name="condition"></param>
        /// <returns></returns>
        public static bool BoolCombo<T>(this T obj, params bool[] condition)
        {

            // With no conditions the result stays true. Arguments are evaluated before the call,
            // so the break only stops the scan and does not skip evaluating later conditions.
            bool result = true;
            foreach (bool b in condition)
            {
                if (!b)
                {
                    result = false;
                    break;
                }
            }
            return result;
        }

        //======internal func======

 

        private static  void  BaseEx(string Desc , string code=null , string FriendlyMsg=null)
        {
            Exception newEx = new Exception(Desc);
            if (code != null)
            {
                // The code and the friendly message are attached through common.SetErrCode and
                // common.SetFriendlyMsg, each returning the exception to throw; a null argument
                // skips that call.
                newEx = common.SetErrCode(newEx, code);
            }
            if (FriendlyMsg != null)
                newEx = common.SetFriendlyMsg(newEx, FriendlyMsg);

            throw newEx;
        }
    }
}
