/*
 * Covers the system settings file and the helpers around it. It tests saving and loading back,
 * refusing a newer file version, and falling back to defaults. It also tests illumination values
 * that depend on the hardware definition, language selection from the command line, number parsing
 * and image format names. Each test gets its own temp folder, removed on Dispose. Tests that
 * change the global system settings, the thread culture or the parsed command line put the old
 * values back in a finally block or a snapshot scope, because those are static and shared.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using AuxiliaryFunctions;
using TubeStorage.Xml;
using Xunit;

namespace TubeBase.Tests
{
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// Unique per test instance, so file-based tests do not see each other's settings.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "TubeBaseSettings_" + Guid.NewGuid().ToString("N"));

        public SettingsTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void SystemSettingsSaveAndLoadBackEqual()
        {
            // Values in several sub-configurations are moved away from their defaults, so the
            // round trip shows that each one is saved.
            var settings = new nqSystemSettings { CurrentLanguage = nqLanguage.nqGerman, bMetric = false };
            settings.HardwareDefinition.HasMainUVLight = true;
            settings.StripeCameraConfiguration.CameraHShift = 12;
            settings.WasteConfiguration.Mode = "LANE";
            settings.WasteConfiguration.ActivationCount = 9;
            settings.DefectViewEnhancementConfiguration.EnhancedRectangleThicknessInPixel = 3;
            // Real length is user length plus offset: 400.5 + (-0.25) = 400.25, which is checked
            // after loading.
            settings.CylinderSettings.Add(new nqCylinderSetting("C400") { UserEnteredLength_mm = 400.5, LengthOffset_mm = -0.25 });
            settings.DistanceMonitoringConfiguration.InitialNumberOfPixelsPerProcessingLine = 8;
            settings.DistanceMonitoringConfiguration.MaximumNumberOfPixelsPerProcessingLine = 10;
            settings.ZoneProcessingConfiguration.MaskColor = Color.FromArgb(128, 10, 20, 30);

            settings.Save(folder);
            nqSystemSettings loaded = nqSystemSettings.Load(folder);

            Assert.Equal(nqLanguage.nqGerman, loaded.CurrentLanguage);
            Assert.False(loaded.bMetric);
            Assert.True(loaded.HardwareDefinition.HasMainUVLight);
            Assert.Equal(12, loaded.StripeCameraConfiguration.CameraHShift);
            // Mode is stored as the text "LANE" and read back as the enum value wmLaneWaste.
            Assert.Equal(nqWasteMode.wmLaneWaste, loaded.WasteConfiguration.EnumMode);
            Assert.Equal(9, loaded.WasteConfiguration.ActivationCount);
            Assert.Equal(3, loaded.DefectViewEnhancementConfiguration.EnhancedRectangleThicknessInPixel);
            Assert.Equal(400.25, loaded.CylinderSettings.ElementFromName("C400").RealLength_mm);
            Assert.Equal(1, loaded.CylinderSettings.Count);
            Assert.Equal(10, loaded.DistanceMonitoringConfiguration.MaximumNumberOfPixelsPerProcessingLine);
            Assert.Equal(8, loaded.DistanceMonitoringConfiguration.InitialNumberOfPixelsPerProcessingLine);
            // Compared by ARGB value, because Color equality also compares how the colour was
            // named, not only its channels.
            Assert.Equal(Color.FromArgb(128, 10, 20, 30).ToArgb(), loaded.ZoneProcessingConfiguration.MaskColor.ToArgb());
        }

        [Fact]
        public void SystemSettingsFileOfNewerVersionIsRefused()
        {
            var settings = new nqSystemSettings { CurrentLanguage = nqLanguage.nqFrench };
            // Writes a file stamped one version above the version this code reads.
            CustomXmlSerializer.SerializeToFile(settings, Path.Combine(folder, nqSystemSettings.FileName), nqSystemSettings.FileVersion + 1,
                nqSystemSettings.RootName, "test", FileOptions.None);

            // Direct deserialization refuses the newer file, whereas nqSystemSettings.Load gives
            // defaults instead, English among them.
            Assert.Throws<NotSupportedException>(() =>
                CustomXmlDeserializer.DeserializeFromFileOrNull<nqSystemSettings>(folder, nqSystemSettings.FileName, nqSystemSettings.FileVersion));
            Assert.Equal(nqLanguage.nqEnglish, nqSystemSettings.Load(folder).CurrentLanguage);
        }

        [Fact]
        public void SystemSettingsLoadGivesDefaultsForMissingOrDamagedFile()
        {
            Assert.Equal(nqLanguage.nqEnglish, nqSystemSettings.Load(folder).CurrentLanguage);
            // A truncated XML file also gives defaults, metric units among them, rather than an
            // exception.
            File.WriteAllText(Path.Combine(folder, nqSystemSettings.FileName), "<SystemSettings Version=\"1\"><CurrentLanguage>");
            Assert.True(nqSystemSettings.Load(folder).bMetric);
        }

        [Fact]
        public void DefaultSystemSettingsKeepTheJobsRepeatHeightAndLetProductionStart()
        {
            // The snapshot scope puts the global data back afterwards, because this test replaces
            // the system settings and touches production data.
            using (new GlobalDataSnapshot())
            {
                GD.SystemSettings = nqSystemSettings.Load(folder);
                GlobalDataSnapshot.SetStripeCameras(1, 64, 64, 0);
                // Repeat heights of 62 and 150 mm are both kept as set with the default settings.
                GD.Settings.PhysicalRepeatHeight_mm = 62;
                Assert.Equal(62, GD.Settings.PhysicalRepeatHeight_mm);
                GD.Settings.PhysicalRepeatHeight_mm = 150;
                Assert.Equal(150, GD.Settings.PhysicalRepeatHeight_mm);
                Assert.Equal(40, GD.Settings.WebMovementXMax);

                GD.Production.InitAfterLoad();
                // After InitAfterLoad, the stripe height in encoder pulses must land between 1 and
                // 1000.
                Assert.InRange(GD.Settings.StripeCamera_EncoderStripeHeightWithOffset_pulses, 1, 1000);
            }
        }

        [Fact]
        public void IlluminationFlashTimesAreQuantisedOrClampedByFpgaType()
        {
            // The global settings are swapped for defaults and put back in finally, because the
            // illumination limits are read from them.
            nqSystemSettings saved = GD.SystemSettings;
            try
            {
                GD.SystemSettings = new nqSystemSettings();
                var light = new nqIlluminationSetting();

                // With the default hardware, out-of-range values are clamped: 300 down to 200, 10
                // up to 40, and a delay of -500 up to -100.
                light.WhiteLightFlashDuration_us = 300;
                Assert.Equal(200u, light.WhiteLightFlashDuration_us);
                light.UVLightFlashDuration_us = 10;
                Assert.Equal(40u, light.UVLightFlashDuration_us);
                light.BackLight1FlashDelay_us = -500;
                Assert.Equal(-100, light.BackLight1FlashDelay_us);

                // With the 5M570 FPGA, a duration of 50 comes back as 51, and the front light
                // reports 51.2; 0 stays 0.
                GD.SystemSettings.HardwareDefinition.HasFpgaType5M570 = true;
                light.WhiteLightFlashDuration_us = 50;
                Assert.Equal(51u, light.WhiteLightFlashDuration_us);
                Assert.Equal(51.2, light.FrontLightFlashDurationInMicrons);
                light.WhiteLightFlashDuration_us = 0;
                Assert.Equal(0u, light.WhiteLightFlashDuration_us);
            }
            finally
            {
                GD.SystemSettings = saved;
            }
        }

        [Fact]
        public void IlluminationLightsAreEnabledOnlyWhenInstalled()
        {
            nqSystemSettings saved = GD.SystemSettings;
            try
            {
                GD.SystemSettings = new nqSystemSettings();
                // Both lights are requested on, but with no light installed the white light still
                // reads false.
                var light = new nqIlluminationSetting { WhiteLightEnabled = true, UVLightEnabled = true };
                Assert.False(light.WhiteLightEnabled);

                GD.SystemSettings.HardwareDefinition.HasMainFrontLight = true;
                // The stored request shows once the hardware has a main front light. The UV light
                // stays off, because none is installed.
                Assert.True(light.WhiteLightEnabled);
                Assert.False(light.UVLightEnabled);
            }
            finally
            {
                GD.SystemSettings = saved;
            }
        }

        [Fact]
        public void LanguageComesFromCommandLineOrSettings()
        {
            // The thread cultures and the parsed command line are process-wide state, so they are
            // restored in finally.
            Thread thread = Thread.CurrentThread;
            CultureInfo culture = thread.CurrentCulture, uiCulture = thread.CurrentUICulture;
            try
            {
                var settings = new nqSystemSettings { CurrentLanguage = nqLanguage.nqItalian };
                // With no arguments, the language comes from the settings, Italian here.
                CommandLineParser.Arguments.Parse(new string[0]);
                TubeScanLanguages.InitLanguage(settings);
                Assert.Equal("it", thread.CurrentUICulture.TwoLetterISOLanguageName);

                // "-l:fr" sets the thread culture to French without changing the stored language.
                CommandLineParser.Arguments.Parse(new[] { "-l:fr" });
                TubeScanLanguages.InitLanguage(settings);
                Assert.Equal("fr", thread.CurrentCulture.TwoLetterISOLanguageName);
                Assert.Equal(nqLanguage.nqItalian, settings.CurrentLanguage);

                // "/ls:de" sets the resource culture to German and also writes German into the
                // settings.
                CommandLineParser.Arguments.Parse(new[] { "/ls:de" });
                TubeScanLanguages.InitLanguage(settings);
                Assert.Equal("de", TubeResources.UserMessages.Culture.TwoLetterISOLanguageName);
                Assert.Equal(nqLanguage.nqGerman, settings.CurrentLanguage);
            }
            finally
            {
                CommandLineParser.Arguments.Parse(new string[0]);
                thread.CurrentCulture = culture;
                thread.CurrentUICulture = uiCulture;
            }
        }

        [Fact]
        public void TextToNumberAcceptsCommaOrPointAndFallsBack()
        {
            // Both comma and point are read as decimal separators, and text with no number gives
            // the fallback 7.
            Assert.Equal(1.5, nqTextToNumericConverters.ToDouble("1,5", 7));
            Assert.Equal(-2.25, nqTextToNumericConverters.ToDouble("-2.25", 7));
            Assert.Equal(7, nqTextToNumericConverters.ToDouble("abc", 7));
        }

        [Fact]
        public void ImageFileFormatParsesNameGuiNameAndNumber()
        {
            // Conversions return the shared format instances, found by name, by display name or by
            // number. An empty string gives the default, and an unknown name throws
            // InvalidCastException.
            Assert.Same(ImageFileFormat.PNG, (ImageFileFormat)"png");
            Assert.Same(ImageFileFormat.TIFF, (ImageFileFormat)"Tiff image");
            Assert.Same(ImageFileFormat.BMP, (ImageFileFormat)0);
            Assert.Same(ImageFileFormat.Default, (ImageFileFormat)"");
            Assert.Throws<InvalidCastException>(() => (ImageFileFormat)"gif");
            // The type converter renders JPEG as "JPG".
            Assert.Equal("JPG", new ImageFileFormatConverter().ConvertToInvariantString(ImageFileFormat.JPEG));
        }
    }
}
