/*
 * Checks that EnsureKey creates a missing orientation as a copy of NORMAL and returns the same
 * object on later calls. The copy is separate, so changing it leaves NORMAL as it was.
 */
using Xunit;

namespace TubeBase.Tests
{
    public class WebViewingSettingsTests
    {
        [Fact]
        public void EnsureKeyAddsACopyOfTheNormalOrientation()
        {
            var settings = nqWebViewingSettings.CreateDefault();
            settings["NORMAL"].MirrorUpDown = true;

            nqWebViewingSetting inverted = settings.EnsureKey("INVERTED");
            inverted.RotateLiveImage = true;

            Assert.Same(inverted, settings["INVERTED"]);
            Assert.Same(inverted, settings.EnsureKey("INVERTED"));
            Assert.True(inverted.MirrorUpDown);
            Assert.False(settings["NORMAL"].RotateLiveImage);
        }
    }
}
