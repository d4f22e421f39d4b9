using System;
using System.Collections.Generic;
using System.Management;
using Brilato.Licensing;
using TubeScanProtection;

namespace TubeBase
{
    // Provides access to the production license
    public static class tsProductionLicense
    {
        /// <summary>True: The program ignores the entries of the license file</summary>
        private static readonly bool LicenseOverrideEnable = !System.Reflection.Assembly.GetEntryAssembly().GetName().Name.Equals("TUBESCAN", StringComparison.CurrentCultureIgnoreCase);

        /// <summary>Enables the feature TubeScanServer</summary>
        public static bool LicenseFeatureWebMonitoring => 
			LicenseOverrideEnable || tsLicense.FeatureProtection != null && tsLicense.FeatureProtection.Enabled0000;


        /// <summary>Enables the feature "Coarse Inspection"</summary>
        public static bool LicenseFeatureCoarseInspection
        {
            get { return LicenseOverrideEnable || tsLicense.FeatureProtection != null && tsLicense.FeatureProtection.Enabled0001; }
        }


        /// <summary>Enables the features "Fine Inspection" and "Mask Editor"</summary>
        public static bool LicenseFeatureFineInspectionAndMaskEditor
        {
            get { return LicenseOverrideEnable || tsLicense.FeatureProtection != null && tsLicense.FeatureProtection.Enabled0002; }
        }


        /// <summary>Eneables the features "Placement Queue" and "Defect Queue"</summary>
        public static bool LicenseFeaturePlacementQueueAndDefectQueueWindow
        {
            get { return LicenseOverrideEnable || tsLicense.FeatureProtection != null && tsLicense.FeatureProtection.Enabled0003; }
        }


        /// <summary>Eneables the features "Job Control"</summary>
        public static bool LicenseFeatureJobManagement
        {
            get { return LicenseOverrideEnable || tsLicense.FeatureProtection != null && tsLicense.FeatureProtection.Enabled0004; }
        }


        /// <summary>Eneables the features "Report Control"</summary>
        public static bool LicenseFeatureReportManagement
        {
            get { return LicenseOverrideEnable || tsLicense.FeatureProtection != null && tsLicense.FeatureProtection.Enabled0005; }
        }


        /// <summary>Eneables the features "Dynamic Roll Map"</summary>
        private static bool LicenseFeatureDynamicRollMap
        {
            get { return LicenseOverrideEnable || tsLicense.FeatureProtection != null && tsLicense.FeatureProtection.Enabled0006; }
        }


        /// <summary>Eneables the features "Snapshot Recording"</summary>
        public static bool LicenseFeatureSnapshotRecording
        {
            get { return LicenseOverrideEnable || tsLicense.FeatureProtection != null && tsLicense.FeatureProtection.Enabled0007; }
        }


        /// <summary>Enables the features "Speed and Strobe Frequency"</summary>
        public static bool LicenseFeatureSpeedStrobe
        {
            get { return LicenseOverrideEnable || tsLicense.FeatureProtection != null && tsLicense.FeatureProtection.Enabled0008; }
        }


        /// <summary>Enables the features "Distance Monitoring"</summary>
        private static bool LicenseFeatureDistanceMonitoring
        {
            get { return LicenseOverrideEnable || tsLicense.FeatureProtection != null && tsLicense.FeatureProtection.Enabled0009; }
        }


        /// <summary>Enables the features "EagleView Monitoring"</summary>
        public static bool LicenseFeatureEagleViewLiveMonitor
        {
            get { return LicenseOverrideEnable || tsLicense.FeatureProtection != null && tsLicense.FeatureProtection.Enabled0010; }
        }


        /// <summary>Enables the features "EaglevQ-Link Workflow"</summary>
        public static bool LicenseFeatureQLink
		{
			get 
			{
				return GD.StartParams.UseWorkflow;
			}
		}

		public static bool IsQLinkPress
		{
			get
			{
				return LicenseFeatureQLink && (GD.StartParams.ServerMode == nqServerMode.nqLocal || GD.StartParams.ServerMode == nqServerMode.nqNetwork);
			}
		}

		public static bool IsQLinkRewinder
		{
			get
			{
				return LicenseFeatureQLink && GD.StartParams.QlinkClient;
			}
		}

		/// <summary>Multiple Monitor support is enabled if one of the related monitor features is enabled</summary>
		public static bool IsMultiMonitorSupportEnabled
		{
			get
			{
				return LicenseFeatureWebMonitoring || LicenseFeatureEagleViewLiveMonitor || LicenseFeatureCoarseInspection || LicenseFeatureFineInspectionAndMaskEditor;
			}
		}
        /// <summary>Dynamic Rollmap is enabled if the monitor _and_ roll map features are enabled</summary>
		public static bool IsDynamicRollmapEnabled
        {
            get { return LicenseFeatureFineInspectionAndMaskEditor && LicenseFeatureDynamicRollMap; }

        }
        /// <summary>Distance Monitoring is enabled if the monitor and distance monitor features are enabled</summary>
		public static bool IsDistanceMonitoringEnabled
        {
            get { return LicenseFeatureDistanceMonitoring && LicenseFeatureFineInspectionAndMaskEditor; }
        }


		#region  FeatureProtection Indexer 

		/// <summary>Enables the given featur</summary>
		/// <remarks>This method is just for temporary features</remarks>
		public static bool IsLicenseFeatureEnabled(int aFeatureNumber)
		{
			if (LicenseOverrideEnable) { return true; }
			if (tsLicense.FeatureProtection == null) { return false; }
			if (tsLicense.FeatureProtection.MaxFeatures <= aFeatureNumber || tsLicense.FeatureProtection.ConfiguredFeatures <= aFeatureNumber) { return false; }

			switch (aFeatureNumber)		// get the one parameter, we're interested in, not the entire license each call
			{
				case 0: return tsLicense.FeatureProtection.Enabled0000;
				case 1: return tsLicense.FeatureProtection.Enabled0001;
				case 2: return tsLicense.FeatureProtection.Enabled0002;
				case 3: return tsLicense.FeatureProtection.Enabled0003;
				case 4: return tsLicense.FeatureProtection.Enabled0004;
				case 5: return tsLicense.FeatureProtection.Enabled0005;
				case 6: return tsLicense.FeatureProtection.Enabled0006;
				case 7: return tsLicense.FeatureProtection.Enabled0007;
				case 8: return tsLicense.FeatureProtection.Enabled0008;
				case 9: return tsLicense.FeatureProtection.Enabled0009;
				case 10: return tsLicense.FeatureProtection.Enabled0010;
				case 11: return tsLicense.FeatureProtection.Enabled0011;

				default: return false;
			}
		}

		/// <summary>Returns the number of available days for a given featur</summary>
		/// <remarks>This method is just for temporary features</remarks>
		public static int LicenseFeatureDaysAvailable(int aFeatureNumber)
		{
			if (LicenseOverrideEnable) { return -1; }
			if (tsLicense.FeatureProtection == null) { return -1; }
			if (tsLicense.FeatureProtection.MaxFeatures <= aFeatureNumber || tsLicense.FeatureProtection.ConfiguredFeatures <= aFeatureNumber) { return -1; }

			switch (aFeatureNumber)		// get the one parameter, we're interested in, not the entire license each call
			{
				case 0: return tsLicense.FeatureProtection.DaysAvailable0000;
				case 1: return tsLicense.FeatureProtection.DaysAvailable0001;
				case 2: return tsLicense.FeatureProtection.DaysAvailable0002;
				case 3: return tsLicense.FeatureProtection.DaysAvailable0003;
				case 4: return tsLicense.FeatureProtection.DaysAvailable0004;
				case 5: return tsLicense.FeatureProtection.DaysAvailable0005;
				case 6: return tsLicense.FeatureProtection.DaysAvailable0006;
				case 7: return tsLicense.FeatureProtection.DaysAvailable0007;
				case 8: return tsLicense.FeatureProtection.DaysAvailable0008;
				case 9: return tsLicense.FeatureProtection.DaysAvailable0009;
				case 10: return tsLicense.FeatureProtection.DaysAvailable0010;
				case 11: return tsLicense.FeatureProtection.DaysAvailable0011;

				default: return -1;
			}
		}


        public static string LicenseCustomer =>
			tsLicense.FeatureProtection?.Customer;

		public static string LicenseSystemSN =>
			tsLicense.FeatureProtection?.SystemSN;

		public static string LicenseProject =>
			tsLicense.FeatureProtection?.Project;
		#endregion
	}
}
