/*
 * Archives an existing file by renaming it with its creation-time stamp, and creates text files
 * whose creation time is written at once. It also holds the file names and name patterns the
 * program uses. CheckAndArchive and CreateText both take a path and change the file system. The
 * name members are plain static values or properties computed on each read. Most names are public
 * static fields that are not readonly, so any code can reassign them while the program runs.
 */
using System;
using System.IO;

namespace TubeBase
{

    /// <summary>
    /// Summary description for nqFile.
    /// </summary>
    /// 

    public static class nqFile
    {

        /// <summary>
        /// Does nothing when aFileName does not exist. Otherwise the file is moved, not copied, so
        /// after the call the original path is free for a new file.
        /// </summary>
        public static void CheckAndArchive(string aFileName, string aMoveToDirectory = null)
        {
            if (File.Exists(aFileName))
            {
                // The stamp uses the UTC creation time of the file, not the current time, so it
                // tells when the archived file was started.
                DateTime fileCreationTime = File.GetCreationTimeUtc(aFileName);
                string fileFullName = Path.GetFullPath(aFileName);
                string fileDirectory = Path.GetDirectoryName(fileFullName);
                string fileBase = Path.GetFileNameWithoutExtension(aFileName);
                string fileExtension = Path.GetExtension(aFileName);

                // For example, report.csv becomes report_<yyyyMMdd_HHmmss>.csv, with the stamp in
                // the format given here and no extension inside the base.
                string newFileBase = string.Format("{0}_{1:yyyyMMdd_HHmmss}", fileBase, fileCreationTime);
                string newFileName = string.Format("{0}{1}", newFileBase, fileExtension);

                string archiveFileBase = null;
                if (string.IsNullOrWhiteSpace(aMoveToDirectory))
                {
                    archiveFileBase = Path.Combine(fileDirectory, newFileBase);
                }
                else
                {
                    // A relative target folder is resolved against the file's own folder, not the
                    // working directory, and it is created when missing.
                    if (!Path.IsPathRooted(aMoveToDirectory))
                    {
                        aMoveToDirectory = Path.Combine(fileDirectory, aMoveToDirectory);
                    }
                    if (!Directory.Exists(aMoveToDirectory))
                    {
                        Directory.CreateDirectory(aMoveToDirectory);
                    }
                    archiveFileBase = Path.Combine(aMoveToDirectory, newFileBase);
                }

                string archiveFileName = archiveFileBase + fileExtension;
                // Each retry builds from this root, so clashes give _0001, then _0002, instead of
                // stacking suffixes. The four-digit format just widens past 9999.
                string archiveFileBaseRoot = archiveFileBase;
                int index = 1;
                while (File.Exists(archiveFileName))
                {
                    archiveFileBase = string.Format("{0}_{1:0000}", archiveFileBaseRoot, index);
                    archiveFileName = archiveFileBase + fileExtension;
                    ++index;
                }
                File.Move(fileFullName, archiveFileName);
            }
        }

        /// <summary>
        /// Returns a writer open at the end of an empty file, and the caller owns it and must
        /// dispose it. If the file is not found after creation, the first writer is returned as it
        /// is.
        /// </summary>
        public static StreamWriter CreateText(string path)
        {
            //
            // https://support.microsoft.com/en-us/kb/174268
            // File.CreateText doesn't update the File system metadata immediately like the other File.Create* functions.
            // Metadata is written to disk only when the file is closed

            // The next few lines are meant to fix our problem

            // Create the File
            StreamWriter sw = File.CreateText(path);

            // Close File (thusly forcing write of metadata to disk)
            if (File.Exists(path))
            {
                sw.Close();

                // On NET File.CreateText sets the LastAccessTime to 12:00 AM 1/1/1601
                DateTime accessTime = File.GetLastAccessTimeUtc(path);

                // Set the metadata (accesstime will now match creationtime)
                File.SetCreationTimeUtc(path, accessTime);

                // Re-open the file to continue writing
                sw = File.AppendText(path);
            }

            // Return
            return sw;
        }

        /// <summary>
        /// Each read formats the local time to milliseconds, so two reads give different names.
        /// Read the property once and keep the result when the same name is needed twice. The three
        /// properties below behave the same way.
        /// </summary>
        public static string TraverseCameraReferenceImageFileName { get { return string.Format("traverseRefImage_{0}.bmp", DateTime.Now.ToString("yyyyMMdd_HHmmss@fff")); } }
        public static string TraverseCameraLiveImageFileName { get { return string.Format("traverseLiveImage_{0}.bmp", DateTime.Now.ToString("yyyyMMdd_HHmmss@fff")); } }
        public static string TraverseCameraReferenceComputationFileName { get { return string.Format("traverseRefComputation_{0}.txt", DateTime.Now.ToString("yyyyMMdd_HHmmss@fff")); } }
        public static string TraverseCameraLiveComputationFileName { get { return string.Format("traverseLiveComputation_{0}.txt", DateTime.Now.ToString("yyyyMMdd_HHmmss@fff")); } }
        /// <summary>
        /// Coarse inspection wins when both flags are set. Null is returned when neither is set, so
        /// callers must handle a missing zones file name.
        /// </summary>
        public static string InspectionZonesFileName { get { return GD.Production.RunCoarseInspection ? LRInspectionZonesFileName : GD.Production.RunFineInspection ? HRInspectionZonesFileName : null; } }

        public static string DeveloperModeFileName = "DeveloperMode20140704";
        /// <summary>
        /// These are bare file names with no folder part.
        /// </summary>
        public static string TubeCalibrationIniFileName = "TubeCalibration.ini";
        public static string UserSettingsFileName = "init.xml";
        public static string SystemSettingsFileName = "SystemSettings.xml";
        public static string CylinderSettingsFileName = "CylinderCircumferences.xml";
        public static string SystemShutdownCookie = "SystemShutdownCookie";
        /// <summary>
        /// The {0} placeholder is filled through string.Format to build each simulation stream
        /// name.
        /// </summary>
        public static string SimulationStreamFileNamePattern = "Simulation {0}.raw";

        public static string DefinitionLRLightInspectionFileName = "LightInspectionSettings.xml";
        public static string DefinitionHRLightInspectionFileName = "HRLightInspectionSettings.xml";
        public static string DefinitionLRColorInspectionFileName = "ColorInspectionSettings.xml";
        public static string DefinitionHRColorInspectionFileName = "HRColorInspectionSettings.xml";
        public static string DefinitionLRDefectInspectionFileName = "DefectInspectionSettings.xml";
        public static string DefinitionHRDefectInspectionFileName = "HRDefectInspectionSettings.xml";
        public static string DefinitionScanModeInspectionFileName = "ScanModeInspectionSettings.xml";
        public static string DefinitionSharpenVisualSettingsFileName = "SharpenVisualSettings.xml";
        public static string QLinkEditorSettingsFileName = "QLinkEditorSettings.xml";
        public static string DistanceMonitoringResults = "DistanceMonitoringResults.csv";

        /// <summary>
        /// Both copy the pattern once at type initialization. Reassigning
        /// SimulationStreamFileNamePattern later does not change them, and each can be set on its
        /// own.
        /// </summary>
        public static string OutputSimulationStreamFileNamePattern = SimulationStreamFileNamePattern;
        public static string InputSimulationStreamFileNamePattern = SimulationStreamFileNamePattern;
        public static string CompanyLogoFileName = "CompanyLogo.jpg";
        public static string LogFileName = "TubeScan.log";
        public static string DefaultCameraIniFilenamePrefix = "ueye";
        public static string DefaultWhiteBalanceFilenamePrefix = "WhiteBalance";

        public static string ReferenceFileName = "reference.bmp";
        public static string ReferenceImageSequenceFileName = "ReferenceImageSequence.bmp";
        public static string LiveFileName = "live.bmp";
        public static string DefectFileName = "defect.bmp";
        public static string MinCombinedFileName = "min.bmp";
        public static string MinRedFileName = "min_red.bmp";
        public static string MinGreenFileName = "min_green.bmp";
        public static string MinBlueFileName = "min_blue.bmp";
        public static string MaxCombinedFileName = "max.bmp";
        public static string MaxRedFileName = "max_red.bmp";
        public static string MaxGreenFileName = "max_green.bmp";
        public static string MaxBlueFileName = "max_blue.bmp";

        public static string LRInspectionZonesFileName = "inspection.bmp";
        public static string HRInspectionZonesFileName = "hr_inspection.bmp";
        public static string HRInspectionFeatureMapFileName = "hr_feature_map.bmp";
        public static string TraversingCameraSyncLedsOffImageFileName = "TraversingCameraSyncLedsOffImage.bmp";
        public static string TraversingCameraSyncLedsOnImageFileName = "TraversingCameraSyncLedsOnImage.bmp";

        public static string ConfigFileName = "TubeScanConfig.txt";
        /// <summary>
        /// The debug and activity log names share the same value.
        /// </summary>
        public static string DebugLogFileName = "log.txt";
        public static string ActivityLogFileName = "log.txt";
        /// <summary>
        /// Date and time format for names of folders and files (sortable, no characters forbidden in paths)
        /// </summary>
        public static string CasualDateTimeFormat = "yyyy-MM-dd HH-mm-ss";
    }
}
