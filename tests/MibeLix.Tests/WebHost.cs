using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;

namespace MibeLix.Tests
{
    /// <summary>
    /// Runs a static scenario method of this assembly inside Mono's ASP.NET host (its own application
    /// domain; web.config = the tests' App.config), where HttpRuntime.Cache and sessions work as in a site.
    /// The scenario returns a string; an exception comes back as "!Type: message".
    /// </summary>
    public class WebHost : MarshalByRefObject
    {
        /// <summary>
        /// One host per database, reused by later runs. The key "" stands for the tests' own
        /// database.
        /// </summary>
        static readonly Dictionary<string, WebHost> hosts = new Dictionary<string, WebHost>();

        /// <param name="database">the database of the site's default connection (the tests' one when null)</param>
        public static string Run(Func<string> scenario, string database = null)
        {
            WebHost host;
            if (!hosts.TryGetValue(database ?? "", out host))
            {
                // A fresh directory with every assembly of the test output copied into bin, where
                // the ASP.NET host loads them from.
                string dir = Path.Combine(Path.GetTempPath(), "mibelix_web_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.Combine(dir, "bin"));
                foreach (var f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                    File.Copy(f, Path.Combine(dir, "bin", Path.GetFileName(f)));
                string config = File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
                File.WriteAllText(Path.Combine(dir, "web.config"), database == null ? config : config.Replace("Database=mibelix;", "Database=" + database + ";"));
                // The host lives in a new application domain and is reached through a proxy, which
                // is why WebHost derives from MarshalByRefObject.
                hosts[database ?? ""] = host = (WebHost)ApplicationHost.CreateApplicationHost(typeof(WebHost), "/", dir);
            }
            // Only the type and method names cross into the host's domain. The scenario must be a
            // parameterless static method, and no captured state goes with it.
            return host.Invoke(scenario.Method.DeclaringType.AssemblyQualifiedName, scenario.Method.Name);
        }

        public string Invoke(string type, string method)
        {
            try
            {
                return (string)Type.GetType(type).GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, null);
            }
            catch (TargetInvocationException e)
            {
                // The exception is flattened to a string, so nothing has to be serialized back
                // across domains.
                return "!" + e.InnerException.GetType().Name + ": " + e.InnerException.Message;
            }
        }

        /// <summary>
        /// A request context with an empty session, made the way a web request has it.
        /// </summary>
        public static HttpContext NewRequest()
        {
            var ctx = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
            // A new session id each time, with a 20-minute timeout, marked as new, in-process and
            // writable.
            SessionStateUtility.AddHttpSessionStateToContext(ctx, new HttpSessionStateContainer(Guid.NewGuid().ToString("N"), new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpContext.Current = ctx;
            return ctx;
        }

        /// <summary>
        /// A null lease keeps the proxy alive for as long as the test process holds it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
