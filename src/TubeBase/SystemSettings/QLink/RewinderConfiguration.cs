/*
 * Holds rewinder placement settings and keeps its roll ticket source list in step with the
 * registry's source info service. The list is pushed to the service on construction and when
 * replaced, and the service's Added and Removed events update the list in return. Offsets in lines
 * are derived from user settings, which SetUserSettings must supply before those properties are
 * read. Dispose unhooks the events and empties the list.
 */
using AuxiliaryFunctions;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using TubeContracts.Configuration;
using TubeSystem;
using TubeSystem.Workflow;

namespace TubeBase.SystemSettings.QLink
{
    /// <summary>
    /// Implements IDisposable because it subscribes to events of a service that outlives it.
    /// </summary>
    public class RewinderConfiguration : IRewinderConfiguration, IDefectImageViewControllerConfig, IDisposable
    {        
        private long m_CameraToWorkflowWaste;

        private int retroSpectRatio = 90;
        private bool loadInverted = true;

        private List<RollTicketSourceInfo> m_SourceInfos = new List<RollTicketSourceInfo>();
        public List<RollTicketSourceInfo> SourceInfos
        {
            get 
            {                
                return m_SourceInfos;
            }

            set
            {
                // Only a new list instance is pushed to the service; changing the current list's
                // contents does not trigger a push.
                if (!ReferenceEquals(m_SourceInfos, value))
                {
                    m_SourceInfos = value;
                    AddToSourceService();
                }
            }
        }

        public event Action PlacementPositionChanged = () => { };
        public event Action<bool> ShowDefectImageWindowChanged = a => { };

        private Rect m_ImageViewWindowBounds;
        public Rect DefectImageWindowBounds
        {
            get { return m_ImageViewWindowBounds; }
            set
            {
                if (m_ImageViewWindowBounds != value)
                {
                    m_ImageViewWindowBounds = value;
                }
            }
        }

        /// <summary>
        /// Resolved during field initialization, before the constructor body runs, so
        /// AddToSourceService and AttachToServiceEvents can use it.
        /// </summary>
        private IRollTicketSourceInfoService m_SourceInfoService = (IRollTicketSourceInfoService)ServiceExtensions.Registry[ServiceType.RollTicketSourceInfo];
        private nqUserSettings m_UserSettings;
        
        protected internal RewinderConfiguration()
        {
            // The list is still empty here unless a subclass has filled it, so this mainly matters
            // for the setter path.
            AddToSourceService();
            AttachToServiceEvents();
        }

        public void Dispose()
        {
            m_UserSettings = null;
            DetachFromServiceEvents();
            // Clears the list after detaching, so the service keeps the entries already pushed
            // into it.
            SourceInfos.Clear();
        }

        private void AddToSourceService()
        {
            ILicenseService licenseService = ServiceExtensions.Registry[ServiceType.License] as ILicenseService;
             
            // Sources are pushed only when the service exists and the license marks a QLink
            // rewinder.
            if (m_SourceInfoService == null || licenseService == null || !licenseService.IsQLinkRewinder()) { return; }

            foreach (RollTicketSourceInfo info in SourceInfos)
            {
                m_SourceInfoService?.Add(info);
            }
        }

        private void AttachToServiceEvents()
        {
            if (m_SourceInfoService == null) { return; }
            m_SourceInfoService.Added += SourceInfoService_Added;
            m_SourceInfoService.Removed += SourceInfoService_Removed;
        }

        private void DetachFromServiceEvents()
        {
            if (m_SourceInfoService == null) { return; }
            m_SourceInfoService.Added -= SourceInfoService_Added;
            m_SourceInfoService.Removed -= SourceInfoService_Removed;
        }

        private void SourceInfoService_Removed(RollTicketSourceInfo info)
        {
            SourceInfos.Remove(info);
        }

        private void SourceInfoService_Added(RollTicketSourceInfo info)
        {
            // Entries are matched by UNCPath. If the service raises Added for entries pushed from
            // this object, they are not listed twice.
            if (!SourceInfos.Any(p => p.UNCPath == info.UNCPath))
            {
                SourceInfos.Add(info);
            }            
        }                

        public void SetUserSettings(nqUserSettings aUserSettings)
        {
            m_UserSettings = aUserSettings;
        }
        
        /// <summary>
        /// Needs SetUserSettings first; for example, 1200 mm to target minus 200 mm to defect gives
        /// 1000 mm.
        /// </summary>
        public long WorkflowDefectOffset { get { return m_UserSettings.CameraToTarget_mm - m_UserSettings.CameraToDefect_mm; } }

        [XmlIgnore]
        public long WorkflowDefectOffset_lines { get { return (long)Math.Ceiling(WorkflowDefectOffset / m_UserSettings.CameraResolution_mm); } }

        public long WorkflowToWasteOffset
        {
            get { return m_CameraToWorkflowWaste; }

            set
            {
                if (m_CameraToWorkflowWaste != value)
                {
                    m_CameraToWorkflowWaste = value;
                    // Raised only on a real change, telling listeners the waste placement moved.
                    PlacementPositionChanged();
                }
            }
        }

        [XmlIgnore]
        public long WorkflowToWasteOffset_lines { get { return (long)Math.Ceiling(m_CameraToWorkflowWaste / m_UserSettings.CameraResolution_mm); } }

        public int RetroSpectRatio           
        { 
            get { return retroSpectRatio; }            
            // The new value passes through LimitValue(5, 95) before it is stored; the change check
            // compares the field with the unlimited value.
            set { if (retroSpectRatio != value) { retroSpectRatio = value.LimitValue(5, 95);}}
        }

        public bool LoadRollInverted
        {
            get { return loadInverted; }
            set
            {
                if (loadInverted != value)
                {
                    loadInverted = value;
                }
            }
        }

        /// <summary>
        /// Fixed to true with no setter, so ShowDefectImageWindowChanged is never raised by this
        /// class.
        /// </summary>
        public bool ShowDefectImageWindow => true;
    }
}
