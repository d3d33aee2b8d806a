using System;
using System.Diagnostics;
using System.Web;

namespace BradeNo.AspManifestHelpers
{
    /// <summary>
    /// Activates a manifest from the application folder around a call. Every successful
    /// ActivateWebManifest must be paired with DeactivateWebManifest.
    /// </summary>
    public class WebManifestHelper
    {
        private ActivationContextHelper m_ach;
        private IntPtr m_cookie;
        public uint dwError;

        public WebManifestHelper()
        {
            m_ach = new ActivationContextHelper();
            m_cookie = IntPtr.Zero;
        }

        ~WebManifestHelper()
        {
            // An exception thrown on the finalizer thread would end the process, so this is traced.
            if (IntPtr.Zero != m_cookie)
            {
                Trace.WriteLine("~WebManifestHelper: Manifest must be explicitly deactivated!", "WebManifestHelper");
            }
            m_ach.Clear();
        }

        public bool DeactivateWebManifest()
        {
            dwError = 0;

            if (IntPtr.Zero == m_cookie)
            {
                return false;
            }

            bool bRetval = m_ach.DeactivateContext(m_cookie, out dwError);
            // The cookie is cleared and the context released even when deactivation fails, so a
            // later activation is not blocked and creates the context from its own file.
            m_cookie = IntPtr.Zero;
            m_ach.Clear();
            return bRetval;
        }

        public bool ActivateWebManifest(string fileName)
        {
            if (fileName == null)
            {
                fileName = "webapp.manifest";
            }

            if (IntPtr.Zero != m_cookie)
            {
                throw new ApplicationException("ActivateWebManifest: Manifest is already activated - must deactivate first!");
            }

            string AppFullDir = AppDomain.CurrentDomain.BaseDirectory;
            // The name is appended without a separator, which relies on BaseDirectory ending in
            // one.
            string manifestPath = AppFullDir + fileName;

            m_cookie = m_ach.CreateAndActivate(manifestPath, AppFullDir, out dwError);
            return (IntPtr.Zero != m_cookie);
        }
    }
}
