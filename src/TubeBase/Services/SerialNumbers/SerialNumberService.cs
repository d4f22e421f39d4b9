/*
 * Collects identification data for the installed system: a machine serial number taken from the
 * name of a license file next to the assembly, a system ID, and the serial numbers and models of
 * attached cameras. Initialize must run before the camera queries return anything. Until then the
 * list is empty and GetCameraModel answers with an empty string. Only camera serial numbers that
 * parse to a positive long are kept, and the public list is sorted numerically. IsStripeCamera
 * classifies a camera by the model stored for it.
 */
namespace TubeBase.Services.SerialNumbers
{
    using NLog;
    using JalbeNix.ServiceRegistry;
    using JalbeNix.ServiceRegistry.ServiceContracts;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using TubeSystem;

    public class SerialNumberService : ISerialNumberService
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private Dictionary<string, string> m_CameraModels = new Dictionary<string, string>();
        private List<string> m_cameraSerialNumbers = new List<string>();

        public SerialNumberService()
        {
            // Register is called on construction, before Initialize loads any data.
            this.Register();
        }

        public string[] CameraSerialNumbers
        {
            get { return this.m_cameraSerialNumbers.ToArray(); }
        }

        public string SystemID { get; private set; }

        public bool Initialized { get; private set; }

        public ServiceType ServiceType
        {
            get { return ServiceType.SerialNumberService; }
        }

        /// <summary>
        /// The Machine Serial Number or "00.000" if none was found
        /// </summary>
        public string MachineSerialNumber { get; private set; }

        public void Initialize()
        {
            string serialNumber = ParseSerialNumberFromLicFile();
            // A missing license file (null) and a file name with too few parts (empty string) both
            // fall back to "00.000".
            this.MachineSerialNumber = string.IsNullOrEmpty(serialNumber) ? "00.000" : serialNumber;

            this.SystemID = nqCpuID.SystemID;

            FillCameraSerialNumbers();
            this.Initialized = true;
        }

        private void FillCameraSerialNumbers()
        {
            var serialNumbersWithModels =
             CameraCheck.GetCameraInfos()
                        .Select(s => new { SerialNumber = s.SerNo, Model = s.Model });

            foreach (var serialNameWithModel in serialNumbersWithModels)
            {
                long lSerialNumber;
                if (long.TryParse(serialNameWithModel.SerialNumber, out lSerialNumber))
                {
                    if (lSerialNumber > 0)
                    {
                        this.m_cameraSerialNumbers.Add(serialNameWithModel.SerialNumber);
                        // Dictionary.Add throws if the same serial number appears twice, which
                        // would leave Initialize before Initialized is set.
                        this.m_CameraModels.Add(serialNameWithModel.SerialNumber, serialNameWithModel.Model);
                    }
                    else
                    {
                        logger.Warn("ignored camera with serialnumber <= 0: sn: {0} (model {1})", serialNameWithModel.SerialNumber, serialNameWithModel.Model);
                    }
                }
                else
                {
                    logger.Warn("found camera with unparseable serialnumber {0} (model {1}).", serialNameWithModel.SerialNumber, serialNameWithModel.Model);
                }
            }
            // Sorting is numeric rather than textual, so "9" comes before "10"; each entry already
            // passed TryParse, so Parse succeeds here.
            this.m_cameraSerialNumbers.Sort((x, y) => long.Parse(x).CompareTo(long.Parse(y)));
        }

        private static string ParseSerialNumberFromLicFile()
        {
            string licFilePath = GetLicFilePath();
            if (string.IsNullOrEmpty(licFilePath))
            {
                return null;
            }

            // e.g.: "ffe_16244_037_TubeScan.lic"
            string[] parts = Path.GetFileNameWithoutExtension(licFilePath).Split('_');
            // For "ffe_16244_037_TubeScan.lic" the parts are ffe, 16244, 037 and TubeScan, and the
            // third part, "037", is returned with its leading zero kept.
            if (parts.Length < 3)
            {
                logger.Warn("Couldn't read serial number from .lic file");
                // we use a razz value as return value instead of null
                // because if for the infofile we need something any how ;-)
                return string.Empty;
            }
            return parts[2];
        }

        private static string GetLicFilePath()
        {
            // Only the assembly directory itself is searched; if several license files match, the
            // first one in enumeration order is used.
            return Directory.EnumerateFiles(nqDirectory.AssemblyDirectory, "*TubeScan.lic", SearchOption.TopDirectoryOnly)
                            .FirstOrDefault();
        }

        public string GetCameraModel(string serialNumber)
        {
            // A serial number that is unknown, or was not loaded yet, yields an empty string
            // rather than an exception.
            if (!this.m_CameraModels.ContainsKey(serialNumber))
            {
                logger.Warn("query for unknown camera serialnumber {0} returning empty string", serialNumber);
                return string.Empty;
            }
            return this.m_CameraModels[serialNumber];
        }

        /// <summary>
        /// return true if camera with given serial number is a stripe camera (false for traverse camera).
        /// </summary>
        public bool IsStripeCamera(string serialNumber)
        {
            // An empty or whitespace model, including the unknown-serial case, counts as not a
            // stripe camera.
            if (string.IsNullOrWhiteSpace(this.GetCameraModel(serialNumber)))
            {
                logger.Warn("unknown camera returning 'false'", serialNumber);
                return false;
            }
            // Any known model other than UI125xLE-C counts as a stripe camera; the comparison is
            // exact and case-sensitive.
            return !this.m_CameraModels[serialNumber].Equals("UI125xLE-C");
        }
    }
}
