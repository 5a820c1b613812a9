/*
 * Configuration records for installing database users, applying SQL scripts, installing sites and
 * editing Web.config, plus zip helpers built on SharpZipLib's FastZip and ZipFile. UnZip extracts
 * a whole archive. FolderZip and FileZip create the archive's parent directory before writing.
 */
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace MibeLix.Installation
{
    /// <summary>
    /// 数据库用户安装信息
    /// </summary>
    public class DBConfig
    {
        public string DBUser { get; set; }
        public string RunningDBUser { get; set; }
        public string FileName { get; set; }
    }

    /// <summary>
    /// 数据库脚本更新信息
    /// </summary>
    public class SqlConfig
    {
        public string DBUser { get; set; }
        public string FileName { get; set; }
    }

    /// <summary>
    /// 站点安装信息
    /// </summary>
    public class SiteConfig
    {
        public string SiteName { get; set; }
        public string FileName { get; set; }
        public int Port { get; set; }
    }

    /// <summary>
    /// Web.config 修改项：ActionType 0 设置属性，1 追加节点内容
    /// </summary>
    public class WebConfigSetting
    {
        public string Xpath { get; set; }
        public string AttrName { get; set; }
        public string Value { get; set; }
        public int ActionType { get; set; }
    }

    /// <summary>
    /// 压缩与解压（zip）
    /// </summary>
    public static class Seven_Zip
    {
        /// <summary>
        /// 解压到目录，同名文件覆盖
        /// </summary>
        public static void UnZip(string zipFile, string targetDir)
        {
            // A null file filter extracts every entry.
            new FastZip().ExtractZip(zipFile, targetDir, null);
        }

        /// <summary>
        /// 压缩整个目录
        /// </summary>
        public static void FolderZip(string sourceDir, string zipFile)
        {
            // The archive's folder must exist before FastZip writes the file.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipFile)));
            // Passing true recurses, so subdirectories are included.
            new FastZip().CreateZip(zipFile, sourceDir, true, null);
        }

        /// <summary>
        /// 压缩单个文件
        /// </summary>
        public static void FileZip(string file, string zipFile)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipFile)));
            using (var zip = ZipFile.Create(zipFile))
            {
                zip.BeginUpdate();
                // The entry is stored under its bare file name, without its source directory.
                zip.Add(file, Path.GetFileName(file));
                // The archive's contents are written only when the update is committed.
                zip.CommitUpdate();
            }
        }
    }
}
