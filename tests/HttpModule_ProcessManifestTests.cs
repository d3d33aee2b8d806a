/*
 * Builds a throwaway ASP.NET application folder from the example site and the test output's
 * assemblies. It starts that application in its own application domain through ApplicationHost and
 * sends Default.aspx requests through HttpRuntime. Host derives from MarshalByRefObject, so the
 * test calls it across the domain boundary and gets back the rendered page as a string.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using Xunit;

namespace BradeNo.AspManifestHelpers.Tests
{
    /// <summary>
    /// Runs the example application (example/web.config and Default.aspx) through ASP.NET's own
    /// pipeline, in a new application domain, so that HttpModule_ProcessManifest is loaded from web.config.
    /// </summary>
    public class HttpModule_ProcessManifestTests
    {
        public class Host : MarshalByRefObject
        {
            public string Process(string query)
            {
                StringWriter writer = new StringWriter();
                HttpRuntime.ProcessRequest(new SimpleWorkerRequest("Default.aspx", query, writer));
                return writer.ToString();
            }
        }

        private static Host CreateHost(bool withManifest)
        {
            // This climbs four folders from the test output directory to reach the example site.
            string example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "example");
            // A new GUID-named folder keeps each host separate. The trailing separator lets the
            // later lines append file names directly.
            string app = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(app + "bin");
            File.Copy(Path.Combine(example, "web.config"), app + "web.config");
            File.Copy(Path.Combine(example, "Default.aspx"), app + "Default.aspx");
            if (withManifest)
            {
                File.Copy(Path.Combine(example, "webapp.manifest"), app + "webapp.manifest");
            }
            // The pattern also matches names that continue after ".dll". Copying them into bin
            // lets the new domain load the Host type and the helpers.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll*"))
            {
                File.Copy(file, app + "bin" + Path.DirectorySeparatorChar + Path.GetFileName(file));
            }

            return (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", app);
        }

        [Fact]
        public void ServesThePageWithTheManifest()
        {
            Host host = CreateHost(true);
            string response = host.Process("");
            Assert.Contains("activated=True dwError=0", response);
            Assert.Contains("deactivated=True dwError=0", response);
            // The query string names a manifest file that does not exist, so activation is
            // expected to fail with error 2.
            Assert.Contains("activated=False dwError=2", host.Process("manifest=missing.manifest"));
        }

        [Fact]
        public void FailsWithoutTheManifest()
        {
            Assert.Contains("Cannot create process-default win32 sxs context, error=2", CreateHost(false).Process(""));
        }
    }
}
