/*
 * Installs and updates Oracle schemas by combining SQL run through DataAccess with the Oracle exp
 * and imp command-line tools. CreateDBUser creates each missing user, imports its dump and records
 * every entry in LC.DBUsers. UpdateSql later looks users up in that list, exports structure and
 * data backups, then runs a downloaded script. Recovery imports those backups into a new
 * timestamped user. Every tool run goes through RunCommand, which finds the Oracle client from
 * PATH, blocks until the process exits and turns a nonzero exit code into an exception.
 */
using MibeLix;
using MibeLix.SqlParse;
using MibeLix.Validation;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using EB_CORE.Transform;
using System.IO;
using System.Diagnostics;

/// <summary>
/// EB_Tool 用于全局方法和函数
/// </summary>
namespace MibeLix.Installation
{
    public class DB_Ctrl
    {

        /// <summary>
        /// All settings are read when the class is first used, and a missing key makes Trim throw
        /// there, so each listed key must exist in AppSettings.
        /// </summary>
        public static string UserListSql = ConfigurationManager.AppSettings["OracleUserListSql"].Trim();
        public static string ExpPath = ConfigurationManager.AppSettings["ExpPath"].Trim() + ' ';
        public static string ImpPath = ConfigurationManager.AppSettings["ImpPath"].Trim() + ' ';
        public static string ExportPath = ConfigurationManager.AppSettings["ExportPath"].Trim()+"\\";
        public static string ExeParam = ConfigurationManager.AppSettings["ExeParam"].Trim();
        /// <summary>
        /// Sid follows the @ in every exp and imp logon and is the Data Source in UpdateSql's
        /// connection string.
        /// </summary>
        public static string Sid = ConfigurationManager.AppSettings["Sid"].Trim();
        public static string DbParm = ConfigurationManager.AppSettings["DbConnectionString"].Trim();
        public static string DbConnectType = ConfigurationManager.AppSettings["DbConnectionType"].Trim();
        public static string CompressDataFile = ConfigurationManager.AppSettings["CompressDataFile"].Trim();
        public static string NLS_LANG = ConfigurationManager.AppSettings["NLS_LANG"].Trim();


        /// <summary>
        /// 初始化系统
        /// </summary>
        public static void Init()
        {
            // Opens a default connection and runs one lookup whose result is discarded.
            using (DataAccess dt = new DataAccess())
            {
                dt.GetDynamicList("select USERNAME from dba_users where username = '' and account_status = 'OPEN'");
            }
        }
        /// <summary>
        /// 创建数据库用户
        /// </summary>
        /// <param name="DB_LI">数据库用户列表</param>
        /// <param name="localfilepath">数据文件路径</param>
        /// <param name="LC">本地配置</param>
        /// <param name="Logs">日志</param>
        public static void CreateDBUser(List<DBConfig> DB_LI, string localfilepath, LocalConfig LC, List<string> Logs)
        {
            // The list is replaced, not appended to, so LC holds only this call's users. UpdateSql
            // finds users through this list, so this method must run first on the same LC.
            LC.DBUsers = new List<DBConfig>();
            DB_LI.ForEach(o =>
            {
                try
                {
                    string db = "";
                    using (DataAccess dt = new DataAccess())
                    {

                        // The JSON round trip gives LC its own copy of the entry. Each entry is
                        // recorded before the existence check, so users that are skipped are
                        // listed too.
                        DBConfig dbConfig = Transform.JsonToObject<DBConfig>(Transform.ObjectToJsonString(o));
                        dbConfig.DBUser = o.DBUser ;
                        dbConfig.RunningDBUser = o.DBUser ;
                        LC.DBUsers.Add(dbConfig);
                        //装载的生产用户
                        db = dt.GetStringValue("select USERNAME from dba_users where username = " + SqlParse.SqlParse.ToText(o.DBUser.ToUpper()) + " and account_status = 'OPEN'");
                        // An empty result is taken to mean there is no OPEN account with that
                        // name, so the user is created and loaded from its dump.
                        if (db == "")
                        {
                            // The name is checked before it is put into the DDL and the imp
                            // command line.
                            CheckDBUserName(o.DBUser);
                            //创建用户
                            dt.RunQuery("create user " + o.DBUser  + " identified by " + o.DBUser );
                            dt.RunQuery("grant connect, resource, dba to " + o.DBUser );
                            // For DBUser APP, Sid ORCL, path D:\data and file app.dmp this gives
                            // "APP/APP@ORCL file=D:\data\app.dmp fromuser=APP touser=APP
                            // log=D:\data\imp.log".
                            string cstr = o.DBUser  + "/" + o.DBUser  + "@" + Sid + " file=" + localfilepath + "\\" + o.FileName  + " fromuser=" + o.DBUser  + " touser=" + o.DBUser  + " log="+ localfilepath + "\\imp.log";
                            RunCommand(cstr, "imp.exe");
                        }
                        else
                        {
                            Logs.Add("数据库用户已存在，跳过导入 ： " + Transform.ObjectToJsonString(o));
                        }
                    }

                }
                catch (Exception ex)
                {
                    // The first failing entry ends the ForEach, and users handled before it stay
                    // created.
                    throw new Exception("创建数据库失败：" + ex.Message + "  失败库信息：" + Transform.ObjectToJsonString(o));

                }
            });
        }

        /// <summary>
        /// 更新数据库脚本
        /// </summary>
        /// <param name="SC_LI">sql脚本列表</param>
        /// <param name="BackupFilePath">备份文件路径</param>
        /// <param name="DownloadFilePath">sql脚本下载路径</param>
        /// <param name="LC">创建数据库用户列表</param>
        public static void UpdateSql(List<SqlConfig> SC_LI, string BackupFilePath, string DownloadFilePath, LocalConfig LC)
        {
           
            SC_LI.ForEach(o =>
            {
                try
                {

                    //装载的生产用户
                    //更新数据库脚本
                    DBConfig db = LC.DBUsers.Where(r=>r.DBUser == o.DBUser).FirstOrDefault();
                    // Scripts whose DBUser was not recorded by CreateDBUser are passed over
                    // without an error.
                    if(db != null)
                    {
                        CheckDBUserName(db.RunningDBUser);
                        CheckDBUserName(o.DBUser);
                        string bakcstr = "";
                        using (DataAccess dt = new DataAccess("ORACLE", "OLEDB", "Provider=OraOLEDB.Oracle;Data Source=" + Sid + ";Persist Security Info=True;User ID=" + db.RunningDBUser + ";Password=" + db.RunningDBUser,false))
                        {
                            // The table list feeds the data export below. Both the DDL and the
                            // DataAccess connection use RunningDBUser's credentials.
                            var tables = dt.GetDynamicList("SELECT TABLE_NAME FROM dba_tables where owner = " + SqlParse.SqlParse.ToText(o.DBUser.ToUpper()));
                            var sb = new StringBuilder();
                            for (int i = 0; i < tables.Count; i++)
                            {
                                // Tables T1 and T2 give "T1,T2", which becomes tables=(T1,T2).
                                // With no tables the list is empty.
                                sb.Append((i == 0 ? "" : ",") + tables[i]["TABLE_NAME"].ToString());
                            }
                            // The structure-only dump (rows=n) covers the whole owner, and the
                            // data dump covers only the listed tables. Recovery reads these same
                            // <DBUser>_struct.dmp and <DBUser>_data.dmp names, and both exports
                            // finish before the script runs.
                            bakcstr = o.DBUser  + "/" + o.DBUser  + "@" + Sid + " file=" + BackupFilePath + "\\" + db.DBUser  + "_struct.dmp rows=n compress=n owner=" + db.RunningDBUser + " log=" + BackupFilePath + "\\exp_struct.log";
                            RunCommand(bakcstr, "exp.exe");
                            bakcstr = o.DBUser  + "/" + o.DBUser  + "@" + Sid + " file=" + BackupFilePath + "\\" + db.DBUser  + "_data.dmp compress=n tables=(" + sb.ToString() + ") log=" + BackupFilePath + "\\exp_data.log";
                            RunCommand(bakcstr, "exp.exe");
                           
                            // DownloadFilePath is joined without a separator, so it must already
                            // end with one.
                            string sqlstr = File.ReadAllText(DownloadFilePath + o.FileName);
                            // The split happens only at semicolons followed by an even number of
                            // quotes, that is, outside string literals. "insert into t
                            // values('a;b');update t set x=1" splits into two statements, and the
                            // semicolon inside 'a;b' stays put.
                            List<string> sqls = Regex.Split(sqlstr, ";(?=(?:[^']*'[^']*')*[^']*$)").ToList();
                            sqls.ForEach(r =>
                            {
                                // Blank pieces, such as the text after a trailing semicolon, are
                                // skipped.
                                if (string.IsNullOrWhiteSpace(r))
                                {

                                }
                                else
                                {
                                    dt.RunQuery(r);
                                }
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("更新SQL脚本失败：" + ex.Message + "  失败数据库用户：" + Transform.ObjectToJsonString(o));

                }

            });
        }

        public static void RunCommand(string args_str,string ExeName)
        {
           
            Exception error = null;
            // The tool runs on a worker thread that stores any exception in error. The caller
            // polls once a second until the thread stops and then rethrows it, so the call blocks
            // and failures surface on the caller's thread.
            Thread thread = new Thread(new ThreadStart(() =>
            {
                try
                {
                    RunCmd(GetEnvironmentPath() + "\\" + ExeName, args_str);
                }
                catch (Exception ex)
                {
                    //线程内的异常交给调用者
                    error = ex;
                }
            }));  
            
            thread.Start();
            while (thread.ThreadState != System.Threading.ThreadState.Stopped)
            {             
                Thread.Sleep(1000);
            }
            thread.Abort(); 
            if (error != null)
            {
                throw error;
            }
        }

        /// <summary>
        /// 数据库回滚
        /// </summary>
        /// <param name="DB"></param>
        /// <param name="BackupFilePath"></param>
        public static void Recovery(DBConfig DB, string BackupFilePath)
        {
            CheckDBUserName(DB.DBUser);
            CheckDBUserName(DB.RunningDBUser);
            using (DataAccess dt = new DataAccess())
            {
                // The backup goes into a new user named <DBUser>_yyyyMMddHHmmss with DB.DBUser as
                // its password, which the imp logons below use.
                string dbname = DB.DBUser + "_" + DateTime.Now.ToString("yyyyMMddHHmmss");
                dt.RunQuery("create user " + dbname + " identified by " + DB.DBUser);
                dt.RunQuery("grant connect, resource, dba to " + dbname);
                // Structure is imported first. The data import then runs with ignore=y so it loads
                // into the tables that already exist instead of stopping on them. fromuser is
                // RunningDBUser, the owner used in UpdateSql's export.
                string cstr = dbname + "/" + DB.DBUser + "@" + Sid + " file=" + BackupFilePath + "\\" + DB.DBUser + "_struct.dmp fromuser=" + DB.RunningDBUser + " touser=" + dbname + " log="+ BackupFilePath + "\\RecoveryStruct_"+ DateTime.Now.ToString("yyyyMMddHHmmss")+ ".log";
                RunCommand(cstr, "imp.exe");
                 cstr = dbname + "/" + DB.DBUser + "@" + Sid + " file=" + BackupFilePath + "\\" + DB.DBUser + "_data.dmp fromuser=" + DB.RunningDBUser + " touser=" + dbname + " ignore=y log=" + BackupFilePath + "\\RecoveryData_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log";
                RunCommand(cstr, "imp.exe");
            }
        }

        /// <summary>
        /// 检查数据库用户名只含合法字符
        /// </summary>
        /// <param name="name"></param>
        private static void CheckDBUserName(string name)
        {
            // The name must start with a letter and contain only letters, digits, _, $ or #, so
            // "APP_01" passes while "1APP" or "a b" fail. A null name fails too.
            Validation.Validation.CheckExp(name == null || !Regex.IsMatch(name, "^[A-Za-z][A-Za-z0-9_$#]*$"), "数据库用户名无效：" + name);
        }


        /// <summary>
        /// 获取环境变量的路径
        /// </summary>
        /// <returns></returns>
        public static string GetEnvironmentPath()
        {

            string sPath = Environment.GetEnvironmentVariable("Path");
            List<string> environment_paths = sPath.Split(';').ToList();
            string resultPath = "";
            foreach (var item in environment_paths)
            {
                // The first PATH entry containing "product" and either "client_" or "dbhome_",
                // such as ...\product\12.1.0\client_1\bin, is taken as the folder holding exp.exe
                // and imp.exe.
                if ((item.Contains("product") && item.Contains("client_")) || (item.Contains("product") && item.Contains("dbhome_")))
                {
                    resultPath = item;
                    break;
                }
            }
            // resultPath stays empty when no entry matches, and the lookup then fails with this
            // message.
            Validation.Validation.CheckExp(resultPath == "", "找不到ORACLE客户端的安装路径");

            return resultPath;
        }


        /// <summary>
        /// 运行外部程序并等待结束
        /// </summary>
        /// <param name="CmdPath"></param>
        /// <param name="Arguments"></param>
        public static void RunCmd(string CmdPath, string Arguments)
        {

            using (Process proc = new Process())
            {
                proc.StartInfo.FileName = CmdPath;

                proc.StartInfo.UseShellExecute = false;  //是否使用系统外壳程序启动进程
                proc.StartInfo.RedirectStandardOutput = true;//将应用程序输出写入 Process.StandardOutput 流。
                proc.StartInfo.CreateNoWindow = true; // 不显示程序窗口
                proc.StartInfo.Arguments = Arguments;
                // Standard output is read to the end before waiting, so a tool writing a lot of
                // output cannot block on a full pipe while this method waits for it.
                proc.Start(); proc.StandardOutput.ReadToEnd(); proc.WaitForExit();
                // A nonzero exit code is reported with the tool path and the code, and RunCommand
                // passes it to its caller.
                Validation.Validation.CheckExp(proc.ExitCode != 0, CmdPath + " 运行失败，退出码：" + proc.ExitCode);
            }
        }




    }
}
