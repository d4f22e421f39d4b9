using System;
using System.Drawing;
using System.Runtime.InteropServices;
using DomainObjects.Inspection;
using Native;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using Xunit;

namespace TubeBase.Tests
{
    /// <summary>Distance monitoring reads GD (settings, system settings), so these tests set GD.Settings and put it back.</summary>
    public class DistanceMonitoringTests : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so this captures the settings in
        /// place before the test replaces them, and Dispose restores exactly that object.
        /// </summary>
        private readonly nqUserSettings previousSettings = GD.Settings;

        public DistanceMonitoringTests()
        {
            GD.Settings = CoreTests.NewUserSettings(new nqIlluminationSettings { { "DEFAULT", new nqIlluminationSetting() } });
        }

        public void Dispose()
        {
            GD.Settings = previousSettings;
        }

        /// <summary>
        /// This depends on the host having no distance-monitoring licence. With one, the first
        /// assertion fails before the switch is tried.
        /// </summary>
        [Fact]
        public void DistanceMonitoringIsRefusedWithoutLicenceWhateverTheDebugSwitchSays()
        {
            Assert.False(tsProductionLicense.IsDistanceMonitoringEnabled); // no licence file on this host
            var configuration = new nqSystemSettingDistanceMonitoring();
            Assert.False(configuration.Enabled);
            configuration.DebugDisableMeasurement = true;
            Assert.False(configuration.Enabled);
        }

        [Fact]
        public void WithoutLicenceNoZonesAreMadeNothingIsMeasuredAndNoProtocolIsWritten()
        {
            var settings = new nqMeasurementSettings();
            var data = new MeasurementData { Id = 1, ReferenceFailed = true };
            data.Reticles.Add(new Reticle { Location = new Point(30, 30) });
            settings.MeasurementZones.Add(data);
            // The shared instance is used. Every call below is expected to be a no-op while the
            // licence is missing.
            var monitoring = nqDistanceMonitoring.Instance;
            using (var image = TwoEdges(0, 0))
            {
                Assert.False(monitoring.Enabled);
                monitoring.CreateZones(settings, false);
                Assert.True(data.ReferenceFailed);                                 // zones were not made, so not marked either
                Assert.Null(monitoring.ProcessReferenceImageProfiles(image, false));
                monitoring.Start();
                Assert.False(monitoring.Running);
                Assert.Null(monitoring.DoMeasure(image, 1, 0, false));
                Assert.False(monitoring.DoCreateCsvFile);
            }
        }

        /// <summary>
        /// Blurred rising step with its middle value 120 at index 2. Indexes below 0 or above 4
        /// clamp to 40 or 200.
        /// </summary>
        private static readonly int[] Ramp = { 40, 60, 120, 180, 200 };

        /// <summary>120 x 60 image with two blurred rising edges, in the middle of pixel 30 + master and of pixel 90 + partner.</summary>
        private static ExclusiveNativeBuffer TwoEdges(int master, int partner)
        {
            var buffer = new ExclusiveNativeBuffer(0, 120, 60);
            for (int y = 0; y < 60; y++)
                for (int x = 0; x < 120; x++)
                {
                    // Ramp index 2 falls at x = 30 + master on the left half and at x = 90 +
                    // partner on the right half. Example: master -40 makes k = x + 12, which is at
                    // least 12 on the left half, so that half is plain 200 with no edge.
                    int k = x < 60 ? x - 28 - master : x - 88 - partner;
                    int v = Ramp[Math.Max(0, Math.Min(4, k))];
                    // Opaque gray pixel with equal R, G and B, 4 bytes per pixel, 120 pixels per
                    // row.
                    Marshal.WriteInt32(buffer.MemoryPtr, (y * 120 + x) * 4, unchecked((int)0xFF000000) | v << 16 | v << 8 | v);
                }
            return buffer;
        }

        private class Reticle : IReticleData
        {
            public Point Location { get; set; }
            public int ProcessingAreaWidth => 40;
            public int ProcessingAreaHeight => 9;
        }

        [Fact]
        public void ZoneMeasuresTheDistanceOfTwoEdgesAgainstTheReferenceWithinAndOutOfTolerance()
        {
            // Differences outside -0.5 to +0.5 mm mark the zone failed.
            var data = new MeasurementData { Id = 1, NegativeToleranceInMillimeter = -0.5, PositiveToleranceInMillimeter = 0.5 };
            data.Reticles.Add(new Reticle { Location = new Point(30, 30) });
            data.Reticles.Add(new Reticle { Location = new Point(90, 30) });
            var zone = new nqDistanceMonitoringZone(data);
            // This sets 0.25 mm per pixel on the settings object created for this test, so Dispose
            // discards it.
            GD.Settings.CameraResolution_mm = 0.25;
            using (var reference = TwoEdges(0, 0))
            using (var shifted = TwoEdges(2, 2))
            using (var apart = TwoEdges(2, -1))
            using (var blank = TwoEdges(-40, 0))
            {
                // The reference edges must be processed first, because every measurement is
                // compared against them.
                Assert.True(zone.ProcessReferenceImageProfile(reference, false).Succeeded);

                // Both edges are 2 px further right, so their distance is unchanged and the
                // difference is 0.00 mm.
                var result = zone.DoMeasure(shifted, 0, false, 5);         // both edges moved alike: the distance holds
                Assert.True(result.Succeeded);
                Assert.Equal("1;01;+0.00", result.CsvString);
                Assert.False(data.ResultFailed);
                Assert.Equal(5, data.ResultRepeatIndex);

                // The edges move +2 and -1 px, which is a 3 px change. At 0.25 mm/px that gives
                // 0.75 mm, beyond the 0.5 mm tolerance.
                result = zone.DoMeasure(apart, 0, false, 6);               // 3 px apart at 0.25 mm/px
                Assert.Equal(MeasurementFailure.PositionOutOfThreshold, result.MeasurementError);
                Assert.Equal(0.75, result.DifferenceInMillimeter, 6);
                Assert.Equal("1;02;+0.75", result.CsvString);
                Assert.True(data.ResultFailed);
                Assert.Equal("+0.75 mm", data.ResultText);

                result = zone.DoMeasure(blank, 0, false, 7);               // no master edge in the live image
                Assert.Equal(MeasurementFailure.EdgeSearchInImageFailed, result.MeasurementError);
                Assert.Equal("ERR#3", data.ResultText);
            }
        }
    }
}
