using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using TubeStorage.Xml;

namespace TubeBase
{
    /// <summary>
    /// The machine's system settings: hardware, cameras, waste, cylinders and user-interface options, stored in SystemSettings.xml.
    /// </summary>
    public class nqSystemSettings
    {
        public const string FileName = "SystemSettings.xml";
        public const string RootName = "SystemSettings";

        /// <summary>
        /// The newest file version this class writes and reads.
        /// </summary>
        public const int FileVersion = 1;

        /// <summary>
        /// TraversingCameraConfiguration has only a getter and needs this instance as its parent,
        /// so it is set here rather than inline.
        /// </summary>
        public nqSystemSettings()
        {
            TraversingCameraConfiguration = new nqSystemSettingTraversingCamera(this);
        }

        public nqLanguage CurrentLanguage { get; set; } = nqLanguage.nqEnglish;

        /// <summary>
        /// Lengths are shown in metric units (true) or imperial units (false).
        /// </summary>
        public bool bMetric { get; set; } = true;

        public bool TraversingCameraExpected { get; set; }

        /// <summary>
        /// Web length of one encoder pulse; by default one stripe-camera line (the user settings' 0.3125 mm camera resolution).
        /// </summary>
        public double StripeCamera_EncoderResolution_mm { get; set; } = 0.3125;

        /// <summary>
        /// Same default as the stripe camera, one 0.3125 mm line per pulse.
        /// </summary>
        public double TraversingCamera_EncoderResolution_mm { get; set; } = 0.3125;

        /// <summary>
        /// Longest repeat a job may set (the user settings clamp PhysicalRepeatHeight_mm to it).
        /// </summary>
        public double MaxPhysicalRepeatHeight_mm { get; set; } = 1000;

        /// <summary>
        /// Widest web movement a job may set; by default the user settings' 40 px at 0.3125 mm.
        /// </summary>
        public double WebMovementLimit_mm { get; set; } = 12.5;

        public double RegistrationSampleZoneUIWidth_mm { get; set; }

        public double RegistrationSampleZoneUIHeight_mm { get; set; }

        public nqSystemSettingHardwareDefinition HardwareDefinition { get; } = new nqSystemSettingHardwareDefinition();

        public nqSystemSettingStripeCamera StripeCameraConfiguration { get; } = new nqSystemSettingStripeCamera();

        public nqSystemSettingTraversingCamera TraversingCameraConfiguration { get; }

        public nqSystemSettingWasteConfiguration WasteConfiguration { get; } = new nqSystemSettingWasteConfiguration();

        public nqSystemSettingDefectViewEnhancement DefectViewEnhancementConfiguration { get; } = new nqSystemSettingDefectViewEnhancement();

        public nqSystemSettingDistanceMonitoring DistanceMonitoringConfiguration { get; } = new nqSystemSettingDistanceMonitoring();

        public nqCylinderSettings CylinderSettings { get; } = new nqCylinderSettings();

        public nqSystemSettingsDefectQueue DefectQueueConfiguration { get; } = new nqSystemSettingsDefectQueue();

        public nqSystemSettingSnapshotRecording SnapshotRecordingConfiguration { get; } = new nqSystemSettingSnapshotRecording();

        public nqSystemSettingZoneProcessing ZoneProcessingConfiguration { get; } = new nqSystemSettingZoneProcessing();

        public nqSystemSettingPlacement PlacementConfiguration { get; } = new nqSystemSettingPlacement();

        /// <summary>
        /// The traversing camera's calibration points (stepper position to image X) per web-viewing mode.
        /// </summary>
        public nqTraversingCameraCalibrationPositions TraversingCameraCalibrationSettings { get; } = new nqTraversingCameraCalibrationPositions();

        /// <summary>
        /// The operators who logged in last, the current one first.
        /// </summary>
        public List<string> RecentOperators { get; set; } = new List<string>();

        public bool ShowDefectQueue { get; set; }

        /// <summary>
        /// Number of repeats the reference image spans.
        /// </summary>
        public int RepeatsInReferenceImage { get; set; } = 2;

        /// <summary>
        /// Derived on each read. The default of 2 gives 1, and 0 repeats gives -1.
        /// </summary>
        public int RepeatsInReferenceImageMinus1
        {
            get { return this.RepeatsInReferenceImage - 1; }
        }

        /// <summary>
        /// Default caps of 10000 stored defects and 100000 repeats per roll.
        /// </summary>
        public int MaximumNumberOfDefectStorageEntries { get; set; } = 10000;

        /// <summary>
        /// Capacity of the roll defect histories (repeats per roll).
        /// </summary>
        public int MaximumNumberOfRepeatsPerRoll { get; set; } = 100000;

        /// <summary>
        /// Machine speed and timing statistics from the cameras' hardware time stamps (true) or the computer's (false).
        /// </summary>
        public bool UseHardwareBasedTimingStatistic { get; set; }

        /// <summary>
        /// Reads the system settings from aDirectory; defaults when the file is missing, unreadable or of a newer version.
        /// </summary>
        public static nqSystemSettings Load(string aDirectory)
        {
            return CustomXmlDeserializer.DeserializeFromFileOrDefault<nqSystemSettings>(aDirectory, FileName, FileVersion);
        }

        /// <summary>
        /// Writes the system settings to aDirectory.
        /// </summary>
        public void Save(string aDirectory)
        {
            // FileOptions.WriteThrough sends the writes through the system cache straight to the
            // disk.
            CustomXmlSerializer.SerializeToFile(this, Path.Combine(aDirectory, FileName), FileVersion, RootName, nqTubeScanVersion.TubeScanAssemblyVersion, FileOptions.WriteThrough);
        }
    }

    public static class nqRandomExtensions
    {
        /// <summary>
        /// Returns a random number in the range [0, max).
        /// </summary>
        public static double NextDouble(this Random rand, double max)
        {
            return rand.NextDouble() * max;
        }

        /// <summary>
        /// Returns a random number in the range [min, max).
        /// </summary>
        public static double NextDouble(this Random rand, double min, double max)
        {
            // With min 2 and max 5, the result is 2 + r × 3, which lies in [2, 5). If max < min,
            // the range is reversed and the result lies in (max, min].
            return min + rand.NextDouble() * (max - min);
        }
    }

    public static class nqRectangleExtensions
    {
        public static int MidX(this Rectangle rect)
        {
            // Integer division truncates. Left 10 with Width 5 gives 12, where the RectangleF
            // version gives 12.5.
            return rect.Left + rect.Width / 2;
        }

        public static int MidY(this Rectangle rect)
        {
            return rect.Top + rect.Height / 2;
        }

        public static float MidX(this RectangleF rect)
        {
            return rect.Left + rect.Width / 2f;
        }

        public static float MidY(this RectangleF rect)
        {
            return rect.Top + rect.Height / 2f;
        }
    }
}
