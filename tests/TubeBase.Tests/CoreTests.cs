/*
 * Exercises settings, folders, archiving, safe serialization, production data, system-provider
 * events, statistics and screen metrics. The constructor gives each test a fresh temp folder and a
 * new GD.Settings object. Tests that change other shared members of GD, such as StartParams flags
 * or static and provider events, undo those changes in finally blocks. Dispose removes the folder
 * with everything the tests wrote into it. SafeSample is the payload for the serialization test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using TubeSystem.Objects.Orders;
using Xunit;

namespace TubeBase.Tests
{
    /// <summary>
    /// A two-property payload whose defaults (0 and null) are what a load with no usable file or
    /// backup is expected to give back.
    /// </summary>
    public class SafeSample
    {
        public int Value { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// The central classes behind GD: user settings, production data, system provider, statistics, folders and safe serialization.
    /// They share GD, so they run one after the other in this class.
    /// </summary>
    public class CoreTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "TubeBaseCore_" + Guid.NewGuid().ToString("N"));

        public CoreTests()
        {
            Directory.CreateDirectory(folder);
            // Settings changed by a test, such as lanes, camera count or UseCoarseInspection, are
            // replaced here before the next test.
            GD.Settings = NewUserSettings(new nqIlluminationSettings { { "DEFAULT", new nqIlluminationSetting() } });
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Builds settings with one recipe per kind under the keys the tests select. The HR defect
        /// recipes are filled with each key's defaults, which gives, for example, SMALL a MinWidth
        /// of 4 and LARGE a MinHeight of 12.
        /// </summary>
        internal static nqUserSettings NewUserSettings(nqIlluminationSettings aIllumination)
        {
            var hrDefect = new nqHRDefectInspectionSettings();
            foreach (string key in new[] { "SMALL", "MEDIUM", "LARGE" })
            {
                var recipe = new nqHRDefectInspectionSetting();
                nqHRDefectInspectionSetting.CheckAndSetDefaultValues(recipe, key);
                hrDefect.Add(key, recipe);
            }
            return new nqUserSettings(GD.SystemSettings, GD.StartParams,
                new nqLightInspectionSettings { { "NORMAL", new nqLightInspectionSetting() } }, new nqLightInspectionSettings { { "NORMAL", new nqLightInspectionSetting() } },
                new nqColorInspectionSettings { { "NORMAL", new nqColorInspectionSetting() } }, new nqColorInspectionSettings { { "NORMAL", new nqColorInspectionSetting() } },
                new nqDefectInspectionSettings { { "MEDIUM", new nqDefectInspectionSetting() } }, hrDefect,
                new nqScanModeInspectionSettings { { "NORMAL", new nqScanModeInspectionSetting() } }, new nqSharpenVisualSettings { { "MEDIUM", new nqSharpenVisualSetting() } },
                aIllumination, new nqMeasurementSettings(), new nqWebViewingSettings { { "NORMAL", new nqWebViewingSetting() } });
        }

        [Fact]
        public void FoldersAndArchivedFilesAreMadeWhereTheCodeSays()
        {
            // installation layout below the base directory
            Assert.Equal(Path.Combine(nqDirectory.BasePath, "RENLATIXLog"), nqDirectory.pathLog);
            Assert.Equal(Path.Combine(nqDirectory.BasePath, "RENLATIXJobs", "NoJob"), nqDirectory.pathNoJobInJobs);
            Assert.Equal(Path.Combine(nqDirectory.BasePath, "RENLATIXProg", "TubeScanDLL"), nqDirectory.pathTubeScanDLLProg);

            // The timestamps are taken before and after the call, so the folder name is accepted
            // even if the minute changes during it.
            string before = DateTime.UtcNow.ToString("yyyy-MM-dd HH-mm");
            string made = nqDirectory.CreateDateTimeSubDir(folder, "Roll 7");
            string after = DateTime.UtcNow.ToString("yyyy-MM-dd HH-mm");
            Assert.True(Directory.Exists(made));
            Assert.Equal(folder, Path.GetDirectoryName(made));
            // The expected name is the minute timestamp, a space and the given suffix.
            Assert.Contains(Path.GetFileName(made), new[] { before + " Roll 7", after + " Roll 7" });

            // a second archived file of the same second is numbered
            string file = Path.Combine(folder, "job.xml");
            File.WriteAllText(file, "1");
            // The file is moved into an Archive folder next to it; the original is expected to be
            // gone afterwards.
            nqFile.CheckAndArchive(file, "Archive");
            File.WriteAllText(file, "2");
            // Giving the new file the creation time of the first archived copy forces both to want
            // the same name, which the test relies on to reach the numbering.
            File.SetCreationTimeUtc(file, File.GetCreationTimeUtc(Directory.GetFiles(Path.Combine(folder, "Archive"))[0]));
            nqFile.CheckAndArchive(file, "Archive");
            Assert.False(File.Exists(file));
            string[] archived = Directory.GetFiles(Path.Combine(folder, "Archive"), "job_*.xml");
            Assert.Equal(2, archived.Length);
            // The numbered copy holds the second content "2", so the first archive keeps the
            // unnumbered name.
            Assert.Contains(archived, a => a.EndsWith("_0001.xml") && File.ReadAllText(a) == "2");
        }

        [Fact]
        public void UserSettingsSelectRecipesByKeyAndHRPresetsGiveTheirValues()
        {
            nqUserSettings settings = GD.Settings;
            // The same instance is expected on repeated reads, not a new object per get.
            Assert.Same(settings.HRDefectInspectionSetting, settings.HRDefectInspectionSetting);
            // The lower-case key still selects the SMALL recipe, so key lookup is expected to
            // ignore case.
            settings.HRDefectInspectionSettingKeyName = "small";
            Assert.Equal(4, settings.HRDefectInspectionSetting.MinWidth);
            Assert.Equal(70, settings.HRDefectInspectionSetting.MinDensityInPercent);
            settings.HRDefectInspectionSettingKeyName = "LARGE";
            Assert.Equal(12, settings.HRDefectInspectionSetting.MinHeight);
            Assert.Equal(50, settings.HRDefectInspectionSetting.MinDensityInPercent);

            // The matrix variant takes the same per-key defaults; MEDIUM gives a MinWidth of 16.
            var matrix = new nqHRDefectInspectionSettingMatrix();
            nqHRDefectInspectionSetting.CheckAndSetDefaultValues(matrix, "MEDIUM");
            Assert.Equal(16, matrix.MinWidth);
            matrix.MinWidth = 5;
            nqHRDefectInspectionSetting.CheckAndSetDefaultValues(matrix, "LARGE");   // set values are kept
            Assert.Equal(5, matrix.MinWidth);

            // the EagleView illumination entry missing from the job is added and selected
            Assert.NotNull(settings.IlluminationSettingsEagleView);
            // An unknown key fails when it is assigned, not on a later read.
            Assert.Throws<KeyNotFoundException>(() => settings.SharpenVisualSettingKeyName = "HUGE");

            // in traversing camera simulation the simulated camera comes on top of the stripe cameras
            settings.NumberOfCamerasExpected = 2;
            // StartParams is not reset by the constructor, so the flag is switched back in
            // finally.
            GD.StartParams.TcGuiSimulation = true;
            try
            {
                Assert.Equal(2, settings.NumberOfStripeCamerasExpected);
                Assert.Equal(3, settings.GetFullNumberOfCamerasExpected());
            }
            finally
            {
                GD.StartParams.TcGuiSimulation = false;
            }
        }

        [Fact]
        public void SafeSerializationKeepsABackupAndRestoresItWhenTheFileIsDamaged()
        {
            string file = Path.Combine(folder, "sample.xml");
            nqSafeSerializationWrapper.SerializeToFile(new SafeSample { Value = 42, Name = "job" }, file, 1, "Sample");
            // The backup copy goes into a subfolder named BackupDirectoryName next to the file.
            Assert.True(File.Exists(Path.Combine(folder, BackupFileHandler.BackupDirectoryName, "sample.xml")));

            // Truncated XML makes the main file unreadable.
            File.WriteAllText(file, "<Sample><broken");
            SafeSample loaded = nqSafeSerializationWrapper.DeserializeFromFileOrDefault<SafeSample>(folder, "sample.xml", 1);
            Assert.Equal(42, loaded.Value);
            Assert.Equal("job", nqSafeSerializationWrapper.DeserializeFromFileOrDefault<SafeSample>(folder, "sample.xml", 1).Name);  // file restored

            // no backup: defaults
            File.WriteAllText(Path.Combine(folder, "other.xml"), "damaged");
            // A non-null instance with default values is returned; reading .Value on a null result
            // would throw instead.
            Assert.Equal(0, nqSafeSerializationWrapper.DeserializeFromFileOrDefault<SafeSample>(folder, "other.xml", 1).Value);
        }

        [Fact]
        public void ProductionDataRollChangeRaisesRollChange()
        {
            // Two enabled lanes, each 100 wide, side by side. The ticket's RepeatConfig is
            // expected to report their count of 2.
            GD.Settings.NumberOfLanes = 2;
            GD.Settings.Lanes = new[] { new LANEstruc { left_pos = 0, width = 100, enabled = true }, new LANEstruc { left_pos = 100, width = 100, enabled = true } };
            var production = new tsProductionData();
            production.CurrentlyLoadedJobName = "Label A";
            var tickets = new List<RollTicket>();
            // No production is running here, so every raised change must report inProduction as
            // false.
            tsProductionData.RollChangeHandler handler = (ticket, inProduction) => { Assert.False(inProduction); tickets.Add(ticket); };
            // RollChange is static, so the handler is removed in finally to keep it from seeing
            // other tests' tickets.
            tsProductionData.RollChange += handler;
            try
            {
                production.GenerateNewRollTicket();
                production.RollCounter++;
                // The tickets are expected to carry roll numbers 1 and then 2, following the
                // RollCounter increment between the calls.
                production.GenerateNewRollTicket();
            }
            finally
            {
                tsProductionData.RollChange -= handler;
            }
            Assert.Equal(2, tickets.Count);
            Assert.Same(production.CurrentRollTicket, tickets[1]);
            Assert.Equal(new[] { 1, 2 }, new[] { tickets[0].RollNumber, tickets[1].RollNumber });
            // The ticket's ArticleID comes from the loaded job name.
            Assert.Equal("Label A", tickets[1].ArticleID);
            Assert.Equal(2, tickets[1].RepeatConfig.LaneCount);

            // no camera: resetting the outputs answers done, the licence-gated switches refuse without a licence
            Assert.True(production.I2C_ResetDefectIO() && production.I2C_ResetFinalStopIO() && production.I2C_ResetSlowDownIO());
            GD.Settings.UseCoarseInspection = true;
            Assert.Null(Assembly.GetEntryAssembly());     // test host: the licence override stays off
            // Although UseCoarseInspection is on, the switch stays off without the licence.
            Assert.False(production.RunCoarseInspection);
        }

        [Fact]
        public void ProductionDataCameraRepeatYReportsReferenceValidityWhenPassingToOrFromZero()
        {
            var production = new tsProductionData();
            var seen = new List<string>();
            // The value before each assignment is kept here so the handler can log "old->new".
            int before = 0;
            // The handler reads CameraRepeatY inside the event, so the new value must already be
            // stored when the event is raised.
            SenderHandler handler = () => seen.Add(before + "->" + production.CameraRepeatY);
            GD.SystemProvider.ReferenceIsValidChangedEvent += handler;
            try
            {
                // 0→7 and 9→0 cross zero and raise the event. 7→9 and 0→0 do not, which gives
                // exactly two entries.
                foreach (int value in new[] { 7, 9, 0, 0 })
                {
                    before = production.CameraRepeatY;
                    production.CameraRepeatY = value;
                }
            }
            finally
            {
                GD.SystemProvider.ReferenceIsValidChangedEvent -= handler;
            }
            Assert.Equal(new[] { "0->7", "9->0" }, seen);
        }

        [Fact]
        public void TraversingCameraProductionDataReportsTheActiveRegistrationImage()
        {
            var seen = new List<string>();
            SenderHandler registration = () => seen.Add("registration image");
            SenderHandler stabilization = () => seen.Add("stabilization");
            GD.SystemProvider.TraversingCamera.ActiveVisibleRegistrationImageChanged += registration;
            GD.SystemProvider.TraversingCamera.ImageStabilizationEnabledChanged += stabilization;
            try
            {
                // Constructing and disposing must not raise either event, since only one entry is
                // expected in total.
                using (var production = new tsTCProductionData(new tsProductionData()))
                {
                    // Only the registration-image event may fire; the stabilization event must
                    // stay silent.
                    production.ActiveVisibleRegistrationImage = tsTCProductionData.VisibleRegistrationImage.Reference;
                }
            }
            finally
            {
                GD.SystemProvider.TraversingCamera.ActiveVisibleRegistrationImageChanged -= registration;
                GD.SystemProvider.TraversingCamera.ImageStabilizationEnabledChanged -= stabilization;
            }
            Assert.Equal(new[] { "registration image" }, seen);
        }

        [Fact]
        public void SystemProviderEventsReachTheirSubscribers()
        {
            // A new provider, not GD's, so its subscriptions end with this test.
            var provider = new nqSystemProvider();
            var seen = new List<string>();
            SenderHandler discard = () => seen.Add("discard");
            provider.DiscardReferenceImageEvent += discard;
            provider.DiscardReferenceImageEvent += discard;          // a second subscription of the same handler is ignored
            provider.ChangeWasteModeEvent += () => seen.Add("waste");
            provider.LoadJobEvent += (path, article) => seen.Add("load " + article);
            provider.TraversingCamera.DistanceBetweenImagesChanged += () => seen.Add("distance");

            // Both flags are raised by one call, in the order discard, then waste.
            provider.RaiseSystemEvents(SystemEvents.seDiscardReferenceImage | SystemEvents.seWasteModeChanged);
            provider.RaiseLoadJobEvent(folder, "Label A");
            provider.TraversingCamera.RaiseDistanceBetweenImagesChangedEvent();
            provider.DiscardReferenceImageEvent -= discard;
            // One removal cancels the single registration left after the ignored duplicate, so
            // this raise adds nothing.
            provider.RaiseDiscardReferenceImageEvent();

            Assert.Equal(new[] { "discard", "waste", "load Label A", "distance" }, seen);
        }

        [Fact]
        public void StatisticsFromGivenSamples()
        {
            // Statistics are published after every 2 samples, covering only those samples. The
            // times 10 and 20 give 10/15/20, and 30 and 50 give 30/40/50.
            GD.Settings.StatisticsGuiUpdateInterval = 2;
            var statistics = new nqStatistics(1000);
            var published = new List<string>();
            statistics.NewInspectionStatisticEvent += (min, average, max) => published.Add(min + "/" + average + "/" + max);
            statistics.NewLineLagStatisticEvent += (min, average, max) => published.Add("lag " + min + "/" + average + "/" + max);
            foreach (long time in new long[] { 10, 20, 30, 50 })
            {
                statistics.RegisterInspectionTime(time);
            }
            Assert.Equal(new[] { "10/15/20", "30/40/50" }, published);

            // lines: 3 stripes of the stripe height arrive, 2 stripes are processed
            int stripe = GD.Settings.CameraStripeHeight_lines;
            for (int i = 0; i < 3; i++)
            {
                // Stripe times 0, 100000 and 200000 on the clock the inline comment names.
                statistics.NewStripeArrived(new[] { 0 }, (ulong)(i * 100000), new int[1], 1);   // one stripe each 10 ms (10 MHz clock)
            }
            statistics.RepeatProcessed(stripe, stripe);
            // Three stripes have arrived. After the first processed stripe the lag is 2 stripes,
            // after the second it is 1, which gives LineLag = stripe. Those two samples publish
            // min stripe, average 1.5 × stripe and max 2 × stripe.
            statistics.RepeatProcessed(stripe, stripe);
            Assert.Equal(stripe, statistics.LineLag);
            Assert.Equal("lag " + stripe + "/" + 1.5 * stripe + "/" + 2 * stripe, published[2]);

            double mmPerStripe = GD.Settings.StripeCamera_EncoderStripeHeightWithOffset_mm_per_stripe * GD.Settings.StripeCamera_StaticStripeCorrectionFactor;
            // One stripe every 10 ms covers mmPerStripe mm per 0.01 s, which is mmPerStripe / 10
            // m/s. The check uses 9 decimals.
            Assert.Equal(mmPerStripe / 10.0, statistics.HardwareBasedShortAverageMachineSpeed_m_per_sec, 9);
        }

        [Fact]
        public void PresentationGivesMonitorSizeAndPixelsPerMillimetre()
        {
            Assert.Equal(Screen.PrimaryScreen.Bounds, nqPresentation.PrimaryMonitorRectangle);
            // The pixel density only has to fall in a plausible range, not match an exact value.
            Assert.InRange(nqPresentation.RealPrimaryMonitor_X_px_mm, 1.0, 20.0);
            Assert.InRange(nqPresentation.RealPrimaryMonitor_Y_px_mm, 1.0, 20.0);
        }
    }
}
