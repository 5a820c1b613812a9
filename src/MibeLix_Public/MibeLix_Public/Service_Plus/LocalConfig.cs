/*
 * Holds local installation settings: a project identifier and lists of site and database
 * configurations, each behind a plain property.
 */
using System.Collections.Generic;
using EB_CORE.Transform;

namespace MibeLix.Installation
{
    public class LocalConfig
    {
        private string projectID;
        /// <summary>
        /// Lists stay null until assigned; getters hand back the stored list itself, so callers'
        /// edits change this object.
        /// </summary>
        private List<SiteConfig> sites;
        private List<DBConfig> dbUsers;
        public string ProjectID
        {
            get { return projectID; }
            set { projectID = value; }
        }
        public List<SiteConfig> Sites
        {
            get { return sites; }
            set { sites = value; }
        }
        public List<DBConfig> DBUsers
        {
            get { return dbUsers; }
            set { dbUsers = value; }
        }
    }
    /// <summary>
    /// 客户端信息
    /// </summary>
    public class ClientData
    {
    }
}
