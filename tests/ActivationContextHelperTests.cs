/*
 * Tests the ActivationContextHelper lifecycle: create a context from a manifest, activate it for a
 * cookie, deactivate with that cookie, then release it or clear the helper. Each test makes its
 * own helper and reads failures from the out dwError code. xUnit builds a new class instance for
 * every test, so m_manifest is a fresh temp file each time. The process-default context can be set
 * only once per process, so that test tolerates earlier calls.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace BradeNo.AspManifestHelpers.Tests
{
    public class ActivationContextHelperTests
    {
        #region helpers

        /// <summary>
        /// Writes a plain assembly manifest to a new temporary file and returns its path.
        /// </summary>
        internal static string WriteManifest(string path)
        {
            // WriteAllText replaces any existing content, so the same path can be rewritten. The
            // manifest holds only an assembly identity, which is enough for the create calls below
            // to succeed.
            File.WriteAllText(path, "<assembly xmlns=\"urn:schemas-microsoft-com:asm.v1\" manifestVersion=\"1.0\">" +
                "<assemblyIdentity name=\"Tests\" version=\"1.0.0.0\" type=\"win32\" /></assembly>");
            return path;
        }

        /// <summary>
        /// GetTempFileName creates an empty file and returns its path. WriteManifest then fills
        /// that file.
        /// </summary>
        private readonly string m_manifest = WriteManifest(Path.GetTempFileName());

        #endregion

        [Fact]
        public void ContextLife()
        {
            ActivationContextHelper ach = new ActivationContextHelper();
            uint dwError;

            // This passes the temp folder as the second argument, while the other tests pass null.
            // Both are expected to succeed.
            Assert.True(ach.CreateContext(m_manifest, Path.GetTempPath(), out dwError));
            IntPtr cookie = ach.ActivateContext(out dwError);
            Assert.NotEqual(IntPtr.Zero, cookie);
            Assert.True(ach.DeactivateContext(cookie, out dwError));
            Assert.True(ach.ReleaseContext(out dwError));
            // After a successful release, dwError is expected to be zero.
            Assert.Equal(0u, dwError);
        }

        [Fact]
        public void CreateContextErrors()
        {
            ActivationContextHelper ach = new ActivationContextHelper();
            uint dwError;

            // An empty manifest path is expected to fail with invalid parameter.
            Assert.False(ach.CreateContext("", null, out dwError));
            Assert.Equal(ActivationContextHelper.ERROR_INVALID_PARAMETER, dwError);

            Assert.False(ach.CreateContext(m_manifest + ".missing", null, out dwError));
            Assert.Equal(2u, dwError);
            // The failed create leaves the helper without a context, so activation returns
            // IntPtr.Zero and reports an invalid handle.
            Assert.Equal(IntPtr.Zero, ach.ActivateContext(out dwError));
            Assert.Equal(ActivationContextHelper.ERROR_INVALID_HANDLE, dwError);

            Assert.True(ach.CreateContext(m_manifest, null, out dwError));
            // A helper holds one context, so a second create fails until Clear or ReleaseContext
            // frees the first.
            Assert.False(ach.CreateContext(m_manifest, null, out dwError));
            Assert.Equal(ActivationContextHelper.ERROR_ALREADY_INITIALIZED, dwError);
            ach.Clear();
        }

        [Fact]
        public void ActivationRules()
        {
            ActivationContextHelper ach = new ActivationContextHelper();
            uint dwError;

            // A held context is reused, so the missing path is never read.
            Assert.True(ach.CreateContext(m_manifest, null, out dwError));
            IntPtr cookie = ach.CreateAndActivate(m_manifest + ".missing", null, out dwError);
            Assert.NotEqual(IntPtr.Zero, cookie);
            // A zero cookie is refused with an invalid handle, and the real cookie stays active,
            // so the next deactivation still succeeds.
            Assert.False(ach.DeactivateContext(IntPtr.Zero, out dwError));
            Assert.Equal(ActivationContextHelper.ERROR_INVALID_HANDLE, dwError);
            Assert.True(ach.DeactivateContext(cookie, out dwError));
            ach.Clear();
        }

        [Fact]
        public void ReleaseAndClearFreeTheHelper()
        {
            ActivationContextHelper ach = new ActivationContextHelper();
            uint dwError;

            Assert.True(ach.CreateContext(m_manifest, null, out dwError));
            Assert.True(ach.ReleaseContext(out dwError));
            // The first release left nothing held, so releasing again reports an invalid handle.
            Assert.False(ach.ReleaseContext(out dwError));
            Assert.Equal(ActivationContextHelper.ERROR_INVALID_HANDLE, dwError);
            // After a release or Clear, the same helper can create a context again.
            Assert.True(ach.CreateContext(m_manifest, null, out dwError));
            ach.Clear();
            Assert.True(ach.CreateContext(m_manifest, null, out dwError));
            ach.Clear();
        }

        [Fact]
        public void ProcessContextIsSetOnce()
        {
            uint dwError;

            // Another test may already have set the process default; a repeat always fails.
            ActivationContextHelper.CreateProcessContext(m_manifest, null, out dwError);
            // The earlier call's result is ignored, but this call must fail whether or not it was
            // the first in the process.
            Assert.False(ActivationContextHelper.CreateProcessContext(m_manifest, null, out dwError));
            Assert.Equal(ActivationContextHelper.ERROR_SXS_PROCESS_DEFAULT_ALREADY_SET, dwError);
        }

        [Fact]
        public void ThreadIdDiffersBetweenThreads()
        {
            uint main = ActivationContextHelper.GetCurrentThreadId();
            uint other = 0;
            // The lambda writes the captured local. Join makes that write visible before the
            // assertions read it.
            Thread thread = new Thread(() => other = ActivationContextHelper.GetCurrentThreadId());
            thread.Start();
            thread.Join();

            // Repeated calls on the same thread must return the same id.
            Assert.Equal(main, ActivationContextHelper.GetCurrentThreadId());
            Assert.NotEqual(main, other);
        }
    }
}
