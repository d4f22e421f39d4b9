using Xunit;

namespace TubeBase.Tests
{
    public class DistanceMonitoringTests
    {
        [Fact]
        public void DistanceMonitoringIsRefusedWithoutLicenceWhateverTheDebugSwitchSays()
        {
            Assert.False(tsProductionLicense.IsDistanceMonitoringEnabled); // no licence file on this host
            var configuration = new nqSystemSettingDistanceMonitoring();
            Assert.False(configuration.Enabled);
            configuration.DebugDisableMeasurement = true;
            Assert.False(configuration.Enabled);
            Assert.False(GD.SystemSettings.DistanceMonitoringConfiguration.Enabled);
        }
    }
}
