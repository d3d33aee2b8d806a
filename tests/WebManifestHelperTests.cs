/*
 * Tests WebManifestHelper against a manifest named webapp.manifest in the test output directory.
 * The constructor rewrites that file before each test. Results come back as a bool, and failures
 * are read from the helper's dwError field.
 */
using System;
using System.IO;
using Xunit;

namespace BradeNo.AspManifestHelpers.Tests
{
    public class WebManifestHelperTests
    {
        public WebManifestHelperTests()
        {
            ActivationContextHelperTests.WriteManifest(AppDomain.CurrentDomain.BaseDirectory + "webapp.manifest");
        }

        [Fact]
        public void ActivatesTheDefaultManifest()
        {
            WebManifestHelper helper = new WebManifestHelper();

            // Passing null is expected to activate the webapp.manifest written by the constructor.
            Assert.True(helper.ActivateWebManifest(null));
            Assert.Equal(0u, helper.dwError);
            Assert.True(helper.DeactivateWebManifest());
            Assert.Equal(0u, helper.dwError);
        }

        [Fact]
        public void ActivationRules()
        {
            WebManifestHelper helper = new WebManifestHelper();

            // With nothing activated, deactivation returns false.
            Assert.False(helper.DeactivateWebManifest());
            Assert.False(helper.ActivateWebManifest("missing.manifest"));
            Assert.Equal(2u, helper.dwError);

            Assert.True(helper.ActivateWebManifest("webapp.manifest"));
            // A second activation while one is active throws instead of returning false.
            Assert.Throws<ApplicationException>(() => helper.ActivateWebManifest("webapp.manifest"));
            Assert.True(helper.DeactivateWebManifest());

            // The context was released, so the next activation reads its own file.
            Assert.False(helper.ActivateWebManifest("missing.manifest"));
            Assert.Equal(2u, helper.dwError);
        }
    }
}
