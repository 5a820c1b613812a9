/*
 * Business exception that records where its inner exception was thrown and can carry an error code
 * read from Data["ErrCode"]. The Error overloads either throw (by message, message plus code, or
 * condition) or, given an existing exception, unwrap the chain with GetException and wrap the
 * result without throwing. Content joins the message with method and line for display.
 */
using System;
using System.Diagnostics;
using MibeLix;

namespace EB_CORE
{
    /// <summary>
    /// 业务异常：带异常码、发生的方法与行号
    /// </summary>
    public class EX : Exception
    {
        /// <summary>
        /// 发生异常的方法
        /// </summary>
        public string Func { get; set; }

        /// <summary>
        /// 发生异常的行号
        /// </summary>
        public string Line { get; set; }

        /// <summary>
        /// 异常码（common.SetErrCode）
        /// </summary>
        public string Code
        {
            // This is null when no code was stored or the stored value is not a string.
            get { return Data["ErrCode"] as string; }
        }

        /// <summary>
        /// 异常的完整描述：信息、方法、行号
        /// </summary>
        public string Content
        {
            get
            {
                if (string.IsNullOrEmpty(Func))
                {
                    return Message;
                }
                // For example, message "Timeout" with Func "App.Db.Run" and Line "42" gives
                // "Timeout [App.Db.Run:42]".
                return Message + " [" + Func + (string.IsNullOrEmpty(Line) ? "" : ":" + Line) + "]";
            }
        }

        public EX(string message, Exception inner = null) : base(message, inner)
        {
            // The location comes from the inner exception's top frame, so an EX built without an
            // inner exception leaves Func and Line empty.
            var frame = inner == null ? null : new StackTrace(inner, true).GetFrame(0);
            var method = frame == null ? null : frame.GetMethod();
            if (method != null)
            {
                Func = (method.DeclaringType == null ? "" : method.DeclaringType.FullName + ".") + method.Name;
                // GetFileLineNumber returns 0 when no debug symbols are available, which leaves
                // Line empty.
                Line = frame.GetFileLineNumber() > 0 ? frame.GetFileLineNumber().ToString() : "";
            }
        }

        /// <summary>
        /// 抛出异常
        /// </summary>
        public static EX Error(string message)
        {
            // The method always throws; the EX return type only lets callers write throw
            // EX.Error(...) so the compiler sees the branch ending.
            throw new EX(message);
        }

        /// <summary>
        /// 抛出带异常码的异常
        /// </summary>
        public static EX Error(string message, string code)
        {
            throw common.SetErrCode(new EX(message), code);
        }

        /// <summary>
        /// 包装为EX（不抛出）：取异常链中有意义的那个异常
        /// </summary>
        public static EX Error(Exception ex)
        {
            ex = GetException(ex);
            // A non-EX innermost exception becomes the inner exception, so the constructor takes
            // Func and Line from it.
            return ex as EX ?? new EX(ex.Message, ex);
        }

        /// <summary>
        /// 条件成立时抛出异常
        /// </summary>
        public static void Error(bool condition, string message, string code = null)
        {
            if (condition)
            {
                throw code == null ? Error(message) : Error(message, code);
            }
        }

        /// <summary>
        /// 取异常链中的业务异常，没有则取最内层异常
        /// </summary>
        public static Exception GetException(Exception ex)
        {
            // Stops at the first EX in the chain, or else at the innermost exception.
            while (!(ex is EX) && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            return ex;
        }
    }
}
