/*
 * Finds and installs one license for the process and keeps the protection object, the key that
 * opened it and the file path in static state shared by every caller. InstallLicense returns early
 * once an object is installed. Otherwise it gathers candidate license files and tries keys in a
 * fixed order: each camera serial, then the simulation id if given or else SystemID, then
 * SystemIDLong, CpuCode and CpuCodeSlow. Each key is tried against every candidate file, newest
 * first, and the first file that loads wins.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;

using TubeBase;
using TubeScanProtection;

namespace Brilato.Licensing
{
    /// <summary>
    /// Wrapper for interface in order to have no namespace for the clients
    /// </summary>
    public static class tsLicense
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Computed once, when the class is first used, as the directory of the entry assembly, or
        /// of this assembly when there is no entry assembly.
        /// </summary>
        public readonly static string LicenseDir = GetLicenseDir();

		/// <summary>
		/// Controls access to the installed interface object
		/// </summary>
		public static nqIFeatureProtection FeatureProtection { get; private set; } = null;

		/// <summary>
		/// Installation code for lookup
		/// </summary>
		public static string InstallationCode { get; private set; } = null;

        /// <summary>
        /// Short file name (without path) of the license file
        /// </summary>
        public static string FileName { get; private set; }

        public static bool InstallLicense(string[] aCamerasSN, string path, string simser)
        {
            // Later calls report success without doing anything, so the license chosen first stays
            // for the process lifetime.
            if (FeatureProtection != null)
            {
                return true;
            }

            // With no candidate files, it fails before trying any key.
            if (!GetLicenseFiles(path).Any())
            {
                logger.Warn("No license file found in directories {0} and {1}!", LicenseDir, path);
                return false;
            }

            if (!InstallInterfaceWithCameraSerialNumber(aCamerasSN, path))
            {
                // Exceptions from the processor-id chain are not caught here and reach the caller.
                InstallInterfaceWithProcessorID(path, simser);
            }

            if (FeatureProtection != null)
            {
                logger.Info("Successfully loaded license file '{0}' for license id '{1}'", FeatureProtection.FileWithPath, InstallationCode);
                return true;
            }
            else
            {
                return false;
            }
        }

        private static bool InstallInterfaceWithCameraSerialNumber(string[] aCamerasSN, string path)
        {
            if (aCamerasSN != null)
            {
                foreach (var cameraSN in aCamerasSN)
                {
                    try
                    {
                        logger.Info("Try loading license for camera {0}", cameraSN);
                        // Throws when no candidate file opens with this serial, so the loop moves
                        // on; the first serial that opens any file ends the search.
                        InstallProtectedInterface(cameraSN, path);
                        return true;
                    }
                    catch
                    {
                        continue;
                    }
                }
                // Reached only when serials were given and none worked; a null array returns false
                // without this warning.
                logger.Warn("No valid license file for a camera serial number found. Trying with SystemID/CpuCode");
            }
            return false;
        }

        private static void InstallInterfaceWithProcessorID(string path, string simser)
        {
            try
            {
                // A simulation id replaces SystemID as the first attempt, but if it fails the same
                // SystemIDLong, CpuCode and CpuCodeSlow fallbacks follow.
                if (simser != null)
                {
                    logger.Info("Try loading simulation license for {0}", simser);
                    InstallProtectedInterface(simser, path);
                }
                else
                {
                    logger.Info("Try loading license for SystemID {0}", nqCpuID.SystemID);
                    InstallProtectedInterface(nqCpuID.SystemID, path);
                }
            }
            catch
            {
                try
                {
                    logger.Info("Try loading license for SystemIDLong {0}", nqCpuID.SystemIDLong);
                    InstallProtectedInterface(nqCpuID.SystemIDLong, path);
                }
                catch
                {
                    try
                    {
                        logger.Info("Try loading license for CpuCode {0}", nqCpuID.CpuCode);
                        InstallProtectedInterface(nqCpuID.CpuCode, path);
                    }
                    catch
                    {
                        // The last attempt runs only when CpuCodeSlow differs from CpuCode; when
                        // they are equal, the CpuCode failure is rethrown instead of retrying the
                        // same key.
                        string id = nqCpuID.CpuCodeSlow;
                        if (id != nqCpuID.CpuCode)
                        {
                            logger.Info("Try loading license for SlowCpuCode {0}", id);
                            InstallProtectedInterface(id, path);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads, decrypts and installs the protection DLL
        /// </summary>
        /// <param name="code">License id used as decryption key</param>
        /// <param name="path">Additional directory to search for license files</param>
        static void InstallProtectedInterface(string code, string path)
        {
            // The file list is enumerated again on each call, so every key is tried against all
            // current candidates, newest first.
            foreach (var licenseFilePath in GetLicenseFiles(path))
            {
                try
                {
                    FeatureProtection = nqProtectedInterface.InstallProtectedInterfaceFrom(licenseFilePath, code, null /* aTamperFile */, null /* aClassName */);
                    // These are set only after a successful load, so a failing key leaves earlier
                    // values as they were.
                    InstallationCode = code;
                    FileName= licenseFilePath;
                    return;
                }
                catch (Exception e)
                {
                    logger.Info(e, "Couldn't load license file {0} with LicenseID '{1}'", licenseFilePath, code);
                }
            }
            // Signals the callers' fallback chains to try the next key.
            throw new Exception("No valid license file found");
        }

        static string GetLicenseDir()
        {
            UriBuilder uri = new UriBuilder((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).CodeBase);
            // Unescaping turns e.g. "%20" in the code-base URI path back into a space before the
            // directory part is taken.
            return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
        }

        static IEnumerable<string> GetLicenseFiles(string path)
        {
            var files = Directory.EnumerateFiles(LicenseDir, "*TubeScan.lic", SearchOption.TopDirectoryOnly);

            if (Directory.Exists(path))
            {
                // Union drops paths that appear twice as the same string, e.g. when the configured
                // path equals the assembly directory.
                files = files.Union(Directory.EnumerateFiles(path, "*TubeScan.lic", SearchOption.TopDirectoryOnly));
            }

            // GetDirectoryName of the current directory yields its parent.
            var mainDir = Path.GetDirectoryName(Environment.CurrentDirectory);
            if (Directory.Exists(mainDir))
            {
                files = files.Union(Directory.EnumerateFiles(mainDir, "*TubeScan.lic", SearchOption.TopDirectoryOnly));
            }

            // Files with the latest last write time come first, so a freshly replaced license is
            // tried before older ones.
            return files.OrderByDescending(x => File.GetLastWriteTime(x));
        }

    }
}
