// Stand-in for IIS's management API (Microsoft.Web.Administration): only the members MibeLix's
// IIS_Ctrl calls. It manages no web server; it keeps the sites and application pools that were
// added or set, per server name, so a caller can read them back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Microsoft.Web.Administration
{
    public enum StartMode { OnDemand, AlwaysRunning }

    public class ServerManager : IDisposable
    {
        static readonly Dictionary<string, ServerManager> servers = new Dictionary<string, ServerManager>();

        public SiteCollection Sites { get; } = new SiteCollection();
        public ApplicationPoolCollection ApplicationPools { get; } = new ApplicationPoolCollection();

        /// <summary>
        /// Returns one shared instance per server name, created on the first call and kept in a
        /// static table, instead of connecting to a remote server as the real API does.
        /// </summary>
        public static ServerManager OpenRemote(string serverName)
        {
            lock (servers)
            {
                ServerManager sm;
                if (!servers.TryGetValue(serverName, out sm))
                    servers[serverName] = sm = new ServerManager();
                return sm;
            }
        }

        /// <summary>
        /// Changes are kept as they are made.
        /// </summary>
        public void CommitChanges()
        {
        }

        public void Dispose()
        {
        }
    }

    public class ApplicationPool
    {
        public string Name { get; set; }
        public bool AutoStart { get; set; }
        public StartMode StartMode { get; set; }
    }

    public class ApplicationPoolCollection : List<ApplicationPool>
    {
        public ApplicationPool Add(string name)
        {
            var pool = new ApplicationPool { Name = name };
            Add(pool);
            return pool;
        }
    }

    public class Binding
    {
        public IPEndPoint EndPoint { get; set; }
    }

    public class VirtualDirectory
    {
        public string Path { get; set; }
        public string PhysicalPath { get; set; }
    }

    public class VirtualDirectoryCollection : List<VirtualDirectory>
    {
        public VirtualDirectory this[string path]
        {
            get { return this.FirstOrDefault(o => o.Path == path); }
        }
    }

    public class Application
    {
        public string Path { get; set; }
        public string ApplicationPoolName { get; set; }
        public VirtualDirectoryCollection VirtualDirectories { get; } = new VirtualDirectoryCollection();
        public Dictionary<string, object> Attributes { get; } = new Dictionary<string, object>();

        /// <summary>
        /// Stores any attribute name and value as given, unlike the real API, which checks the name
        /// against the configuration schema.
        /// </summary>
        public void SetAttributeValue(string attributeName, object value)
        {
            Attributes[attributeName] = value;
        }
    }

    public class ApplicationCollection : List<Application>
    {
        public Application this[string path]
        {
            get { return this.FirstOrDefault(o => o.Path == path); }
        }
    }

    public class Site
    {
        public string Name { get; set; }
        public bool ServerAutoStart { get; set; }
        public List<Binding> Bindings { get; } = new List<Binding>();
        public ApplicationCollection Applications { get; } = new ApplicationCollection();
    }

    public class SiteCollection : List<Site>
    {
        public Site Add(string name, string physicalPath, int port)
        {
            var site = new Site { Name = name };
            site.Bindings.Add(new Binding { EndPoint = new IPEndPoint(IPAddress.Any, port) });
            var app = new Application { Path = "/" };
            app.VirtualDirectories.Add(new VirtualDirectory { Path = "/", PhysicalPath = physicalPath });
            site.Applications.Add(app);
            Add(site);
            return site;
        }
    }
}
