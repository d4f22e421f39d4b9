/*
 * Exposes license state to the rest of the program. Initialize fetches the serial number service
 * from the registry and passes its camera serial numbers to tsLicense, which installs the license.
 * After that, each query reads from the loaded feature protection object. Each feature query first
 * checks that a license is installed and that the feature lies within both the enum range and the
 * counts the license reports; if not, it returns a fallback of empty string, false, -1 or OFF.
 * Per-feature flags and day counts are read by reflection from properties named by a prefix plus a
 * four-digit feature number.
 */
using NLog;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using System;
using System.Linq;
using Brilato.Licensing;
using TubeScanProtection;

namespace TubeBase.Licensing
{
  public class LicenseService : IInitializableService, ILicenseService
  {
    /// <summary>
    /// Enum bounds computed once, used to reject feature values cast from numbers outside the
    /// defined members.
    /// </summary>
    private static Licenses s_firstLicense = Enum.GetValues(typeof(Licenses)).Cast<Licenses>().Min();
    private static Licenses s_lastLicense = Enum.GetValues(typeof(Licenses)).Cast<Licenses>().Max();
    /// <summary>
    /// Same bounds for LicenseType, used to reject type codes from the license that the enum does
    /// not define.
    /// </summary>
    private static LicenseType s_firstLicenseType = Enum.GetValues(typeof(LicenseType)).Cast<LicenseType>().Min();
    private static LicenseType s_lastLicenseType = Enum.GetValues(typeof(LicenseType)).Cast<LicenseType>().Max();
    private static NLog.Logger logger = LogManager.GetCurrentClassLogger();

    private bool m_initialized = false;
    /// <summary>
    /// Set only by Initialize; every getter and query below returns its fallback while this is
    /// false.
    /// </summary>
    private bool m_licenseInstalled = false;

    public LicenseService()
    {
      // Registers with the service registry at construction, so the instance can be found before
      // Initialize runs.
      this.Register();
    }

    public bool Initialized { get => m_initialized; }

    public ServiceType ServiceType { get => ServiceType.LicenseService; }

    public bool IsValid => m_licenseInstalled;

    public string LicenseCustomer
    {
      get
      {
        // Returns an empty string without touching tsLicense while no license is installed.
        if (!m_licenseInstalled) { return String.Empty; }

        return tsLicense.FeatureProtection.Customer;
      }
    }

    public string LicenseSystemSN
    {
      get
      {
        if (!m_licenseInstalled) { return String.Empty; }

        return tsLicense.FeatureProtection.SystemSN;
      }
    }

    public string LicenseProject
    {
      get
      {
        if (!m_licenseInstalled) { return String.Empty; }

        return tsLicense.FeatureProtection.Project;
      }
    }

    public string LicenseID
    {
      get
      {
        if (!m_licenseInstalled) { return String.Empty; }

        return tsLicense.InstallationCode;
      }
    }

    public void Initialize()
    {
      // Once initialized, further calls do nothing; a run without the serial number service leaves
      // m_initialized false, so a later call can try again.
      if (m_initialized) { return; }

      var serialNumbers = this.GetRegistry()[ServiceType.SerialNumberService] as ISerialNumberService;
      if (serialNumbers != null)
      {
        try
        {
          // An exception here leaves m_licenseInstalled false and is only logged, so
          // initialization still finishes with no valid license.
          m_licenseInstalled = tsLicense.InstallLicense(serialNumbers.CameraSerialNumbers, null, null);
        }
        catch (Exception e)
        {
          logger.Warn(e, "Broken license file!");
        }
        if (!m_licenseInstalled) { logger.Warn("No valid license file available!"); }

        // Marked initialized even when no license was found, so the install is not attempted
        // again.
        m_initialized = true;
        return;
      }

      logger.Info("Initialization not possible without SerialNumber service.");
    }

    public bool IsLicenseFeatureEnabled(Licenses feature)
    {
      if (!LicenseRequestValid(feature)) { return false; }

      // Feature 7, for example, reads the property "Enabled0007"; a missing property gives null
      // and therefore false.
      object propVal = this.GetPropertyValue("Enabled", feature);

      if (propVal == null) { return false; }

      return (bool)propVal;
    }

    public int LicenseFeatureDaysAvailable(Licenses feature)
    {
      if (!LicenseRequestValid(feature)) { return -1; }

      // -1 is returned both for an invalid request and for a missing property, so callers cannot
      // tell the two apart.
      object propVal = this.GetPropertyValue("DaysAvailable", feature);

      if (propVal == null) { return -1; }

      return (int)propVal;
    }

    public LicenseType GetLicenseType(Licenses feature)
    {
      if (!LicenseRequestValid(feature)) { return LicenseType.OFF; }

      // The protection object's indexer is read by the feature's integer value; codes outside
      // LicenseType are caught just below.
      var type = (LicenseType)tsLicense.FeatureProtection[(int) feature];

      if (type < s_firstLicenseType || type > s_lastLicenseType)
      {
        logger.Warn("Unknown License type '{0}' returned. Assuming disabled.", (int)type);
        return LicenseType.OFF;
      }

      return type;
    }

    /// <summary>
    /// Returns true if requested <paramref name="feature"/> and it's property are within the license file
    /// </summary>
    private bool LicenseRequestValid(Licenses feature)
    {
      if (!m_licenseInstalled) { return false; }

      if (feature < s_firstLicense || feature > s_lastLicense) { return false; }

      int maxFeature = tsLicense.FeatureProtection.MaxFeatures;
      int configuredFeature = tsLicense.FeatureProtection.ConfiguredFeatures;
      // The feature must be below both counts: with MaxFeatures 20 and ConfiguredFeatures 12,
      // feature 12 is rejected and feature 11 passes.
      if (maxFeature <= (int)feature || configuredFeature <= (int)feature) { return false; }

      return true;
    }

    private object GetPropertyValue(string prefix, Licenses feature)
    {
      // The format pads the number to at least four digits: prefix "DaysAvailable" and feature 42
      // give "DaysAvailable0042".
      string propertyNameWithFeatureName = String.Format("{0}{1:#0000}", prefix, (int)feature);
      var type = tsLicense.FeatureProtection.GetType();
      // Looked up by name on the runtime type of the protection object, so only its public
      // properties are found.
      var property = type.GetProperty(propertyNameWithFeatureName);
      if (property != null)
      {
        return property.GetValue(tsLicense.FeatureProtection);
      }
      logger.Warn("Requested Property {0} not found.", propertyNameWithFeatureName);
      return null;
    }
  }
}
