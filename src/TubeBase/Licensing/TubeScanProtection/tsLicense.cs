/*
 * Finds the license file beside the entry assembly and tries to open it with one candidate code
 * after another until one works. Camera serial numbers come first in the given order, then the
 * system ID and the CPU code, and last the slow CPU code if it differs. The first success sets
 * FeatureProtection and InstallationCode, which LicenseService then reads; once set,
 * InstallLicense returns true at once. The directory and file path are computed once, when the
 * class is first used.
 */
using global::TubeScanProtection;
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TubeBase.Licensing.TubeScanProtection
{
  internal static class tsLicense
  {
    /// <summary>
    /// Null until a code succeeds.
    /// </summary>
    internal static nqIFeatureProtection FeatureProtection { get; private set; } = null;
    public static string InstallationCode { get; private set; } = null;

    public static readonly string LicenseDir = GetLicenseDir();
    /// <summary>
    /// First file in the directory ending in TubeScan.lic, or null if there is none; it is
    /// initialized after LicenseDir because static initializers run in textual order.
    /// </summary>
    public static readonly string LicenseFilePath = GetLicenseFile();

    private static Logger logger = LogManager.GetCurrentClassLogger();

    private static string LicenseFile => Path.GetFileName(LicenseFilePath);

    public static bool InstallLicense(string[] aCamerasSN)
    {
      // Only the first successful install counts; later calls do not reload the file.
      if (FeatureProtection != null) { return true; }

      if (String.IsNullOrWhiteSpace(LicenseFilePath))
      {
        logger.Warn("No license file found in directory {0}!", LicenseDir);
        return false;
      }

      logger.Info("Try loading license file {0}.", LicenseFilePath);

      // Camera serial numbers are tried before hardware codes; the hardware fallback runs only
      // when none of them opens the file.
      if (!InstallInterfaceWithCameraSerialNumber(aCamerasSN))
      {
        // When every hardware code fails, the exception from here is not caught in this method and
        // reaches the caller.
        InstallInterfaceWithProcessorID();
      }

      if (FeatureProtection != null)
      {
        logger.Info("Successfully loaded license file '{0}' for license id '{1}'", LicenseFile, InstallationCode);
        return true;
      }

      return false;
    }

    private static bool InstallInterfaceWithCameraSerialNumber(string[] aCamerasSN)
    {
      // A null array goes straight to the hardware codes; an empty array first logs the warning
      // below.
      if (aCamerasSN == null) { return false; }
      foreach (string sn in aCamerasSN)
      {
        try
        {
          logger.Info("Try loading license for camera {0}", sn);
          InstallProtectedInterface(sn);
          // Stops at the first serial number that decrypts and loads; each failing one has already
          // been logged by InstallProtectedInterface.
          return true;
        }
        catch
        {
          continue;
        }
      }
      logger.Warn("No valid license file for a camera serial number found. Trying with SystemID/CpuCode");
      return false;
    }

    private static void InstallInterfaceWithProcessorID()
    {
      try
      {
        logger.Info("Try loading license for SystemID {0}", nqCpuID.SystemID);
        InstallProtectedInterface(nqCpuID.SystemID);
      }
      catch
      {
        try
        {
          logger.Info("Try loading license for CpuCode {0}", nqCpuID.CpuCode);
          InstallProtectedInterface(nqCpuID.CpuCode);
        }
        catch
        {
          var SlowCpuCode = nqCpuID.CpuCodeSlow;
          // The slow CPU code is tried only when it differs from the CPU code just tried;
          // otherwise the CPU code failure is rethrown.
          if (SlowCpuCode != nqCpuID.CpuCode)
          {
            logger.Info("Try loading license for SlowCpuCode {0}", SlowCpuCode);
            InstallProtectedInterface(SlowCpuCode);
          }
          else
          {
            throw;
          }
        }
      }
    }

    private static void InstallProtectedInterface(string code)
    {
      try
      {
        FeatureProtection = nqProtectedInterface.InstallProtectedInterfaceFrom(LicenseFilePath, code);
        // Set only after the load succeeded, so InstallationCode always names the code that opened
        // the file.
        InstallationCode = code;
      }
      catch (Exception ex)
      {
        logger.Warn(ex, "Couldn't load license file '{0}' with LicenseID '{1}'", LicenseFile, code);
        // Rethrown after logging so the callers above can move on to the next candidate code.
        throw;
      }
    }

    private static string GetLicenseDir()
    {
      // CodeBase is a file URI; taking its path, unescaping it (%20 becomes a space) and dropping
      // the file name gives the entry executable's folder.
      var uriBuilder = new UriBuilder(Assembly.GetEntryAssembly().CodeBase);
      return Path.GetDirectoryName(Uri.UnescapeDataString(uriBuilder.Path));
    }

    private static string GetLicenseFile()
    {
      // Only the top directory is searched; when several files match, the first one enumerated is
      // used.
      return Directory.EnumerateFiles(LicenseDir, "*TubeScan.lic", SearchOption.TopDirectoryOnly).FirstOrDefault();
    }
  }
}
