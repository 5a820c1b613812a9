/*
 * Runs a delegate over and over on one named background thread per key, using the delegate and
 * arguments of whichever instance last called trigger. The constructor registers a new thread in
 * the static thread_dic, or reuses the thread already stored for that key. trigger records the
 * instance in owner_dic and starts the thread if it is not alive. Each pass of the loop reads
 * owner_dic again, so dg and set_arg must be set before trigger. A failing pass is logged and the
 * loop keeps going.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using EB_CORE;

namespace MibeLix
{
    public class BackgroundThread
    {
        /// <summary>
        /// Called through DynamicInvoke with Args, so its parameters must match Args in count and
        /// type.
        /// </summary>
        public Delegate dg;//要执行的逻辑
        private Thread thread;
        private object[] Args;//带参执行时用

        /// <summary>
        /// Set only by the instance that created the thread for its key; an instance that reuses a
        /// key keeps the default value.
        /// </summary>
        private DateTime startupTime;
        public DateTime StartupTime
        {
            get { return startupTime; }
        }
        /// <summary>
        /// Milliseconds to sleep after each pass, so 10000 is 10 seconds. It is read from the
        /// current owner on every pass.
        /// </summary>
        public int RunSpan = 10000;

        public BackgroundThread(string key)
        {
            if (!thread_dic.Keys.Contains(key))
            {
                startupTime = DateTime.Now;
                Thread new_thread = new Thread(new ThreadStart(this.task));
                new_thread.Name = key;
                new_thread.IsBackground = true;
                thread_dic.Add(key, new_thread);
            }
            // The same key always gives back the same Thread object, so all instances sharing a
            // key share one loop.
            thread = thread_dic[key];
        }

        private void task()
        {
            while (true)
            {
                //同名线程执行最近一次触发的实例
                BackgroundThread cur = owner_dic[thread.Name];
                try
                {
                    cur.dg.DynamicInvoke(cur.Args);
                    Thread.Sleep(cur.RunSpan);
                }
                catch (Exception ex)
                {
                    // Other exceptions are wrapped by EX.Error so that Func and Line can be
                    // logged; the thread name is used as the log name.
                    EX error = ex as EX ?? EX.Error(ex);
                    string curpath = NH.GetFilePath("Log/BgThread/");
                    common.WriteLog(curpath, thread.Name, error.Message + "|" + error.Func + "|" + error.Line);
                    Thread.Sleep(cur.RunSpan);
                }
            }
        }

        public void set_arg(params object[] args)
        {
            this.Args = args;
        }

        public void trigger()
        {
            if (dg != null)
            {
                // The owner is replaced before the IsAlive check, so a running loop picks up this
                // instance's dg, Args and RunSpan on its next pass without a second thread being
                // started.
                owner_dic[thread.Name] = this;
                if (!thread.IsAlive)
                {
                    thread.IsBackground = true;
                    // A Thread object can be started only once; while the loop runs, later
                    // triggers only swap the owner.
                    thread.Start();
                }

            }
        }
        public static bool ContainsThread(string key)
        {
            return thread_dic.Keys.Contains(key);
        }

        //关联后台线程和线程名称
        static Dictionary<string, Thread> thread_dic = new Dictionary<string, Thread>();
        //线程名称对应最近一次触发的实例
        static Dictionary<string, BackgroundThread> owner_dic = new Dictionary<string, BackgroundThread>();

    }
}
