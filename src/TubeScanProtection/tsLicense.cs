/*
 * Holds one process-wide feature-protection instance keyed by a hardware identifier.
 * InstallInterface uses the smallest non-zero camera serial number as the key, or the CPU code
 * when there is none. It installs through nqProtectedInterface and records the code used, so later
 * calls return Usable without installing again.
 */
using System;
using System.Diagnostics;
using System.Linq;
using TubeBase;

namespace TubeScanProtection
{
    [DebuggerNonUserCode]
    [DebuggerStepThrough]
    [System.Security.SecurityCritical]
    public static class tsLicense
    {
        /// <summary>
        /// Set together with FeatureProtection; an instance counts as installed only when both are
        /// set.
        /// </summary>
        private static String installationCode;

        public static nqIFeatureProtection FeatureProtection { get; private set; }

        [DebuggerNonUserCode]
        [DebuggerStepThrough]
        [DebuggerStepperBoundary]
        [DebuggerHidden]
        [System.Security.SecurityCritical]
        public static LicenseInstallationCode InstallInterface(String[] aCamerasSN)
        {
            if (FeatureProtection != null &&
                !String.IsNullOrWhiteSpace(installationCode))
                return LicenseInstallationCode.Usable;

            if (aCamerasSN == null || aCamerasSN.Length == 0)
            {
                InstallInterfaceWithProcessorID();
                return LicenseInstallationCode.Created;
            }

            var minSN = (long) 0;
            // Int64.Parse throws FormatException on a non-numeric serial. Zero serials are
            // dropped, so {"0","120","45"} yields 45 and the key "45".
            var longs = from temp in aCamerasSN
                    select Int64.Parse(temp)
                    into t where t != 0 select t;

            if (longs.Count() > 0)
               minSN = longs.Min();
	    
            
            // Reached when every serial is zero, so the CPU code is used instead.
            if (minSN == 0)
            {
                InstallInterfaceWithProcessorID();
                return LicenseInstallationCode.Created;
            }

            var codeSN = minSN.ToString();
            FeatureProtection = nqProtectedInterface.InstallProtectedInterface(codeSN);
            installationCode = codeSN;
            return LicenseInstallationCode.Created;
        }

        [DebuggerNonUserCode]
        [DebuggerStepThrough]
        [DebuggerStepperBoundary]
        [DebuggerHidden]
        [System.Security.SecurityCritical]
        private static void InstallInterfaceWithProcessorID()
        {
            // Throws if an instance is already installed; InstallInterface checks the same
            // condition first and returns Usable.
            if (FeatureProtection != null &&
                !String.IsNullOrWhiteSpace(installationCode))
                throw new Exception("Static protection interface already installed!");

            var codeSN = nqCpuID.Code;
            FeatureProtection = nqProtectedInterface.InstallProtectedInterface(codeSN);
            installationCode = codeSN;
        }
    }
}
