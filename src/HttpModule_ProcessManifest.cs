/*
 * Makes the webapp.manifest file in the application base directory the process-default
 * side-by-side activation context when the module initializes. Init calls the static
 * ActivationContextHelper.CreateProcessContext and treats a process default that is already set as
 * success. For any other failure it traces and throws. With debugging enabled, it traces whether
 * the context was created or already existed.
 */
using System;
using System.Web;
using System.IO;
using System.Diagnostics;

namespace BradeNo.AspManifestHelpers
{
    public class HttpModule_ProcessManifest : IHttpModule
    {
        #region IHttpModule Members

        public string ModuleName
        {
            get { return "HttpModule_ProcessManifest"; }
        }

        public void Dispose()
        {
        }

        public void Init(HttpApplication application)
        {
            string AppFullDir = AppDomain.CurrentDomain.BaseDirectory;
            string manifestPath = Path.Combine(AppFullDir, "webapp.manifest");

            uint dwError = 0;
            bool bCreated = ActivationContextHelper.CreateProcessContext(manifestPath, AppDomain.CurrentDomain.BaseDirectory, out dwError);
            // Once one Init call in the process succeeds, later calls get
            // ERROR_SXS_PROCESS_DEFAULT_ALREADY_SET, so that code is allowed through instead of
            // throwing.
            if (!bCreated && ActivationContextHelper.ERROR_SXS_PROCESS_DEFAULT_ALREADY_SET != dwError)
            {
                string oStr = string.Format("HttpModule_ProcessManifest.Init: " +
                    "Cannot create process-default win32 sxs context, error={0} manifest={1} url={2}",
                    dwError, manifestPath, HttpRuntime.UsingIntegratedPipeline ? null : application.Context.Request.Url);
                Trace.WriteLine(oStr, "HttpModule_ProcessManifest");
                throw new ApplicationException(oStr);
            }

            // Ouput Info
            if (application.Context.IsDebuggingEnabled)
            {
                string errStatus = ((bCreated) ? "Activation context created." : "Activation context already existed.");
                string oStr = string.Format("{0}; Init; manifest={1}; {2}", DateTime.Now.ToString(), manifestPath, errStatus);
                Trace.WriteLine(oStr, "HttpModule_ProcessManifest");
            }
        }

        #endregion
    }
}
