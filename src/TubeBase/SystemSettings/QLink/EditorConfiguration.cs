/*
 * Stores the QLink editor's per-user settings: auto-save and auto-update timing, window bounds,
 * roll direction, defect image window visibility and roll ticket sources. It reads and writes them
 * as versioned XML in the configuration directory. Load copies a deserialized instance into this
 * one through SetValues, keeping defaults when reading fails. It then seeds a local roll ticket
 * source when a QLink rewinder license is present and the list is empty. The viewer mode and
 * license ID are not stored; they are worked out from the registry's license and serial number
 * services on each read.
 */
using AuxiliaryFunctions;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Xml.Serialization;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeStorage.Xml;
using TubeSystem;
using TubeSystem.Objects.Orders;
using TubeSystem.Workflow;

namespace TubeBase.SystemSettings.QLink
{
    public class EditorConfiguration : ISerializableSetting, IQLinkEditorConfiguration, IDefectImageViewControllerConfig
    {
        /// <summary>
        /// Marks this as a user-level setting for the ISerializableSetting contract.
        /// </summary>
        public SettingType Type => SettingType.User;

        private bool m_AutoSave;
        private int m_AutoSaveInterval_min = 5;
        public bool AutoSave { get { return m_AutoSave; } set { m_AutoSave = value; } }
        public int AutoSaveInterval_min { get { return m_AutoSaveInterval_min; } set { m_AutoSaveInterval_min = value; } }
        private bool m_AutoUpdate = true;
        public bool AutoUpdate { get { return m_AutoUpdate; } set { m_AutoUpdate = value; } }
        private int m_AutoUpdateInterval_ms = 500;
        public int AutoUpdateInterval_ms { get { return m_AutoUpdateInterval_ms; } set { m_AutoUpdateInterval_ms = value; } }
        private bool m_ShowTabIfHidden;
        public bool ShowTabIfHidden { get { return m_ShowTabIfHidden; } set { m_ShowTabIfHidden = value; } }
        /// <summary>
        /// Excluded from the XML file, so it keeps its default after every Load.
        /// </summary>
        [XmlIgnore]
        public bool StartInvisible { get; set; }
        private bool m_ShowImageViewWindow = true;
        private List<RollTicketSourceInfo> m_RollTicketSourceInfos = new List<RollTicketSourceInfo>();

        private RollDirections m_RollDirection;
        public RollDirections RollDirection
        {
            get { return m_RollDirection; }
            set
            {
                // Subscribers hear about real changes only; setting the same direction again
                // raises nothing.
                if (m_RollDirection != value)
                {
                    m_RollDirection = value;
                    RollDirectionChanged?.Invoke(value);
                }
            }
        }

        private bool m_ShowDistanceInsteadOfRepeats;
        public bool ShowDistanceInsteadOfRepeats
        {
            get { return m_ShowDistanceInsteadOfRepeats; }
            set
            {
                if (m_ShowDistanceInsteadOfRepeats != value)
                {
                    m_ShowDistanceInsteadOfRepeats = value;
                }
            }
        }

        private Rect m_EditorWindowBounds;
        public Rect EditorWindowBounds
        {
            get { return m_EditorWindowBounds; }
            set
            {
                if (m_EditorWindowBounds != value)
                {
                    m_EditorWindowBounds = value;
                }
            }
        }

        private Rect m_SettingsWindowBounds;
        public Rect SettingsWindowBounds
        {
            get { return m_SettingsWindowBounds; }
            set
            {
                if (m_SettingsWindowBounds != value)
                {
                    m_SettingsWindowBounds = value;
                }
            }
        }

        public WorkflowEditorMode ViewerMode
        {
            get
            {
                ILicenseService licenseService = ServiceExtensions.Registry[ServiceType.License] as ILicenseService;
                // Without a registered license service the editor falls back to automatic mode
                // instead of throwing.
                if (licenseService == null) { return WorkflowEditorMode.Automatic; }

                // Rewinder or mobile licenses win over any pdfCheck variant, so a system holding
                // both runs the workflow editor.
                if (licenseService.IsLicenseFeatureEnabled(Licenses.QLinkRewinder) || licenseService.IsLicenseFeatureEnabled(Licenses.QLinkMobile))
                { return WorkflowEditorMode.QLinkWorkflowEditor; }
                else if (licenseService.IsLicenseFeatureEnabled(Licenses.pdfCheck) || licenseService.IsLicenseFeatureEnabled(Licenses.PdfCheckEco) || licenseService.IsLicenseFeatureEnabled(Licenses.PdfCheckPro))
                { return WorkflowEditorMode.ScanningClientPlus; }

                return WorkflowEditorMode.Automatic;
            }
        }

        public bool ShowDefectImageWindow
        {
            get { return m_ShowImageViewWindow; }
            set
            {
                if (m_ShowImageViewWindow != value)
                {
                    m_ShowImageViewWindow = value;
                    ShowDefectImageWindowChanged?.Invoke(value);
                }
            }
        }

        private Rect m_DefectImageWindowBounds;
        public Rect DefectImageWindowBounds
        {
            get { return m_DefectImageWindowBounds; }
            set
            {
                if (m_DefectImageWindowBounds != value)
                {
                    m_DefectImageWindowBounds = value;
                }
            }
        }

        public List<RollTicketSourceInfo> RollTicketSourceInfos { get { return m_RollTicketSourceInfos; } set { m_RollTicketSourceInfos = value; } }

        private string m_SettingsCode = "<SETTINGS_CODE>";

        private static NLog.Logger log
        {
            get;
        } = NLog.LogManager.GetCurrentClassLogger();

        public string SettingsCode { get { return m_SettingsCode; } set { if (m_SettingsCode != value) { m_SettingsCode = value; } } }

        /// <summary>
        /// The no-op initial handlers mean the event is never null, even when nothing has
        /// subscribed.
        /// </summary>
        public event Action<RollDirections> RollDirectionChanged = a => { };
        public event Action<bool> ShowDefectImageWindowChanged = a => { };

        public void Save()
        {
            // WriteThrough asks the OS to skip write caching, so the file reaches disk before Save
            // returns; the 1 is the format version that Load also asks for.
            CustomXmlSerializer.SerializeToFile(this, FilePath, 1, nameof(EditorConfiguration), nqTubeScanVersion.TubeScanVersion, FileOptions.WriteThrough);
        }

        public void Load()
        {
            try
            {
                // Deserializes into a separate instance and copies it over, so references other
                // code holds to this object and its source list stay valid.
                SetValues(CustomXmlDeserializer.DeserializeTypeFile<EditorConfiguration>(FilePath, 1));
            }
            catch (FileNotFoundException e)
            {
                // A missing file is expected on first start and is only logged at info level.
                log.Info(e, "File {0} could not be found. Used default configuration values instead.", FilePath);
            }
            catch (Exception e)
            {
                log.Warn(e, "Error parsing {0}. Used default configuration values instead.", FilePath);
            }

            ILicenseService licenseService = ServiceExtensions.Registry[ServiceType.License] as ILicenseService;
            // This runs even after a failed load, so a fresh or broken file still yields at least
            // one source for rewinder systems.
            if (RollTicketSourceInfos.Count == 0 && licenseService != null && licenseService.IsLicenseFeatureEnabled(Licenses.QLinkRewinder))
            {
                //If Server is empty and we have a QLink License, we wont to add atleast the Local PressNetwork Path to the Sources.
                log.Info("Automatically added RollTicketSource 'Local Press'.");
                RollTicketSourceInfos.Add(new RollTicketSourceInfo("Local Press", nqDirectory.PathOrders, SourceKind.Local, true));
            }
        }

        /// <summary>
        /// Assigns the backing fields directly, so RollDirectionChanged and
        /// ShowDefectImageWindowChanged are not raised during Load. The source list is cleared and
        /// refilled in place rather than replaced.
        /// </summary>
        private void SetValues(EditorConfiguration other)
        {
            m_AutoSave = other.AutoSave;
            m_AutoSaveInterval_min = other.AutoSaveInterval_min;
            m_AutoUpdate = other.AutoUpdate;
            m_AutoUpdateInterval_ms = other.AutoUpdateInterval_ms;
            m_RollDirection = other.RollDirection;
            m_ShowDistanceInsteadOfRepeats = other.ShowDistanceInsteadOfRepeats;
            m_ShowTabIfHidden = other.ShowTabIfHidden;
            m_ShowImageViewWindow = other.ShowDefectImageWindow;
            m_EditorWindowBounds = other.EditorWindowBounds;
            m_SettingsWindowBounds = other.SettingsWindowBounds;
            m_DefectImageWindowBounds = other.DefectImageWindowBounds;
            m_SettingsCode = other.SettingsCode;
            m_RollTicketSourceInfos.Clear();
            foreach (RollTicketSourceInfo info in other.RollTicketSourceInfos)
            {
                m_RollTicketSourceInfos.Add(info);
            }
        }

        private string FilePath
        {
            get
            {

                string path = nqDirectory.pathNycamConfig;

                // If the configuration directory does not exist, the file is read and written next
                // to the executing assembly instead.
                return Path.Combine((Directory.Exists(path)) ? path : nqDirectory.AssemblyDirectory, nqFile.QLinkEditorSettingsFileName);
            }
        }

        public string LicenseID
        {
            get
            {
                ILicenseService licenseService = ServiceExtensions.Registry[ServiceType.License] as ILicenseService;

                // In automatic mode the system ID stands in for a license ID, giving for example
                // "1234 (Automatic)". Any other mode implies a license service was found, since
                // ViewerMode returns Automatic when it is null.
                if (ViewerMode == WorkflowEditorMode.Automatic)
                {
                    ISerialNumberService serialNumberService = ServiceExtensions.Registry[ServiceType.SerialNumber] as ISerialNumberService;
                    return string.Format("{0} ({1})", serialNumberService.SystemID, ViewerMode);
                }
                else
                {
                    return string.Format("{0} ({1})", licenseService.LicenseID, ViewerMode);
                }
            }
        }
    }

}
