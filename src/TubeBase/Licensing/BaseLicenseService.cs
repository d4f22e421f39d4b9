using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Brilato.Licensing;
using JalbeNix.ServiceRegistry.ServiceContracts;

namespace TubeBase
{
    /// <summary>
    /// Instance view over the static tsLicense state. Until InstallLicense succeeds on this
    /// instance, feature queries return false, -1 or LICENCE_INVALID.
    /// </summary>
    public class BaseLicenseService : ILicenseService
    {
        #region Static Fields

        // For Linq shortcuts we keep the first and last license
        private static Licenses s_firstLicense = Enum.GetValues(typeof(Licenses)).Cast<Licenses>().Min();
        /// <summary>
        /// Range checks against Min/Max only reject values outside the span; values falling in gaps
        /// of the enum still pass.
        /// </summary>
        private static Licenses s_lastLicense = Enum.GetValues(typeof(Licenses)).Cast<Licenses>().Max();

        // License types
        private static LicenseType s_firstLicenseType = Enum.GetValues(typeof(LicenseType)).Cast<LicenseType>().Min();
        private static LicenseType s_lastLicenseType = Enum.GetValues(typeof(LicenseType)).Cast<LicenseType>().Max();

        // Generate package logger
        private static Logger logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Private Members

        // Flag assures only one license protection per run-time
        // Prevents license expiration at run-time (over midnight)
        bool m_licenseInstalled = false;

        #endregion

        #region Interface Implementation

        /// <summary>
        /// Returns the license file name.
        /// </summary>
        public string FileName
        {
            get
            {
                return tsLicense.FileName;
            }
        }

        /// <summary>
        /// Returns true if a valid license is currently available
        /// </summary>
        public bool IsValid
        {
            get
            {
                return m_licenseInstalled;
            }
        }

        /// <summary>
        /// Customer of the license or empty string
        /// </summary>
        public string LicenseCustomer
        {
            get
            {
                // This guard is needed because tsLicense.FeatureProtection is null before
                // installation; the other getters follow the same rule.
                if (!m_licenseInstalled)
                {
                    return String.Empty;
                }
                return tsLicense.FeatureProtection.Customer;
            }
        }

        /// <summary>
        /// Serial number of the license of system or empty string
        /// </summary>
        public string LicenseSystemSN
        {
            get
            {
                if (!m_licenseInstalled)
                {
                    return String.Empty;
                }
                return tsLicense.FeatureProtection.SystemSN;
            }
        }

        /// <summary>
        /// Project name of the license or empty string
        /// </summary>
        public string LicenseProject
        {
            get
            {
                if (!m_licenseInstalled)
                {
                    return String.Empty;
                }
                return tsLicense.FeatureProtection.Project;
            }
        }

        /// <summary>
        /// CpuID of the license cpu or empty string
        /// </summary>
        public string LicenseID
        {
            get
            {
                if (!m_licenseInstalled)
                {
                    return String.Empty;
                }
                return tsLicense.InstallationCode;
            }
        }

        /// <summary>
        /// Return all available licences
        /// </summary>
        public IEnumerable<(Licenses, DateTime)> AvailableLicenses
        {
            get
            {
                // Lazy iterator: DateTime.Now is read during enumeration, not when the property is
                // accessed.
                foreach (Licenses license in Enum.GetValues(typeof(Licenses)))
                {
                    if (IsLicenseFeatureEnabled(license))
                    {
                        switch (GetLicenseType(license))
                        {
                            case LicenseType.LICENCE_PERPETUAL:
                                yield return (license, DateTime.MaxValue);
                                break;

                            case LicenseType.LICENCE_TIME_RESTRICTED:
                                // Expiry is now plus DaysAvailable, e.g. 30 -> 30 days after
                                // enumeration. A missing property gives -1, i.e. one day ago.
                                yield return (license, DateTime.Now.AddDays(LicenseFeatureDaysAvailable(license)));
                                break;

                            // LICENCE_INVALID and any other type are left out.
                            default:
                                break;
                        }
                    }
                }

            }
        }

        #endregion

        #region Additional License Ingormation

        /// <summary>
        /// Requires an installed license; before that FeatureProtection is null and these throw
        /// NullReferenceException.
        /// </summary>
        public DateTime ProductionDate => tsLicense.FeatureProtection.Generated;

        public DateTime ModificationDate => tsLicense.FeatureProtection.Modified;

        public ILicense License => throw new NotSupportedException();

        #endregion

        #region Public Members

        /// <summary>
        /// Returns true if a feature is enabled by current license
        /// </summary>
        /// <param name="feature">Feature to check</param>
        /// <returns>Returns true if this operation is enabled by license</returns>
        public bool IsLicenseFeatureEnabled(Licenses feature)
        {
            if (!LicenseRequestValid(feature))
            {
                return false;
            }

            // Looked up by reflection on the loaded class, e.g. feature 7 -> "Enabled0007". The
            // cast below throws if the property is not bool.
            var dEnabled = GetPropertyValue("Enabled", feature);
            if (dEnabled == null) return false;

            bool dResult = (bool)dEnabled;

            return dResult;
        }

        /// <summary>
        /// Return upper bound for time restricted licenses
        /// </summary>
        /// <param name="feature"></param>
        /// <returns></returns>
        public int LicenseFeatureDaysAvailable(Licenses feature)
        {
            if (!LicenseRequestValid(feature))
            {
                return -1;
            }

            var dDaysAvailable = GetPropertyValue("DaysAvailable", feature);
            // -1 covers both an invalid request and a missing property. The cast throws if the
            // property is not int.
            return dDaysAvailable == null ? -1 : (int) dDaysAvailable;
        }

        /// <summary>
        /// Returns the license type for a feature
        /// </summary>
        /// <param name="feature">Feature to check</param>
        /// <returns>The license type. Unknown types return LICENCE_INVALID = 0</returns>
        public LicenseType GetLicenseType(Licenses feature)
        {
            if (!LicenseRequestValid(feature))
            {
                return LicenseType.LICENCE_INVALID;
            }

            // Get the custom license type value (or zero for undefined)
            LicenseType dValue = (LicenseType)tsLicense.FeatureProtection[(int)feature];
            
            // Validate range
            if (dValue < s_firstLicenseType || dValue > s_lastLicenseType)
            {
                // The indexer value is only range-checked, so any value outside the enum span
                // counts as invalid.
                logger.Warn("Unknown License type '{0}' returned. Assuming disabled.", dValue);
                return LicenseType.LICENCE_INVALID;
            }

            // success
            return dValue;
        }

        #endregion

        #region Private Members


        /// <summary>
        /// Feature indexes are zero-based and bounded by the smaller of MaxFeatures and
        /// ConfiguredFeatures, e.g. ConfiguredFeatures 10 allows features 0..9.
        /// </summary>
        private bool LicenseRequestValid(Licenses feature)
        {
            // License check?
            if (!m_licenseInstalled)
            {
                logger.Trace(String.Format("Feature '{0}' is undefined in license.", feature.ToString()));
                return false;
            }

            // Validate input
            if (feature < s_firstLicense || feature > s_lastLicense)
            {
                return false;
            }

            // undefined by license?
            if (tsLicense.FeatureProtection.MaxFeatures <= (int)feature ||
                tsLicense.FeatureProtection.ConfiguredFeatures <= (int)feature)
            {
                logger.Trace(String.Format("Feature '{0}' is undefined in license.", feature.ToString()));
                return false;
            }

            // success
            return true;
        }

        /// <summary>
        /// Gets the value of the requested property from protection interface
        /// </summary>
        /// <param name="prefix"></param>
        /// <param name="feature"></param>
        /// <returns>The value of the property or null</returns>
        private object GetPropertyValue(String prefix, Licenses feature)
        {
            // "#0000" pads to at least four digits: 7 -> "0007", 12345 -> "12345".
            string dProperty = String.Format("{0}{1:#0000}", prefix, (int)feature);
            var dPropInfo = tsLicense.FeatureProtection.GetType().GetProperty(dProperty);
            if (dPropInfo != null)
            {
                return dPropInfo.GetValue(tsLicense.FeatureProtection);
            }

            logger.Warn("Requested Property {0} not found.", dProperty);
            return null;
        }


        #endregion

        #region Infrastructure

        /// <summary>
        /// Installs the license protection Dll.
        /// </summary>
        /// <param name="cameraSerialNumbers">Camera serial numbers (can be <code>null</code>)</param>
        /// <param name="path">Path from settings (can be <code>null</code>)</param>
        /// <param name="simser">Simulation license id (can be <code>null</code>)</param>
        /// <returns>Returns <code>true</code> if license is valid, otherwise returns <code>false</code></returns>
        public bool InstallLicense(string[] cameraSerialNumbers, string path, string simser)
        {
            try
            {
                // On exception m_licenseInstalled keeps its previous value, so a failed retry does
                // not revoke an earlier success.
                m_licenseInstalled = tsLicense.InstallLicense(cameraSerialNumbers, path, simser);
            }
            catch (Exception e)
            {
                logger.Warn(e, "Broken license file!");
            }

            // The logged getters return real values only after the flag is set.
            if (m_licenseInstalled)
            {
                logger.Info("Customer: {0}", LicenseCustomer);
                logger.Info("Serialnumber: {0}", LicenseSystemSN);
                logger.Info("Project: {0}", LicenseProject);
                logger.Info("License ID: {0}", LicenseID);
            }
            else
            {
                logger.Warn("No valid license file available!");
            }

            return m_licenseInstalled;
        }

        #endregion
    }
}
