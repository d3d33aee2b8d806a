/*
 * Wraps the Win32 side-by-side activation context API through P/Invoke into Kernel32. Each
 * instance holds at most one context handle in m_hActCtx. CreateContext fills that handle, and
 * ActivateContext pushes it onto the calling thread and returns a cookie. DeactivateContext pops
 * it using that cookie, and ReleaseContext or Clear frees the handle and sets it back to zero.
 * Instance methods take lock(this) around every check and change of the handle. The static
 * CreateProcessContext sets a process-default context and keeps no handle. Failures come back
 * through an out dwError holding a Win32 code, which is 0 on success.
 */
using System;
using System.Runtime.InteropServices;

namespace BradeNo.AspManifestHelpers
{
    public class ActivationContextHelper : IDisposable
    {
        /// <summary>
        /// Zero means no context is held, and every nonzero check in this class relies on that.
        /// </summary>
        private IntPtr m_hActCtx;
        private const int ACTCTX_FLAG_ASSEMBLY_DIRECTORY_VALID = 0x004;
        private const int ACTCTX_FLAG_SET_PROCESS_DEFAULT = 0x010;
        /// <summary>
        /// CreateActCtx reports failure with a handle of -1, not zero, so results are compared
        /// against this value.
        /// </summary>
        private const Int32 INVALID_HANDLE_VALUE = -1;

        public ActivationContextHelper()
        {
            m_hActCtx = IntPtr.Zero;
        }

        #region IDisposable Members

        void IDisposable.Dispose()
        {
            // Since hActCtx is allocated via unmanaged code, we
            // have to call Clear in order to prevent memory leaks.

            Clear();
        }

        /// <summary>
        /// Clear the handle in a thread-safe manner.
        /// </summary>
        public void Clear()
        {
            lock (this)
            {
                // Because of the zero check, Clear can run more than once, for example from
                // Dispose after ReleaseContext, without releasing a handle twice.
                if (m_hActCtx.ToInt64() != 0)
                {
                    ReleaseActCtx(m_hActCtx);
                }
                m_hActCtx = IntPtr.Zero;
            }
        }

        #endregion

        #region declarations

        public const uint ERROR_INVALID_PARAMETER = 87;
        public const uint ERROR_ALREADY_INITIALIZED = 1247;
        public const uint ERROR_INVALID_HANDLE = 6;
        public const uint ERROR_SXS_PROCESS_DEFAULT_ALREADY_SET = 14011;

        /// <summary>
        /// The ACTCTX structure is passed by ref to CreateActCtx, so its field order must match the
        /// native layout, and cbSize is set from Marshal.SizeOf.
        /// </summary>
        struct ACTCTX
        {
            public Int32 cbSize;
            public UInt32 dwFlags;
            public string lpSource;
            public UInt16 wProcessorArchitecture;
            public UInt16 wLangId;
            public string lpAssemblyDirectory;
            public string lpResourceName;
            public string lpApplicationName;
        }

        [DllImport("Kernel32.dll", EntryPoint = "CreateActCtx", SetLastError = true)]
        static extern IntPtr CreateActCtx(ref ACTCTX actctx);

        [DllImport("Kernel32.dll", EntryPoint = "ActivateActCtx", SetLastError = true)]
        static extern bool ActivateActCtx(IntPtr hActCtx, out IntPtr cookie);

        [DllImport("Kernel32.dll", EntryPoint = "DeactivateActCtx", SetLastError = true)]
        static extern bool DeactivateActCtx(UInt32 dwFlags, IntPtr cookie);

        [DllImport("Kernel32.dll", EntryPoint = "ReleaseActCtx", SetLastError = true)]
        static extern void ReleaseActCtx(IntPtr hActCtx);

        [DllImport("Kernel32.dll", EntryPoint = "GetCurrentThreadId", SetLastError = true)]
        public static extern UInt32 GetCurrentThreadId();
        #endregion

        /// <summary>
        /// The handle created here is not stored in any instance, so neither Clear nor
        /// ReleaseContext ever releases it. The result is true exactly when the handle is not -1.
        /// </summary>
        static public bool CreateProcessContext(string manifestPath, string rootFolder, out uint dwError)
        {
            // A null or empty path is rejected before any native call, with
            // ERROR_INVALID_PARAMETER.
            if (manifestPath == null || "" == manifestPath)
            {
                dwError = ERROR_INVALID_PARAMETER;
                return false;
            }

            ACTCTX actctx = new ACTCTX();
            actctx.cbSize = Marshal.SizeOf(typeof(ACTCTX));
            actctx.dwFlags = ACTCTX_FLAG_SET_PROCESS_DEFAULT;
            actctx.lpSource = manifestPath;

            // The directory flag is added only when a folder is given, which turns the flags from
            // 0x010 into 0x014.
            if (rootFolder != null && "" != rootFolder)
            {
                actctx.lpAssemblyDirectory = rootFolder;
                actctx.dwFlags |= ACTCTX_FLAG_ASSEMBLY_DIRECTORY_VALID;
            }
            dwError = 0;

            IntPtr hActCtx = CreateActCtx(ref actctx);
            if (INVALID_HANDLE_VALUE == hActCtx.ToInt64())
            {
                // Because SetLastError is true, the code calling GetLastWin32Error straight after
                // CreateActCtx gets that call's error.
                dwError = (uint)Marshal.GetLastWin32Error();
            }
            return (INVALID_HANDLE_VALUE != hActCtx.ToInt64());
        }

        /// <summary>
        /// Creates a context without activating it. If a handle is already held, the call fails
        /// with ERROR_ALREADY_INITIALIZED, so the caller must release it first.
        /// </summary>
        public bool CreateContext(string manifestPath, string rootFolder, out uint dwError)
        {
            if (manifestPath == null || "" == manifestPath)
            {
                dwError = ERROR_INVALID_PARAMETER;
                return false;
            }

            ACTCTX actctx = new ACTCTX();
            actctx.cbSize      = Marshal.SizeOf(typeof(ACTCTX));
            actctx.dwFlags     = 0;
            actctx.lpSource    = manifestPath;

            if (rootFolder != null && "" != rootFolder)
            {
                actctx.lpAssemblyDirectory = rootFolder;
                actctx.dwFlags |= ACTCTX_FLAG_ASSEMBLY_DIRECTORY_VALID;
            }
            bool bRet = true;
            dwError = 0;

            // The structure is filled outside the lock, because only the check-and-create of the
            // handle has to be exclusive.
            lock (this)
            {
                if (m_hActCtx.ToInt64() != 0)
                {
                    dwError = ERROR_ALREADY_INITIALIZED;
                    bRet = false;
                }
                else
                {
                    m_hActCtx = CreateActCtx(ref actctx);
                    if (INVALID_HANDLE_VALUE == m_hActCtx.ToInt64())
                    {
                        dwError = (uint)Marshal.GetLastWin32Error();
                        // The handle is reset from -1 to zero so that the nonzero checks elsewhere
                        // never treat a failed creation as a held context.
                        m_hActCtx = IntPtr.Zero;
                        bRet = false;
                    }
                }
            }
            return bRet;
        }

        /// <summary>
        /// Returns IntPtr.Zero on failure. dwError is ERROR_INVALID_HANDLE when no context was
        /// created, and otherwise the native error.
        /// </summary>
        public IntPtr ActivateContext(out uint dwError)
        {
            IntPtr cookie = IntPtr.Zero;
            dwError = 0;

            lock (this)
            {
                if (m_hActCtx.ToInt64() == 0)
                {
                    dwError = ERROR_INVALID_HANDLE;
                }
                else if (!ActivateActCtx(m_hActCtx, out cookie))
                {
                    cookie      = IntPtr.Zero;
                    dwError     = (uint)Marshal.GetLastWin32Error();
                }
            }
            return cookie;
        }

        /// <summary>
        /// An already held context is activated as it is, so a second call with a different path
        /// still activates the first manifest. The lock is reentrant, which lets the nested
        /// CreateContext and ActivateContext calls on the same thread take it again. If creation
        /// fails, the cookie stays zero and dwError comes from CreateContext.
        /// </summary>
        public IntPtr CreateAndActivate(string manifestPath, string rootFolder, out uint dwError)
        {
            IntPtr cookie = IntPtr.Zero;

            lock (this)
            {
                if (m_hActCtx.ToInt64() != 0 || CreateContext(manifestPath, rootFolder, out dwError))
                {
                    cookie = ActivateContext(out dwError);
                }
            }
            return cookie;
        }

        /// <summary>
        /// The cookie must be one that ActivateContext returned. A zero cookie or a missing handle
        /// fails with ERROR_INVALID_HANDLE and no native call is made.
        /// </summary>
        public bool DeactivateContext(IntPtr cookie, out uint dwError)
        {
            bool bRet = true;
            dwError = 0;

            lock (this)
            {
                if (m_hActCtx.ToInt64() == 0 || IntPtr.Zero == cookie)
                {
                    dwError = ERROR_INVALID_HANDLE;
                    bRet = false;
                }
                else if (!DeactivateActCtx(0, cookie))
                {
                    dwError         = (uint)Marshal.GetLastWin32Error();
                    bRet            = false;
                }
            }
            return bRet;
        }

        /// <summary>
        /// Frees the handle like Clear does, but returns false with ERROR_INVALID_HANDLE when there
        /// is nothing to release.
        /// </summary>
        public bool ReleaseContext(out uint dwError)
        {
            bool bRet = true;
            dwError = 0;

            lock (this)
            {
                if (m_hActCtx.ToInt64() == 0)
                {
                    dwError = ERROR_INVALID_HANDLE;
                    bRet = false;
                }
                else
                {
                    ReleaseActCtx(m_hActCtx);
                    m_hActCtx = IntPtr.Zero;
                    bRet = true;
                }
            }
            return bRet;
        }


    }
}
