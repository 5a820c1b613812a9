/*
 * Exercises deployment helpers on a scratch folder under the temp directory. One test replaces a
 * site from a zip package after zipping a backup, and another patches a site's Web.config by XPath
 * after backing it up. The last launches outside programs, including ones found through the
 * process-wide Path variable, which it restores in a finally block so later tests see the
 * original. Some paths are spelled with a backslash, and a file system that treats it as an
 * ordinary character keeps that as part of a single name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using MibeLix.Installation;
using Xunit;

namespace MibeLix.Tests
{
    public class InstallationTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and no files
        /// carry over between tests.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "mibelix_install_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Sorts the entry names so assertions do not depend on write order; the using block closes
        /// the archive before the list is returned.
        /// </summary>
        static List<string> Entries(string zip)
        {
            using (var z = new ZipFile(zip))
                return z.Cast<ZipEntry>().Select(o => o.Name).OrderBy(o => o).ToList();
        }

        [Fact]
        public void UpdateSiteBacksUpTheSiteAndUnpacksThePackageOverIt()
        {
            string run = dir + "/run", site = run + "\\shop";
            Directory.CreateDirectory(site);
            File.WriteAllText(site + "/index.html", "old");
            File.WriteAllText(site + "/keep.txt", "keep");
            Directory.CreateDirectory(dir + "/pkg/bin");
            File.WriteAllText(dir + "/pkg/index.html", "new");
            File.WriteAllText(dir + "/pkg/bin/app.dll", "dll");
            // The package holds index.html with new content and bin/app.dll, while the live site
            // holds an old index.html and keep.txt.
            Seven_Zip.FolderZip(dir + "/pkg", dir + "/download/shop_v2.zip");

            IIS_Ctrl.UpdateSite(new List<SiteConfig> { new SiteConfig { SiteName = "shop", FileName = "shop_v2.zip" } }, dir + "/download/", run, dir + "/backup/");

            // The backup holds the site as it was before unpacking. The unpack overlays files:
            // index.html is replaced, bin/app.dll is added, and keep.txt, absent from the package,
            // survives.
            Assert.Equal(new[] { "index.html", "keep.txt" }, Entries(dir + "/backup/shop.zip"));
            Assert.Equal("new", File.ReadAllText(site + "/index.html"));
            Assert.Equal("dll", File.ReadAllText(site + "/bin/app.dll"));
            Assert.Equal("keep", File.ReadAllText(site + "/keep.txt"));

            // A package name with no file in the download folder surfaces as an exception whose
            // message starts with the update-failure text.
            var ex = Assert.Throws<Exception>(() => IIS_Ctrl.UpdateSite(new List<SiteConfig> { new SiteConfig { SiteName = "shop", FileName = "missing.zip" } }, dir + "/download/", run, dir + "/backup/"));
            Assert.StartsWith("更新站点失败", ex.Message);
        }

        [Fact]
        public void UpdateWebConfigBacksUpAndPatchesTheFile()
        {
            string run = dir + "/run", config = run + "\\shop\\Web.config";
            Directory.CreateDirectory(run + "/shop");
            File.WriteAllText(run + "/shop/Web.config", "<configuration><appSettings><add key=\"DbType\" value=\"ORACLE\" /></appSettings></configuration>");
            // 文件读写按字面名，XmlDocument.Load 把 \ 当作 / ：字面名链接到同一个文件
            Process.Start("ln", "\"" + run + "/shop/Web.config\" \"" + config + "\"").WaitForExit();
            // ActionType 0 sets the named attribute on the node the XPath selects, and ActionType
            // 1 inserts Value as a new child of it, as the two lookups after the call show.
            var wc = new Web_Config
            {
                SiteName = "shop",
                wcs_li = new List<WebConfigSetting>
                {
                    new WebConfigSetting { Xpath = "//appSettings/add[@key='DbType']", AttrName = "value", Value = "MYSQL", ActionType = 0 },
                    new WebConfigSetting { Xpath = "//appSettings", Value = "<add key=\"Sid\" value=\"ORCL\" />", ActionType = 1 },
                }
            };
            IIS_Ctrl.UpdateWebConfig(new List<Web_Config> { wc }, run, dir + "/backup/");

            var doc = new XmlDocument();
            doc.Load(config);
            Assert.Equal("MYSQL", doc.SelectSingleNode("//add[@key='DbType']").Attributes["value"].Value);
            Assert.Equal("ORCL", doc.SelectSingleNode("//add[@key='Sid']").Attributes["value"].Value);
            // The backup is taken before patching, so its first entry still holds the ORACLE
            // value.
            using (var backup = new ZipFile(dir + "/backup/shop_config.zip"))
                Assert.Contains("ORACLE", new StreamReader(backup.GetInputStream(backup[0])).ReadToEnd());

            // The file has no connectionStrings node, so the XPath selects nothing and the update
            // fails with the node-update message.
            wc.wcs_li = new List<WebConfigSetting> { new WebConfigSetting { Xpath = "//connectionStrings", AttrName = "x", Value = "y" } };
            var ex = Assert.Throws<Exception>(() => IIS_Ctrl.UpdateWebConfig(new List<Web_Config> { wc }, run, dir + "/backup/"));
            Assert.Contains("节点更新异", ex.Message);
        }

        [Fact]
        public void RunsOutsideProgramsFromTheOracleClientFolder()
        {
            Directory.CreateDirectory(dir);
            // The sleep before the write shows RunCmd waits for the program to exit, since the
            // file is read right after the call returns.
            DB_Ctrl.RunCmd("/bin/sh", "-c \"sleep 0.2; echo done > " + dir + "/out.txt\"");
            Assert.Equal("done", File.ReadAllText(dir + "/out.txt").Trim());
            // 输出多于管道缓冲区也能结束
            var big = System.Threading.Tasks.Task.Run(() => DB_Ctrl.RunCmd("/bin/sh", "-c \"head -c 300000 /dev/zero\""));
            // If the call hung, the wait would time out and fail the test instead of blocking the
            // whole run.
            Assert.True(big.Wait(30000));

            // Path is shared by the whole process, so it is saved here and put back in the finally
            // block even when an assertion fails.
            string saved = Environment.GetEnvironmentVariable("Path");
            try
            {
                Environment.SetEnvironmentVariable("Path", "C:\\Windows;" + dir + "/app/product/11.2.0/client_1;C:\\tools");
                // From three semicolon-separated entries, only the middle one, the client folder,
                // comes back.
                Assert.Equal(dir + "/app/product/11.2.0/client_1", DB_Ctrl.GetEnvironmentPath());

                // Oracle 的 exp 由 stubs/oracle 的替身代替
                string stub = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/oracle/exp.exe"));
                // Process 把 \ 当作 /
                string exe = DB_Ctrl.GetEnvironmentPath() + "/exp.exe";
                Directory.CreateDirectory(Path.GetDirectoryName(exe));
                File.Copy(stub, exe);
                // chmod +x lets the copied program be started when RunCommand launches it by name
                // from the client folder.
                Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
                // The argument string reaches the program intact: its log records owner=U and the
                // dump file appears.
                DB_Ctrl.RunCommand("u/u@ORCL file=" + dir + "/u.dmp owner=U log=" + dir + "/exp.log", "exp.exe");
                Assert.Contains("owner=U", File.ReadAllText(dir + "/exp.log"));
                Assert.True(File.Exists(dir + "/u.dmp"));
                // 退出码非零（找不到导入文件）时报错
                File.Copy(Path.Combine(Path.GetDirectoryName(stub), "imp.exe"), DB_Ctrl.GetEnvironmentPath() + "/imp.exe");
                Process.Start("chmod", "+x \"" + DB_Ctrl.GetEnvironmentPath() + "/imp.exe\"").WaitForExit();
                // A missing dump file makes imp exit with code 1, and RunCommand turns that
                // nonzero exit code into an exception quoting it.
                Assert.Contains("退出码：1", Assert.Throws<Exception>(() => DB_Ctrl.RunCommand("u/u@ORCL file=" + dir + "/none.dmp log=" + dir + "/imp.log", "imp.exe")).Message);

                Environment.SetEnvironmentVariable("Path", "C:\\Windows;C:\\tools");
                // With no client folder left in Path, the lookup throws the not-found message.
                Assert.Equal("找不到ORACLE客户端的安装路径", Assert.Throws<Exception>(() => DB_Ctrl.GetEnvironmentPath()).Message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("Path", saved);
            }
        }
    }
}
