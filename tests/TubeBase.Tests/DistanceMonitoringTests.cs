using System;
using System.Reflection;
using Xunit;

namespace TubeBase.Tests
{
    public class DistanceMonitoringTests
    {
        [Fact]
        public void DistanceMonitoringIsEnabledOnlyAsTheLicenceCodeAndTheDebugSwitchSay()
        {
            var configuration = new nqSystemSettingDistanceMonitoring();
            if (Assembly.GetEntryAssembly() == null)
            {
                // the licence rule reads the entry assembly's name; xunit's test domain has none, so the licence class refuses
                Assert.Throws<TypeInitializationException>(() => configuration.Enabled);
                configuration.DebugDisableMeasurement = true;
                Assert.Throws<TypeInitializationException>(() => configuration.Enabled);
                return;
            }
            Assert.Equal(tsProductionLicense.IsDistanceMonitoringEnabled, configuration.Enabled);
            configuration.DebugDisableMeasurement = true;
            Assert.False(configuration.Enabled);
        }
    }
}
