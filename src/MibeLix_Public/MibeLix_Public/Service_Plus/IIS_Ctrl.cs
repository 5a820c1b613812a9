/*
 * Deploys and updates IIS sites on the local server. CreateSite makes sure the aspnet_state
 * service is running, unpacks each archive into RunningFilePath\SiteName, adds the application
 * pool and site if they are absent, and records each entry in LC.Sites. UpdateSite zips the
 * current folder to a backup and then unpacks the new archive over it. UpdateWebConfig backs up
 * each Web.config, applies the XPath edits through ModifyXml and saves the file. Each loop wraps
 * the failing entry's JSON into its exception and stops at the first failure.
 */
using Microsoft.Web.Administration;
using System;
using System.Collections.Generic;
using System.Linq;
using EB_CORE.Transform;
using System.Configuration;
using System.Web.Configuration;
using System.Web;
using System.ServiceProcess;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Xml;

/// <summary>
/// EB_Tool 用于全局方法和函数
/// </summary>
namespace MibeLix.Installation
{
    public class IIS_Ctrl
    {
        /// <summary>
        /// 创建虚拟站点
        /// </summary>
        /// <param name="PC_LI">站点信息列表</param>
        /// <param name="DownloadFilePath">站点文件下载路径</param>
        /// <param name="RunningFilePath">站点运行路径</param>
        /// <param name="LC">本地配置</param>
        /// <param name="Logs">日志</param>
        public static void CreateSite(List<SiteConfig> PC_LI, string DownloadFilePath, string RunningFilePath, LocalConfig LC, List<string> Logs)
        {
            LC.Sites = new List<SiteConfig>();
            using (ServerManager sm = ServerManager.OpenRemote("localhost"))
            {
                WinService();
                PC_LI.ForEach(o =>
                {
                    try
                    {
                        //创建站点
                        SiteConfig siteConfig = Transform.JsonToObject<SiteConfig>(Transform.ObjectToJsonString(o));
                        // The recorded copy's FileName is replaced by the running folder, so LC
                        // holds where the site lives rather than the archive name.
                        siteConfig.FileName = RunningFilePath + "\\" + o.SiteName + "\\";
                        LC.Sites.Add(siteConfig);
                        //解压站点
                        Seven_Zip.UnZip(DownloadFilePath + o.FileName, RunningFilePath + "\\" + o.SiteName + "\\");
                        //创建应用池
                        ApplicationPool pool = sm.ApplicationPools.FirstOrDefault(x => x.Name == o.SiteName);
                        // An existing pool with the site's name is reused as it is. AutoStart and
                        // AlwaysRunning are set only on new pools.
                        if (pool == null)
                        {
                            pool = sm.ApplicationPools.Add(o.SiteName);

                            pool.AutoStart = true;
                            pool.StartMode = StartMode.AlwaysRunning;
                           
                        }
                        //创建站点
                        Site site = sm.Sites.FirstOrDefault(x => x.Name == o.SiteName);
                        if (site == null)
                        {
                            site = sm.Sites.Add(o.SiteName, siteConfig.FileName, o.Port);
                            site.ServerAutoStart = true;
                            // The binding that Sites.Add creates for the port is set again
                            // explicitly, and the root application is pointed at the pool of the
                            // same name.
                            site.Bindings[0].EndPoint.Port = o.Port;
                            Application app = site.Applications["/"];
                            app.ApplicationPoolName = o.SiteName;
                            app.VirtualDirectories["/"].PhysicalPath = siteConfig.FileName;
                            // preloadEnabled together with the AlwaysRunning pool lets IIS start
                            // the application before its first request.
                            app.SetAttributeValue("preloadEnabled", true);
                        }
                        else
                        {
                            Logs.Add("站点已存在，跳过创建：" + Transform.ObjectToJsonString(o));
                        }
                        // Changes are committed per site, so sites handled before a failing one
                        // stay saved.
                        sm.CommitChanges();

                    }
                    catch (Exception ex)
                    {
                        throw new Exception("创建站点失败：" + ex.Message + "  失败站点：" + Transform.ObjectToJsonString(o));
                    }
                });
            }
        }
        /// <summary>
        /// 更新站点
        /// </summary>
        /// <param name="PC_LI">站点更新信息列表</param>
        /// <param name="DownloadFilePath">更新文件下载路径</param>
        /// <param name="RunningFilePath">站点运行路径</param>
        /// <param name="BackupFilePath">备份文件路径</param>
        public static void UpdateSite(List<SiteConfig> PC_LI, string DownloadFilePath, string RunningFilePath, string BackupFilePath)
        {
            PC_LI.ForEach(o =>
           {
               try
               {
                   //备份站点
                   Seven_Zip.FolderZip(RunningFilePath + "\\" + o.SiteName, BackupFilePath + o.SiteName + ".zip");
                   //解压站点
                   Seven_Zip.UnZip(DownloadFilePath + o.FileName, RunningFilePath + "\\" + o.SiteName);
               }
               catch (Exception ex)
               {
                   throw new Exception("更新站点失败：" + ex.Message + "  失败站点：" + Transform.ObjectToJsonString(o));
               }
           });
        }
        /// <summary>
        /// 修改节点
        /// </summary>
        /// <param name="domwebconfig"></param>
        /// <param name="wcs"></param>
        public static void ModifyXml(XmlDocument domwebconfig, WebConfigSetting wcs)
        {
            try
            {
                XmlNode node = domwebconfig.SelectSingleNode(wcs.Xpath);
                // ActionType 0 sets the attribute named AttrName on the matched node, 1 appends
                // Value as raw XML to the node's content, and any other value changes nothing.
                // With Xpath "/configuration/appSettings/add[@key='X']" and AttrName "value", type
                // 0 rewrites that entry's value.
                if (wcs.ActionType == 0)
                {
                    node.Attributes[wcs.AttrName].Value = wcs.Value;
                }
                else if (wcs.ActionType == 1)
                {
                    node.InnerXml = node.InnerXml + wcs.Value;
                }
            }
            catch (Exception ex)
            {
                // An XPath that matches nothing leaves node null, and the resulting exception is
                // wrapped here together with the setting's JSON.
                throw new Exception("节点更新异 -- " + ex.Message + " 节点更新内容" + Transform.ObjectToJsonString(wcs));
            }
        }
        public static void UpdateWebConfig(List<Web_Config> WC_LI, string RunningFilePath, string BackupFilePath)
        {
            WC_LI.ForEach(o =>
            {
                try
                {
                    string filepath = RunningFilePath + "\\" + o.SiteName + "\\Web.config";
                    // The file is zipped before any edit. Because Save comes after all the edits,
                    // one failing edit leaves the file on disk unchanged.
                    Seven_Zip.FileZip(filepath, BackupFilePath + o.SiteName + "_config.zip");
                    XmlDocument domwebconfig = new XmlDocument();
                    domwebconfig.Load(filepath);
                    o.wcs_li.ForEach(r => ModifyXml(domwebconfig, r));
                    domwebconfig.Save(filepath);
                }
                catch (Exception ex)
                {
                    throw new Exception("更新WEB.CONFIG失败：" + ex.Message + "  失败站点：" + Transform.ObjectToJsonString(o));

                }
            });
        }

        public static void IIS_Base_Config(ServerManager sm)
        {
            WebConfigurationManager.OpenWebConfiguration("C:\\WINDOWS\\System32\\inetsrv\\config\\applicationHost.config");
        }

        public void Recovery(string ProjectID)
        {

        }

        public static void WinService()
        {
            //aspnet_state
            using (ServiceController serviceController = new ServiceController())
            {
                // Targets aspnet_state on the local machine (".") and starts it only when it is
                // not already running.
                serviceController.ServiceName = "aspnet_state";
                serviceController.MachineName = ".";
                if (serviceController.Status != ServiceControllerStatus.Running)
                {
                    serviceController.Start();
                }
            }
        }


    }
}
