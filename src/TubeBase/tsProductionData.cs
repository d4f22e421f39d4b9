/*
 * Holds the production-side state of an inspection run and raises change notifications when
 * selected values change. Roll tickets are built from the loaded job name, the roll counter and a
 * repeat configuration computed from camera and lane settings. When in production they are passed
 * to the roll ticket queues at roll start and roll finish. Their names come from the lazily
 * computed defect film directories, which fall back to the debug directory outside production.
 * InitAfterLoad sizes the histogram buffers and then rebuilds the tolerance-weighted queues from
 * settings, so it needs settings loaded first. The constructor wires the defect, slow-down and
 * final-stop signal queues to the master camera I2C set and reset methods.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

using TubeSystem;
using TubeSystem.StateManager.Production;
using TubeSystem.Objects.Orders;
using TubeSystem.Workflow.DirectoryQueues;

using AuxiliaryFunctions;
using TubeUtilities;

using TubeRecorder.DefectFile;

using TubeResources;

using TubeRollHistory;
using TubeRollHistory.Enums;



using TubeHardware;

using TubeBase.SystemQueues;
using System.Collections.Generic;

namespace TubeBase
{
    /// <summary>
    /// contains all production data and provides data change signalling
    /// </summary>
    public partial class tsProductionData : IDisposable
    {
        #region To switch in what is running

        /// <summary>
        /// True only when the entry assembly's name differs from the fixed default name, compared
        /// case-insensitively in the current culture. GetEntryAssembly returns null when the
        /// process was started from unmanaged code. The fallback then equals the default name, so
        /// the override stays false.
        /// </summary>
        public static readonly bool LicenseOverrideEnable = !(Assembly.GetEntryAssembly()?.GetName().Name ?? "TUBESCAN").Equals("TUBESCAN", StringComparison.CurrentCultureIgnoreCase);

        #endregion

        /// <summary>
        /// Handler signatures for the events raised by the Raise methods further down. Each handler
        /// receives only the new value.
        /// </summary>
        public delegate void MachineStoppedStateChangedHandler(bool machineStopped);
        public delegate void NewMasterCameraStripeEventHandler(IntPtr newMasterCameraStripe);
        public delegate void SetMissedTriggerAsEmergencyErrorHandler(int aNumberOfMissedTriggerAsEmergencyError);
        public delegate void SetSimulationXOffsetHandler(int aSimulationXOffset);
        public delegate void SetSkipStripeHandler(int[] aNumberOfStripes);

        private bool disposed = false;

        public bool DeveloperMode = false;

        public bool SoftwareTriggerForStripeCamerasEnabled = false;
        /// <summary>
        /// Backing field starts at 50. The public setter passes every new value through
        /// AuxMath.LimitValue with 1 and 100 as bounds before storing it.
        /// </summary>
        private int softwareTriggerMaxFPS = 50;

        public int SoftwareTriggerMaxFPS
        {
            get { return this.softwareTriggerMaxFPS; }
            set { this.softwareTriggerMaxFPS = AuxMath.LimitValue(value, 1, 100); }
        }

        public nqVisualDefectEnhancement VisualDefectEnhancement;

#pragma warning disable CS0618 // Type or member is obsolete
        /// <summary>
        /// ProductionRollTicketQueues is marked obsolete, so the warning is suppressed only around
        /// this field. GenerateNewRollTicket hands it the ticket at roll start, and FinishRoll
        /// hands it the ticket at roll end.
        /// </summary>
        private ProductionRollTicketQueues rollTicketProductionQueues = new ProductionRollTicketQueues();
#pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// Always replaces CurrentRollTicket, also outside production, so roll-change listeners
        /// always receive a fresh ticket. Only in production is the ticket filled with operator,
        /// directories, machine serial and name, and started in the queues.
        /// </summary>
        public void GenerateNewRollTicket()
        {
            this.CurrentRollTicket = new RollTicket(this.CurrentlyLoadedJobNameOrNoName, this.RollCounter, CreateRepeatConfig());

            if (GD.Production.State.IsInProduction)
            {
                // The first RecentOperators entry is taken as the current operator. An empty list
                // gives null instead of throwing.
                var currentOperator = GD.SystemSettings.RecentOperators.ElementAtOrDefault(0);
                var currentInspectionMachineSerialNumber = tsProductionLicense.LicenseSystemSN;
                // The new ticket is already assigned above, and that order matters. When a
                // directory is already cached, reading this property makes constructDirectories
                // rebuild the name from CurrentRollTicket.LocalCreationTime, which is now the new
                // ticket's time.
                var currentRollTicketName = this.DefectFilmRelativeDirectory;
                this.CurrentRollTicket.Operator = currentOperator;
                // RelativeDirectory is the process data path joined with the ticket name.
                // AbsoluteDirectory is taken from DefectFilmAbsoluteDirectory, which already
                // includes the base path.
                this.CurrentRollTicket.RelativeDirectory = Path.Combine(nqDirectory.PathProcessData,currentRollTicketName);
                this.CurrentRollTicket.AbsoluteDirectory = this.DefectFilmAbsoluteDirectory;
                this.CurrentRollTicket.InspectionMachineSerialNumber = currentInspectionMachineSerialNumber;
                this.CurrentRollTicket.TicketName = currentRollTicketName;

                this.rollTicketProductionQueues.StartNewRoll(this.CurrentRollTicket);
            }
            // Raised in both branches, with the production flag telling listeners whether the
            // ticket was filled and queued.
            RaiseRollChange(this.CurrentRollTicket, this.State.IsInProduction);
        }

        /// <summary>
        /// Call after settings that feed the repeat configuration change. Before the first
        /// GenerateNewRollTicket there is no ticket, and nothing happens.
        /// </summary>
        public void UpdateRepeatConfig()
        {
            if (this.CurrentRollTicket != null)
            {
                this.CurrentRollTicket.RepeatConfig = CreateRepeatConfig();
            }
        }
        /// <summary>
        /// Collect all parameters characterizing the current job for archiving the date in a RollTicket for later use.
        /// </summary>
        /// <returns></returns>
        private static RepeatConfig CreateRepeatConfig()
        {
            var laneSizes = new List<LaneSize>();
            // Control-window pixels per millimetre. The cast makes the whole expression floating
            // point. Example: window width 1000, 4000 used pixels, resolution 0.1 gives 1000/4000
            // = 0.25, then 0.25/0.1 = 2.5. A zero used-pixel count or resolution gives infinity
            // instead of an exception.
            var controlPixelsPerMm = (double)GD.Settings.UserControlWindowWidth / GD.Settings.StripeWidthTotalNumberOfUsedPixels / GD.Settings.CameraResolution_mm;
            // Lanes must hold at least NumberOfLanes entries, because each index below
            // NumberOfLanes is read.
            for (var i = 0; i < GD.Settings.NumberOfLanes; i++)
            {
                // Lane position and width are stored in control-window pixels and converted to
                // millimetres here. Example: left_pos 250 at 2.5 pixels per mm gives 100 mm.
                laneSizes.Add(new LaneSize(GD.Settings.Lanes[i].left_pos / controlPixelsPerMm, GD.Settings.Lanes[i].width / controlPixelsPerMm));
            }

            var repeatHeight = GD.Settings.PhysicalRepeatHeight_mm;
            // Repeat width in millimetres, for example 4000 used pixels × 0.1 = 400 mm. The same
            // resolution is passed below as the height factor.
            var repeatWidth = GD.Settings.StripeWidthTotalNumberOfUsedPixels * GD.Settings.CameraResolution_mm;
            var heightFactor = GD.Settings.CameraResolution_mm;
            var rotate = GD.Settings.RotateLiveImage;
            var imagesPerLane = GD.Settings.ImagesPerLane;

            return new RepeatConfig(repeatHeight, repeatWidth, heightFactor, GD.Settings.NumberOfLanes, imagesPerLane, rotate, laneSizes.ToArray());
        }

        /// <summary>
        /// Null until the first GenerateNewRollTicket. FinishRoll and the in-production branch of
        /// constructDirectories dereference it, so a ticket must exist before they run.
        /// </summary>
        public RollTicket CurrentRollTicket { get; private set; }

        /// <summary>
        /// Stamps finish times and repeat and defect counters from the active roll defect history
        /// onto the current ticket. It passes the ticket to the queues only when it has a name.
        /// </summary>
        public void FinishRoll()
        {
            // Local and UTC finish times come from one reading of the clock, so both describe the
            // same instant.
            var localCurrentTime = DateTime.Now;
            var utcCurrentTime = localCurrentTime.ToUniversalTime();
            this.CurrentRollTicket.LocalFinishTime = localCurrentTime;
            this.CurrentRollTicket.UtcFinishTime = utcCurrentTime;
            this.CurrentRollTicket.RepeatCounter = GD.Production.ActiveRollDefectHistory.RepeatCounterTotal;
            this.CurrentRollTicket.DefectCounter = GD.Production.ActiveRollDefectHistory.GetDefectiveRepeatCounterTotal(false);
            this.CurrentRollTicket.InspectionOffCounter = GD.Production.ActiveRollDefectHistory.DisabledInspectionRepeatCounterTotal;
            this.CurrentRollTicket.DefectDuringInspectionOffCounter = GD.Production.ActiveRollDefectHistory.DisabledInspectionAndDefectiveRepeatCounterTotal;
            // The ticket name is recomputed at finish time. Outside production the relative
            // directory is empty, so the method returns below without queuing anything.
            this.CurrentRollTicket.TicketName = this.DefectFilmRelativeDirectory;

            if (string.IsNullOrWhiteSpace(this.CurrentRollTicket.TicketName))
            {
                return;
            }
            this.rollTicketProductionQueues.FinishRoll(this.CurrentRollTicket);
        }

        /// <summary>
        /// Field initializers, including State and the initial queues, run before this body. Reset
        /// therefore acts on the shared state instance, which every other holder of that instance
        /// also sees.
        /// </summary>
        public tsProductionData()
        {
            State.Reset();
            
            this.qDefects = new nqSignalQueue(this.I2C_SetDefectIO, this.I2C_ResetDefectIO);
            this.qSlowDown = new nqSignalQueue(this.I2C_SetSlowDownIO, this.I2C_ResetSlowDownIO);
            // The final-stop queue also receives the slow-down set and reset pair. Together with
            // I2C_ResetSlowDownIO, this keeps the slow-down output set while final-stop entries
            // remain queued.
            this.qFinalStop = new nqSignalQueue(this.I2C_SetFinalStopIO, this.I2C_ResetFinalStopIO, this.I2C_SetSlowDownIO, this.I2C_ResetSlowDownIO);
            this.qErrorQueue = new nqErrorQueue(128 << 10, 1025);
        }

        /// <summary>
        /// Shared instance taken from StateManager, so every object reading it sees the same
        /// production state.
        /// </summary>
        public ProductionState State = StateManager<ProductionState, IProductionState>.Instance;

        /// <summary>
        /// Starts as stopped. Volatile so that writes from other threads become visible. The
        /// MachineStopped setter raises its event only on an actual change.
        /// </summary>
        private volatile bool machineStopped = true;
        public bool ShowLiveImages = true;
        public bool ShowDefectImages = true;
        public bool RaiseNewTraversingCameraImageEvent = true;

        /// <summary>
        /// Placeholder queues that are only used until ResetQueues, CreateDynRegistrationY and
        /// CreateDynBestMatchX replace them with settings-based instances.
        /// </summary>
        public nqToleranceWeightedDoubleQueue DynRepeatHeight = new nqToleranceWeightedDoubleQueue(5, 10.0, 8.0, 12.0, 1, 5.0);
        public nqToleranceWeightedDoubleQueue DynRegistrationY = new nqToleranceWeightedDoubleQueue(5, 0, -2.0, 2.0, 1, 5.0, 40.0, false, true);
        public nqToleranceWeightedIntQueue DynBestMatchX = new nqToleranceWeightedIntQueue(5, 0, -2, 2, 1, 5.0, 40, false, false);

        public int NumberOfRepeatsToShowInLiveView = 1;
        /// <summary>
        /// Marked volatile, like the two flags below, so values written on one thread are seen by
        /// others without locking.
        /// </summary>
        public volatile int NumberOfRepeatsSinceLastMachineStart;
        public volatile bool PauseNormalDataProcessing;
        public volatile bool NormalDataProcessingPaused;

        #region Simulation
        volatile int mSimulationXOffset;
        #endregion // Simulation

        bool referenceImagePresent; //reference image present/absent


        private bool inspectionHasRunOnLastRepeat;

        /// <summary>
        /// may show live image on screen (MMI)
        /// </summary>
        public bool AllBuffersLocked;
        public bool LEDSet;

        double liveViewZoom = 1.0;
        double liveViewCenterX = 0.5;
        double liveViewCenterY = 0.5;

        double maxLiveImageScreenWidth;
        double maxLiveImageScreenHeight;

        #region contiguous Roller repeatWidth
        public int RollCounter = 1;
        #endregion // contiguous Roller repeatWidth

        /// <summary>
        /// One entry per stripe. UpdateNumberOfLinesToSkipFromTopDuringCopyStripe fills all 16 and
        /// reads StripeOffsets at the same indices, so StripeOffsets needs at least 16 entries.
        /// </summary>
        public int[] NumberOfLinesToSkipFromTopDuringCopyStripe = new int[16];

        /// <summary>
        /// -1 means no precision has been measured yet. CreateDynRegistrationY puts the last and
        /// current values back to -1.
        /// </summary>
        public double LastFineRegistrationPrecision = -1;
        public double CurrentFineRegistrationPrecision = -1;
        public double CurrentFineRegistrationPrecisionReference = -1;

        public bool ShowLiveImagesInFullHeightDuringProcessStripedImage;
        public bool ShowLiveImagesInFullHeightDuringSpecialProcessBuffer;
        public bool ShowInspectionForegroundMapInsteadOfDefectImageInLiveView;
        public bool DisableLiveImageLayout = false;

        public bool WaitForManualDefectConfirmation;
        /// <summary>
        /// Cleared to 0 by ResetAccumulatedValues.
        /// </summary>
        public int DefectRepeatAccumulated;

        public bool RepeatCounterForDefectAlreadyTrigged;
        public bool RepeatCounterForFinalStopAlreadyTrigged;

        public nqZoneProcessing ZoneProcessing;

        public nqCanny CannyFeatureDetector;

        #region Inspection histogram algorithms
        /// <summary>
        /// All histogram arrays stay null until InitAfterLoad allocates them. The X arrays are
        /// sized from web movement and histogram width, and the Y arrays from repeat height.
        /// </summary>
        public int[] HistogramRefXData;
        public int[] HistogramRefRXData;
        public int[] HistogramRefGXData;
        public int[] HistogramRefBXData;

        public int[] HistogramActXData;
        public int[] HistogramActRXData;
        public int[] HistogramActGXData;
        public int[] HistogramActBXData;

        public int[] HistogramRefYData;
        public int[] HistogramActYData;

        public long[] HistogramDifXData;
        public long[] HistogramDif2XData;
        public long[] HistogramDifYData;
        public long[] HistogramDif2YData;
        #endregion

        public event ReferenceImagePresentChangedEventHandler ReferenceImagePresentChanged;
        protected virtual void OnReferenceImagePresentChanged()
        {
            this.ReferenceImagePresentChanged?.Invoke();
        }

        public event ReferenceImageChangedEventHandler ReferenceImageChanged;
        protected virtual void OnReferenceImageChanged(bool referenceImagePresent, ulong repeatNumberOfReferenceImage, double registrationQuality)
        {
            this.ReferenceImageChanged?.Invoke(referenceImagePresent, repeatNumberOfReferenceImage, registrationQuality);
        }

        #region inspection
        public event InspectionHasRunOnLastRepeatChangedEventHandler InspectionHasRunOnLastRepeatChanged;

        public InsertSignalDelegate EvtErrorDetected;

        public nqErrorQueue qErrorQueue;

        public nqSignalQueue qDefects;
        public nqSignalQueue qSlowDown;
        public nqSignalQueue qFinalStop;

        public byte I2C_IO = 0;
        public byte I2C_IO_sent = 0;

        public bool SyncCorrectionEnabled = false;
        public bool InspectionEnabled = false;

        public int NumberOfRepeatsSinceLastProgramReset = 0;
        #endregion // inspection

        #region Lane vision
        private int cameraRepeatY;
        #endregion // Lane vision

        #region Inspector

        #region Auto registration helper

        public int HistogramYBestMatch;

        public sRegistration RegistrationXY = new sRegistration();

        public int LastGoodRegistrationX = 0;

        #endregion // Auto registration helper

        /// <summary>
        /// provides repeat number since last program reset
        /// Attention: don't mess up with variable i2cRepeatCounter, since this counter here is within the inspection
        /// thread, which may run at a time before or after the decision logic within the SyncCorrection
        /// thread modified variable I2C
        /// </summary>
        public int RepeatNumberOfReferenceImageSinceLastProgramReset = 0;
        /// <summary>
        /// Cast to ulong when the ReferenceImagePresent setter raises ReferenceImageChanged.
        /// </summary>
        public int RepeatNumberOfReferenceImage = 0;
        public long LineNumberOfReferenceImage = 0;

        /// <summary>
        /// Allocated in InitAfterLoad with one flag per expected stripe camera, all false
        /// initially.
        /// </summary>
        public bool[] UseWhiteBalanceShadowBuffer;
        #endregion // Inspector

        /// <summary>
        /// Only null counts as not loaded. An empty job name still counts as loaded.
        /// </summary>
        public bool JobIsLoaded
        {
            get
            {
                return this.CurrentlyLoadedJobName != null;
            }
        }

        public string CurrentJobDirectory
        {
            get
            {
                // Falls back to the directory for the no-job case when no job is loaded.
                return (this.JobIsLoaded) ? Path.Combine(nqDirectory.pathJobs, this.CurrentlyLoadedJobName) : nqDirectory.pathNoJobInJobs;
            }
        }

        private string currentlyLoadedJobName;

        public string CurrentlyLoadedJobName
        {
            get
            {
                return currentlyLoadedJobName;
            }
            set
            {
                // Raises the event on every assignment, even when the value is unchanged, unlike
                // the debug-page toggles below.
                currentlyLoadedJobName = value;
                this.CurrentlyLoadedJobNameChangedEvent?.Invoke(this.currentlyLoadedJobName);
            }
        }

        public string CurrentlyLoadedJobNameOrNoName
        {
            get
            {
                // Used for roll ticket job names, so a ticket always carries some job name.
                return (this.JobIsLoaded) ? this.CurrentlyLoadedJobName : UserMessages.NO_JOB;
            }
        }

        // transient mode button flags
        public bool SuppressLiveImageView = false;
        /// <summary>
        /// This and the following debug-page toggles notify the system provider only on an actual
        /// change. Setting the same value twice raises nothing.
        /// </summary>
        public bool ShowDebugButtons
        {
            get { return showDebugButtons; }
            set
            {
                if (value != showDebugButtons)
                {
                    showDebugButtons = value;
                    GD.SystemProvider.RaiseToggleDebugButtonsEvent(showDebugButtons);
                }
            }
        }
        public bool ShowDMDebugPage
        {
            get { return showDMDebugPage; }
            set
            {
                if (value != showDMDebugPage)
                {
                    showDMDebugPage = value;
                    GD.SystemProvider.RaiseToggleDMDebugPageEvent(showDMDebugPage);
                }
            }
        }
        public bool ShowTCDebugPage
        {
            get { return showTCDebugPage; }
            set
            {
                if (value != showTCDebugPage)
                {
                    showTCDebugPage = value;
                    GD.SystemProvider.RaiseToggleTCDebugPageEvent(showTCDebugPage);
                }
            }
        }
        public bool ShowWorkflowDebugPage
        {
            get { return showWorkflowDebugPage; }
            set
            {
                if (value != showWorkflowDebugPage)
                {
                    showWorkflowDebugPage = value;
                    GD.SystemProvider.RaiseToggleWorkflowDebugPageEvent(showWorkflowDebugPage);
                }
            }
        }
        public bool ShowFilmRecorderPage
        {
            get { return showFilmRecorderPage; }
            set
            {
                if (value != showFilmRecorderPage)
                {
                    showFilmRecorderPage = value;
                    GD.SystemProvider.RaiseToggleFilmRecorderPageEvent(showFilmRecorderPage);
                }
            }
        }

        bool replaceLiveViewByReferenceImage = false;
        private bool showDebugButtons;
        private bool showDMDebugPage;
        private bool showTCDebugPage;
        private bool showWorkflowDebugPage;
        private bool showFilmRecorderPage;
        public bool CaptureOnly;
        public bool CaptureOnlyWithoutDisplay;

        public bool UseRollDefectHistoryShadow = false;
        /// <summary>
        /// The flag, read through GD.Production, chooses which of the two managed-memory histories
        /// is active. The other becomes inactive, so flipping the flag swaps their roles.
        /// </summary>
        public TubeRollHistory.PdfRollDefectHistory ActiveRollDefectHistory { get { return GD.Production.UseRollDefectHistoryShadow ? GD.ManagedMemory.RollDefectHistoryShadow : GD.ManagedMemory.RollDefectHistory; } }
        public TubeRollHistory.PdfRollDefectHistory InactiveRollDefectHistory { get { return GD.Production.UseRollDefectHistoryShadow ? GD.ManagedMemory.RollDefectHistory : GD.ManagedMemory.RollDefectHistoryShadow; } }
        public TubeRollHistory.PdfRollDefectHistory CopyRollDefectHistory { get { return GD.ManagedMemory.RollDefectHistoryCopy; } }
        /// <summary>
        /// NORMAL_COPY_HISTORY and any unlisted value both return the copy history.
        /// </summary>
        public TubeRollHistory.PdfRollDefectHistory GetHistory(nqRollHistoryVersion aVersion)
        {
            switch (aVersion)
            {
                case nqRollHistoryVersion.ACTIVE_HISTORY: return this.ActiveRollDefectHistory;
                case nqRollHistoryVersion.INACTIVE_HISTORY: return this.InactiveRollDefectHistory;
                case nqRollHistoryVersion.NORMAL_COPY_HISTORY:
                default: return this.CopyRollDefectHistory;
            }
        }

        public bool CameraInitializedOK
        {
            get
            {
                // Reports false while GD.Vision is null, instead of throwing.
                if (GD.Vision == null) { return false; }
                return GD.Vision.CameraInitializedOK;
            }
        }

        public bool RunCoarseInspection
        {
            get
            {
                // Each Run flag below needs both the user setting and the matching license
                // feature, unless stated otherwise.
                return GD.Settings.UseCoarseInspection && tsProductionLicense.LicenseFeatureCoarseInspection;
            }
        }

        public bool RunFineInspection
        {
            get
            {
                return GD.Settings.UseFineInspection && tsProductionLicense.LicenseFeatureFineInspectionAndMaskEditor;
            }
        }

        public bool RunDynamicRollMap
        {
            get
            {
                // Needs the fine inspection setting but not the fine inspection license feature
                // that RunFineInspection checks.
                return GD.Settings.UseDynamicRollMap && tsProductionLicense.IsDynamicRollmapEnabled && GD.Settings.UseFineInspection;
            }
        }

        public bool RunDefectQueue
        {
            get
            {
                return tsProductionLicense.LicenseFeaturePlacementQueueAndDefectQueueWindow;
            }
        }

        /// <summary>
        /// Chained checks: the placement queue requires AllowDefectQueue, which in turn requires
        /// the license feature and the ShowDefectQueue setting.
        /// </summary>
        public bool ShowGraphicalPlacementQueue
        {
            get
            {
                return GD.SystemSettings.DefectQueueConfiguration.UsePlacementQueue
                    && this.AllowDefectQueue;
            }
        }

        public bool AllowDefectQueue
        {
            get
            {
                return this.RunDefectQueue
                    && GD.SystemSettings.ShowDefectQueue;
            }
        }

        public bool RunSnapshotRecording
        {
            get
            {
                return GD.SystemSettings.SnapshotRecordingConfiguration.SnapshotRecordingActivated
                && tsProductionLicense.LicenseFeatureSnapshotRecording;
            }
        }

        public bool RunWorkflow
        {
            // Depends only on the license feature, with no user setting.
            get { return tsProductionLicense.LicenseFeatureQLink; }
        }

        public bool RewinderIsSynced { get; set; }

        #region Error Code Setting

        /// <summary>
        /// These methods return true for success and are passed to the signal queues as set and
        /// reset callbacks. SetDefectIO, SetSlowDownIO and SetFinalStopIO call the master camera
        /// directly. The other methods return true without touching hardware when GD.Vision or its
        /// MasterCamera is null.
        /// </summary>
        public bool I2C_SetDefectIO(bool aRefresh = false)
        {
            return GD.Vision.MasterCamera.I2C.SetDefectIO(aRefresh);
        }

        public bool I2C_ResetDefectIO(bool aRefresh = false)
        {
            return (GD.Vision != null && GD.Vision.MasterCamera != null) ? GD.Vision.MasterCamera.I2C.ResetDefectIO(aRefresh) : true;
        }

        public bool I2C_SetSlowDownIO(bool aRefresh = false)
        {
            // The camera call returns 0 for success, and that is mapped to true here. SetDefectIO
            // and ResetDefectIO already return a bool.
            return GD.Vision.MasterCamera.I2C.SetSlowDownIO(aRefresh) == 0;
        }

        public bool I2C_ResetFinalStopIO(bool aRefresh = false)
        {
            return (GD.Vision != null && GD.Vision.MasterCamera != null) ? GD.Vision.MasterCamera.I2C.ResetFinalStopIO(aRefresh) == 0 : true;
        }

        public bool I2C_SetFinalStopIO(bool aRefresh = false)
        {
            // Passes whether the final-stop queue is empty as the second argument.
            return GD.Vision.MasterCamera.I2C.SetFinalStopIO(aRefresh, this.qFinalStop.Count() == 0) == 0;
        }

        public bool I2C_ResetSlowDownIO(bool aRefresh = false)
        {
            // Short-circuits while qFinalStop holds entries: the slow-down reset is skipped and
            // reported as successful, so the slow-down output stays set until the final stop is
            // gone.
            return this.qFinalStop.Count() != 0 || ((GD.Vision != null && GD.Vision.MasterCamera != null) ? (GD.Vision.MasterCamera.I2C.ResetSlowDownIO(aRefresh) == 0) : true);
        }

        public bool I2C_SetFinalStopIOForMultipleLaneOutput(bool aRefresh = false)
        {
            // Same as the final-stop set, but always passes false as the second argument.
            return (GD.Vision != null && GD.Vision.MasterCamera != null) ? GD.Vision.MasterCamera.I2C.SetFinalStopIO(aRefresh, false) == 0 : true;
        }

        public bool I2C_SetInspectionActiveIO(bool aRefresh = false)
        {
            return (GD.Vision != null && GD.Vision.MasterCamera != null) ? GD.Vision.MasterCamera.I2C.SetInspectionActiveIO(aRefresh) == 0 : true;
        }

        public bool I2C_ResetInspectionActiveIO(bool aRefresh = false)
        {
            return (GD.Vision != null && GD.Vision.MasterCamera != null) ? GD.Vision.MasterCamera.I2C.ResetInspectionActiveIO(aRefresh) == 0 : true;
        }

        #endregion End of Error Code Setting

        public int CameraRepeatY
        {
            get
            {
                return this.cameraRepeatY;
            }
            set
            {
                // Raises the event only when the value crosses zero, because ReferenceIsValid
                // depends on CameraRepeatY being 0. For example, 0 to 5 raises, 5 to 7 does not,
                // and 7 to 0 raises.
                bool referenceRepeatIndicatorChanged = ((this.cameraRepeatY != 0 && value == 0) || (this.cameraRepeatY == 0 && value != 0));
                this.cameraRepeatY = value;
                if (referenceRepeatIndicatorChanged) { GD.SystemProvider.RaiseReferenceIsValidChangedEvent(); }
            }
        }

        /// <summary>
        /// Number of Additional visible lines before, respectively, after a repeat.
        /// Those lines are for COARSE inspection only, for now.
        /// </summary>
        public int NumberOfVisibleExtraLinesBeforeAndAfterRepeat
        {
            get
            {
                // Coarse inspection sees GridY extra lines before and after each repeat. Without
                // coarse inspection it sees none.
                if (!this.RunCoarseInspection)
                {
                    return 0;
                }
                else
                {
                    return GD.Settings.DefectInspectionSetting.GridY;
                }
            }
        }

        /// <summary>
        /// Number of invisible lines before, respectively, after a repeat.
        /// Those lines are to hide changing of registration in the inspection and to get the defect complete.
        /// </summary>
        public int NumberOfInvisibleExtraLinesBeforeAndAfterRepeat
        {
            get
            {
                // Fixed at 0, so no invisible margin is added around a repeat.
                return 0;
            }
        }

        public volatile int NumberOfRepeatsSinceLastRepeatCorrection;

        /// <summary>
        /// must be called when SyncCorrectionEnabled or InspectionEnabled are changing
        /// </summary>
        public bool ReferenceImagePresent
        {
            get
            {
                return referenceImagePresent;
            }
            set
            {
                // Acts only on a real change. An exception from a ReferenceImagePresentChanged
                // handler stops that event's remaining subscribers. It is held back so that
                // ReferenceImageChanged and the reference-valid event still fire, and is then
                // rethrown wrapped as the inner exception.
                if (referenceImagePresent != value)
                {
                    referenceImagePresent = value;

                    Exception ex = null;
                    try
                    {
                        this.OnReferenceImagePresentChanged();
                    }
                    catch (Exception e)
                    {
                        ex = e; // Delay exception because of ReferenceImagePresentChanged
                    }

                    this.OnReferenceImageChanged(referenceImagePresent, (ulong)RepeatNumberOfReferenceImage, this.CurrentFineRegistrationPrecision);
                    GD.SystemProvider.RaiseReferenceIsValidChangedEvent();

                    // We fire the ex. at last, after all other events.
                    if (ex != null)
                    {
                        throw new Exception("Event handler ReferenceImagePresentChanged thrown an exception.", ex);
                    }
                }
            }
        }

        public bool ReferenceIsValid
        {
            // Valid only with a reference image present and a CameraRepeatY of 0.
            get { return this.ReferenceImagePresent && CameraRepeatY == 0; }
        }

        public bool InspectionHasRunOnLastRepeat
        {
            get
            {
                return this.inspectionHasRunOnLastRepeat;
            }
            set
            {
                if (this.inspectionHasRunOnLastRepeat != value)
                {
                    this.inspectionHasRunOnLastRepeat = value;
                    // Passes the active history's repeat counter total so listeners know the
                    // repeat the change refers to.
                    this.InspectionHasRunOnLastRepeatChanged?.Invoke(this.inspectionHasRunOnLastRepeat, (ulong)this.ActiveRollDefectHistory.RepeatCounterTotal);
                }
            }
        }

        public event Action MaxLiveImageScreenSizeChanged;
        public double MaxLiveImageScreenWidth
        {
            get
            {
                return this.maxLiveImageScreenWidth;
            }

            set
            {
                // Width and height share one event. It fires on every assignment, even when the
                // value is the same.
                this.maxLiveImageScreenWidth = value;
                this.MaxLiveImageScreenSizeChanged?.Invoke();
            }
        }

        public double MaxLiveImageScreenHeight
        {
            get
            {
                return this.maxLiveImageScreenHeight;
            }
            set
            {
                this.maxLiveImageScreenHeight = value;
                this.MaxLiveImageScreenSizeChanged?.Invoke();
            }
        }

        public event Action ReplaceLiveViewByReferenceImageChanged;
        public bool ReplaceLiveViewByReferenceImage
        {
            get
            {
                return this.replaceLiveViewByReferenceImage;
            }
            set
            {
                this.replaceLiveViewByReferenceImage = value;
                this.ReplaceLiveViewByReferenceImageChanged?.Invoke();
            }
        }

        public double LiveViewZoom
        {
            get
            {
                return this.liveViewZoom;
            }
            set
            {
                // Zoom is stored unbounded, while the centre coordinates below are kept within
                // 0..1.
                this.liveViewZoom = value;
            }
        }

        public double LiveViewZoomCenterX
        {
            get
            {
                return this.liveViewCenterX;
            }
            set
            {
                // Keeps the centre within 0..1 as a fraction of the image. For example, 1.3
                // becomes 1 and -0.2 becomes 0.
                this.liveViewCenterX = Math.Min(Math.Max(value, 0.0), 1);
            }
        }

        public double LiveViewZoomCenterY
        {
            get
            {
                return this.liveViewCenterY;
            }
            set
            {
                this.liveViewCenterY = Math.Min(Math.Max(value, 0.0), 1);
            }
        }

        /// <summary>
        /// Raised if new Live nimages(master camera strip, traversing camera image) is available.
        /// </summary>
        public event NewMasterCameraStripeEventHandler NewMasterCameraStripeOnEagleViewEvent;

        public void RaiseNewMasterCameraStripeOnEagleViewEvent(IntPtr newMasterCameraStripe)
        {
            if (this.NewMasterCameraStripeOnEagleViewEvent != null)
            {
                this.NewMasterCameraStripeOnEagleViewEvent(newMasterCameraStripe);
            }
        }

        public bool MachineStopped
        {
            get { return machineStopped; }
            set
            {
                // Raises MachineStoppedStateChanged only on an actual change. The volatile field
                // makes the new value visible across threads.
                if (this.machineStopped != value)
                {
                    machineStopped = value;
                    this.RaiseMachineStoppedStateChanged(this.machineStopped);
                }
            }
        }

        #region Simulation
        /// <summary>
        /// for sim:only in image src copy rectangle: src offset to left
        /// </summary>
        public int SimulationXOffset
        {
            get
            {
                return mSimulationXOffset;
            }

            set
            {
                // Raises EvtSetSimulationXOffset on every assignment, not only on change.
                mSimulationXOffset = value;
                this.RaiseSetSimulationXOffset(mSimulationXOffset);
            }
        }
        #endregion // Simulation

        #region EWF

        public event JobNameChangedEventHandler CurrentlyLoadedJobNameChangedEvent;
        #endregion // EWF

        public string defectFileWritePath
        {
            get
            {
                // Null while no write file exists. The same holds for defectFileWriteName below.
                return defectFileWrite?.FilePath;
            }
        }

        public string defectFileWriteName
        {
            get
            {
                return defectFileWrite?.FileName;
            }
        }

        /// <summary>
        /// Run once settings are available. Every size below is read from settings, and
        /// ResetAccumulatedValues at the end rebuilds the queues from settings.
        /// </summary>
        public void InitAfterLoad()
        {
            // DeveloperMode initial setup
            DeveloperMode = File.Exists(Path.Combine(nqDirectory.pathRenlatixConfig, nqFile.DeveloperModeFileName));
            if (DeveloperMode)
            {
                // Developer mode only ever switches GotoOSOnExit on here. It is never switched
                // off.
                GotoOSOnExit = true;
            }

            // Data initial setup
            UseWhiteBalanceShadowBuffer = new bool[GD.Settings.NumberOfStripeCamerasExpected];

            // X histogram length. Example: WebMovementXMax 100 and HistogramW 2000 give 2×100 +
            // 2000 + 8 = 2208 entries for each X array.
            int dataSize = 2 * GD.Settings.WebMovementXMax + GD.Settings.HistogramW + 8;
            this.HistogramActXData = new int[dataSize];
            this.HistogramActRXData = new int[dataSize];
            this.HistogramActGXData = new int[dataSize];
            this.HistogramActBXData = new int[dataSize];
            this.HistogramRefXData = new int[dataSize];
            this.HistogramRefRXData = new int[dataSize];
            this.HistogramRefGXData = new int[dataSize];
            this.HistogramRefBXData = new int[dataSize];
            this.HistogramDifXData = new long[dataSize];
            this.HistogramDif2XData = new long[dataSize];

            // Y histogram length. Example: 2 repeats × 3000 lines + 110 = 6110, then 6110 × 1.25 +
            // 1 = 7638.5, truncated to 7638.
            int maxLineInRM = GD.SystemSettings.RepeatsInReferenceImage * GD.Settings.MaxCameraRepeatHeight_lines + 102 + 8;
            maxLineInRM = (int)(maxLineInRM * 1.25 + 1);
            this.HistogramActYData = new int[maxLineInRM];
            this.HistogramRefYData = new int[maxLineInRM];
            this.HistogramDifYData = new long[maxLineInRM];
            this.HistogramDif2YData = new long[maxLineInRM];

            this.ResetAccumulatedValues();
        }

        public void InitAfterCameraInitializiation()
        {
            // Needs camera-derived settings, so it runs only after camera initialisation. Until
            // then CannyFeatureDetector is null.
            CannyFeatureDetector = new nqCanny(GD.Settings.StripeWidthTotal, GD.Settings.MaxCameraRepeatHeight_lines,
                                                GD.Settings.HRInspectionEdgeDetectionMaxHysteresisThreshold, GD.Settings.HRInspectionEdgeDetectionMinHysteresisThreshold, GD.Settings.HRInspectionEdgeDetectionGaussianMaskSize,
                                                GD.Settings.HRInspectionEdgeDetectionSigmaForGaussianKernel, GD.Settings.HRInspectionEdgeDetectionPerformEdgeDilationTwice);
        }

        #region Rewind File
        public bool GotoOSOnExit = false;
        public bool UseLocalXML = false;

        public void DisposeDefectStorageFileRead()
        {
            // The field is passed by reference to Termination.SafeDispose. Dispose(true) also
            // calls this method.
            AuxiliaryFunctions.Termination.SafeDispose(ref defectFileRead);
        }
        #endregion

        #region Defect Storage File

        public nqDefectFile defectFileWrite;
        public nqDefectFile defectFileRead;

        /// <summary>
        /// Both directory getters run constructDirectories first, so every read can refresh the
        /// cached names from the current state and ticket.
        /// </summary>
        public string DefectFilmRelativeDirectory
        {
            get
            {
                this.constructDirectories();
                return this.currentDefectFilmRelativeDirectory;
            }
        }

        public string DefectFilmAbsoluteDirectory
        {
            get
            {
                this.constructDirectories();
                return this.currentDefectFilmAbsoluteDirectory;
            }
        }

        private string currentDefectFilmRelativeDirectory;

        private string currentDefectFilmAbsoluteDirectory;

        /// <summary>
        /// Three cases. If nothing is cached yet, production builds a new name from the current
        /// time, and other states use the debug directory with an empty relative name. If something
        /// is cached and the state is not production, it falls back to debug. Otherwise production
        /// rebuilds the name from CurrentRollTicket's creation time and replaces the cache only
        /// when the name differs, for example after the roll counter or job changes.
        /// </summary>
        private void constructDirectories()
        {
            if (string.IsNullOrWhiteSpace(this.currentDefectFilmAbsoluteDirectory))
            {
                
                // Once the cached absolute path is non-blank, later production calls take the last
                // branch, which needs CurrentRollTicket to be non-null.
                if (GD.Production.State.Current != ProductionStates.InProduction)
                {
                    this.currentDefectFilmRelativeDirectory = string.Empty;
                    this.currentDefectFilmAbsoluteDirectory = nqDirectory.pathDebug;
                }
                else
                {
                    this.currentDefectFilmRelativeDirectory = this.CreateOrderSubDirectoryName();
                    this.currentDefectFilmAbsoluteDirectory = Path.Combine(nqDirectory.BasePath,nqDirectory.PathProcessData, this.currentDefectFilmRelativeDirectory);
                }
            }
            else if (GD.Production.State.Current != ProductionStates.InProduction)
            {
                this.currentDefectFilmRelativeDirectory = string.Empty;
                this.currentDefectFilmAbsoluteDirectory = nqDirectory.pathDebug;
            }
            else
            {
                var currentOrderDirectoryName = this.CreateOrderSubDirectoryName(this.CurrentRollTicket.LocalCreationTime);
                if (!currentOrderDirectoryName.Equals(this.currentDefectFilmRelativeDirectory))
                {
                    this.currentDefectFilmRelativeDirectory = currentOrderDirectoryName;
                    this.currentDefectFilmAbsoluteDirectory = Path.Combine(nqDirectory.BasePath,nqDirectory.PathProcessData, this.currentDefectFilmRelativeDirectory);
                }
            }
        }

        /// <summary>
        /// Uses the entry assembly's CodeBase, falling back to this class's assembly when there is
        /// no entry assembly.
        /// </summary>
        public static string defectFilmFilePath = Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? typeof(tsProductionData).Assembly).CodeBase);

        private static char[] currentDefectFilmPathSeparator = { '_' };

        /// <summary>
        /// Create a sub directory name for the recorded data depending on the machine, the changing order name and time.
        /// </summary>
        /// <returns>The created name for the new sub directory name for a new order.</returns>
        private string CreateOrderSubDirectoryName()
        {
           // Gives serial, job, roll counter and time joined by underscores and ending in '@'.
           // Example: serial S1, job JobA, roll 3 gives "S1_JobA_3_<time>@". A null job name
           // formats as empty, as in "S1__3_<time>@".
           return string.Format("{1}{0}{2}{0}{3}{0}{4}@", currentDefectFilmPathSeparator[0], tsProductionLicense.LicenseSystemSN, CurrentlyLoadedJobName, this.RollCounter, DateTime.Now.ToString(nqFile.CasualDateTimeFormat));
        }

        private string CreateOrderSubDirectoryName(DateTime aDateTime)
        {
           // Same pattern, but with a given time, so constructDirectories can rebuild a name that
           // matches the ticket's creation time.
           return string.Format("{1}{0}{2}{0}{3}{0}{4}@", currentDefectFilmPathSeparator[0], tsProductionLicense.LicenseSystemSN, CurrentlyLoadedJobName, this.RollCounter, aDateTime.ToString(nqFile.CasualDateTimeFormat));
        }

        public string DefectFilmName
        {
            get
            {
                // Outside production the film always gets the same fixed name in the debug
                // directory, so each new test film reuses that name.
                return (GD.Production.State.Current != ProductionStates.InProduction) ? "TestDefectFilm" : "rollmap";
            }
        }

        /// <summary>
        /// Create the file for writing the defects in the state InProduction
        /// Otherwise it creates the file with the fix name in the current debug directory
        /// </summary>
        /// <returns></returns>
        public nqDefectFile CreateDefectStorageFileWrite()
        {
            // Reading the path first lets constructDirectories settle the directory for the
            // current state before the file is created.
            var currentDefectFilmPath = this.DefectFilmAbsoluteDirectory;
            var currentDefectFilmName = this.DefectFilmName;

            // The directory is created only in production. Outside production the debug directory
            // is used as it is.
            if (GD.Production.State.Current == ProductionStates.InProduction)
            {
                // Create the directory if it does not exist.
                Directory.CreateDirectory(currentDefectFilmPath);
            }

            // Overwrites defectFileWrite with the new instance and returns that same instance.
            // Dispose later releases whatever the field holds.
            this.defectFileWrite = new nqDefectFile(
                    32,
                    4,
                    currentDefectFilmPath,
                    currentDefectFilmName,
                    (uint)GD.SystemSettings.MaximumNumberOfDefectStorageEntries, nqReferenceEntryPixelFormat.LANE_COUNTER, (uint)GD.Settings.NumberOfLanes, 0, 0);

            return this.defectFileWrite;
        }

        public void DisposeDefectStorageFileWrite()
        {
            Termination.SafeDispose(ref this.defectFileWrite);
        }

        #endregion

        public void ResetAccumulatedValues()
        {
            // Rebuilds all three tolerance queues from current settings before clearing the defect
            // repeat count.
            ResetQueues();
            this.DefectRepeatAccumulated = 0;
        }

        protected void ResetQueues()
        {
            // The switch count is 1, lowered to capacity - 1 when the capacity is 1 or less. For
            // example, capacity 1 gives 0 and capacity 5 keeps 1.
            int iSwitchCount = 1;

            if (iSwitchCount >= GD.Settings.YTQCapacity)
            {
                iSwitchCount = GD.Settings.YTQCapacity - 1;
            }

            int iCameraRepeatHeightCorrected_lines = GD.Settings.CameraRepeatHeightCorrected_lines;

            // The accepted band is a percentage around the corrected repeat height. Example: 1000
            // lines with 10 % tolerance gives 900..1100, starting at 1000.
            this.DynRepeatHeight = new nqToleranceWeightedDoubleQueue(
                GD.Settings.YTQCapacity,
                (double)iCameraRepeatHeightCorrected_lines, // init value
                iCameraRepeatHeightCorrected_lines * (1.0 - GD.Settings.YTQStartAcceptableTolerance / 100.0),
                iCameraRepeatHeightCorrected_lines * (1.0 + GD.Settings.YTQStartAcceptableTolerance / 100.0),
                iSwitchCount,
                GD.Settings.YTQMedianAcceptableTolerance);

            // The new queue's average changes are relayed to EvtAverageValue subscribers, so they
            // stay connected across rebuilds without resubscribing.
            this.DynRepeatHeight.EvtAverageValueChanged += new DoubleAverageValueChangedHandler(DynRepeatHeight_EvtAverageValueChanged);

            CreateDynRegistrationY(iCameraRepeatHeightCorrected_lines);
            CreateDynBestMatchX();

            Console.WriteLine("ResetQueues ready");
        }

        public event DoubleAverageValueChangedHandler EvtAverageValue;

        private void DynRepeatHeight_EvtAverageValueChanged(double aOldValue, double aNewValue)
        {
            if (EvtAverageValue != null)
            {
                EvtAverageValue(aOldValue, aNewValue);
            }
        }

        public void CreateDynBestMatchX()
        {
            // Keeps the current X registration as the last good value before the X queue is
            // replaced.
            GD.Production.LastGoodRegistrationX = GD.Production.RegistrationXY.RegX;
            // The band is a percentage around WebMovementXMax, truncated to int. Example: 100 with
            // 20 % tolerance gives 80..120, starting at 100.
            DynBestMatchX = new nqToleranceWeightedIntQueue(
                GD.Settings.XTQCapacity,
                GD.Settings.WebMovementXMax,
                (int)(GD.Settings.WebMovementXMax * (1.0 - GD.Settings.XTQStartAcceptableTolerance / 100.0)),
                (int)(GD.Settings.WebMovementXMax * (1.0 + GD.Settings.XTQStartAcceptableTolerance / 100.0)), GD.Settings.XTQSwitchCount, GD.Settings.XTQMedianAcceptableTolerance, GD.Settings.WebMovementXMax, false, false);
        }

        public void CreateDynRegistrationY(int iCameraRepeatHeightCorrected_lines)
        {
            // Clears the precision values to the "not measured" marker, because the new Y queue
            // starts empty of history.
            GD.Production.LastFineRegistrationPrecision = -1;
            GD.Production.CurrentFineRegistrationPrecision = -1;

            int iSwitchCount = 1;

            if (iSwitchCount >= GD.Settings.YTQCapacity)
            {
                iSwitchCount = GD.Settings.YTQCapacity - 1;
            }

            // Gives 25.0.
            double dHysteresis = 50 / 2.0; // 50% +/-25% of the value

            // Starts at 0 with a range of ± one corrected repeat height. For example, 1000 lines
            // gives -1000..1000.
            this.DynRegistrationY = new nqToleranceWeightedDoubleQueue(
                GD.Settings.YTQCapacity,
                0, // init value
                -iCameraRepeatHeightCorrected_lines,
                iCameraRepeatHeightCorrected_lines,
                iSwitchCount, dHysteresis, iCameraRepeatHeightCorrected_lines, false, true);
        }

        public void UpdateNumberOfLinesToSkipFromTopDuringCopyStripe()
        {
            // In simulation the skip values are left as they were.
            if (!GD.StartParams.UseSimulation)
            {
                for (int i = 0; i < NumberOfLinesToSkipFromTopDuringCopyStripe.Length; i++)
                {
                    // correct stripe offset by physical mirror status
                    GD.Production.NumberOfLinesToSkipFromTopDuringCopyStripe[i] =
                        nqEye_NumberOfLinesToSkipFromTopDuringCopyStripe(GD.Settings.MirrorLeftRight, GD.Settings.MirrorUpDown,
                                GD.Settings.CameraSensorHeightOfStripeCameras, GD.Settings.CameraStripeHeight_lines,
                                GD.Settings.ScanModeInspectionSetting.GlobalStripeOffset + GD.Settings.StripeOffsets[i]);
                }
            }
        }

        /// <summary>
        /// Returns how many lines to drop from the top of a captured stripe so that the copy starts
        /// at the requested stripe. When not mirrored, that is desired start minus the even-aligned
        /// capture start. When mirrored up-down, it is the capture end minus the desired end.
        /// </summary>
        public static int nqEye_NumberOfLinesToSkipFromTopDuringCopyStripe(bool leftRightMirror, bool upDownMirror, int sensorHeight, int requestedStripeHeight, int stripeOffset)
        {
            int modifiedStripeStartX; // X-coord of stripe start (calculated)
            int desiredStripeStartY;
            int modifiedStripeStartY;
            int modifiedStripeHeight; // height of stripe (calculated)
            nqEye_ComputeStripeStartAndStripeHeight(leftRightMirror, GD.SystemSettings.StripeCameraConfiguration.CameraHShift, upDownMirror, GD.SystemSettings.StripeCameraConfiguration.CameraVShift, GD.SystemSettings.StripeCameraConfiguration.HiddenCameraAoiExtensionBottom, sensorHeight, requestedStripeHeight, stripeOffset, out modifiedStripeStartX, out desiredStripeStartY, out modifiedStripeStartY, out modifiedStripeHeight);

            int numberOfLinesToSkipFromTopDuringCopyStripe;
            if (upDownMirror)
            {
                // Example, mirrored: sensor 1024, height 101, offset 5, VShift 3 and extension 10
                // give a desired start of 469, a capture start of 458 and a capture height of 112.
                // Both ends are 570, so 0 lines are skipped.
                var stripeEnd = desiredStripeStartY + requestedStripeHeight;
                var capturingEnd = modifiedStripeStartY + modifiedStripeHeight;

                numberOfLinesToSkipFromTopDuringCopyStripe = capturingEnd - stripeEnd;
            }
            else
            {
                // Example, not mirrored: sensor 1024, height 100 and offset 5 give a desired start
                // of 467 and an even capture start of 466, so 1 line is skipped.
                numberOfLinesToSkipFromTopDuringCopyStripe = desiredStripeStartY - modifiedStripeStartY;
            }

            return numberOfLinesToSkipFromTopDuringCopyStripe;
        }

        /// <summary>
        /// Compute the stripe start and stripe height  of a strip camera with an expected stripe.
        /// </summary>
        /// <param name="leftRightMirror"></param>
        /// <param name="aConstCameraHShift"></param>
        /// <param name="upDownMirror"></param>
        /// <param name="aConstCameraVShift"></param>
        /// <param name="aConstHiddenCameraAoiExtensionBottom"></param>
        /// <param name="sensorHeight"></param>
        /// <param name="requestedStripeHeight"></param>
        /// <param name="stripeOffset"></param>
        /// <param name="modifiedStripeStartY">Gives back the modified StripeStartY</param>
        /// <param name="modifiedStripeHeight">Gives back the modified StripeHeight</param>
        private static void nqEye_ComputeStripeStartAndStripeHeight(
            bool leftRightMirror,
            int aConstCameraHShift,
            bool upDownMirror,
            int aConstCameraVShift,
            int aConstHiddenCameraAoiExtensionBottom,
            int sensorHeight,
            int requestedStripeHeight,
            int stripeOffset,
            out int modifiedStripeStartX,
            out int desiredStripeStartY,
            out int modifiedStripeStartY,
            out int modifiedStripeHeight)
        {
            // The horizontal start is the camera H shift when mirrored left-right, and 0
            // otherwise.
            modifiedStripeStartX = leftRightMirror ? aConstCameraHShift : 0;

            // Compute the start of the desired stripe
            desiredStripeStartY = (((sensorHeight - requestedStripeHeight) / 2) + stripeOffset);
            if (upDownMirror)
            {
                desiredStripeStartY += aConstCameraVShift;
            }


            // Compute the start of the extend camera aoi.
            var actualAoiStart = upDownMirror ? desiredStripeStartY - aConstHiddenCameraAoiExtensionBottom : desiredStripeStartY;


            // The GigE camera requires an even start position, round down
            modifiedStripeStartY = (actualAoiStart >> 1) << 1; // for Dalsa it has to be even.

            // Compute the overlapping of camera aoi start to requested aoi start.
            var offsetOverlapping = actualAoiStart - modifiedStripeStartY;

            // Compute teh extened camera aoi
            modifiedStripeHeight = requestedStripeHeight + aConstHiddenCameraAoiExtensionBottom + offsetOverlapping;

            // The GigE camera requires an even height
            if (modifiedStripeHeight % 2 != 0)
            {
                modifiedStripeHeight += 1;
            }
        }

        public int CountedStripeLEDCodeDialogs
        {
            get { return countedStripeLEDCodeDialogs; }
        }

        public event SetSkipStripeHandler EvtSetSkipStripe;

        public void RaiseSetSkipStripe(int[] aNumberOfStripes)
        {
            if (EvtSetSkipStripe != null)
            {
                EvtSetSkipStripe(aNumberOfStripes);
            }
        }

        public event SetSimulationXOffsetHandler EvtSetSimulationXOffset;

        public void RaiseSetSimulationXOffset(int aSimulationXOffset)
        {
            if (EvtSetSimulationXOffset != null)
            {
                EvtSetSimulationXOffset(aSimulationXOffset);
            }
        }

        public event MachineStoppedStateChangedHandler MachineStoppedStateChanged;
        private void RaiseMachineStoppedStateChanged(bool machineStopped)
        {
            if (MachineStoppedStateChanged != null)
            {
                MachineStoppedStateChanged(machineStopped);
            }
        }

        public event SetMissedTriggerAsEmergencyErrorHandler EvtSetMissedTriggerAsEmergencyError;

        public void RaiseSetMissedTriggerAsEmergencyError(int aNumberOfMissedTriggerAsEmergencyError)
        {
            if (EvtSetMissedTriggerAsEmergencyError != null)
            {
                EvtSetMissedTriggerAsEmergencyError(aNumberOfMissedTriggerAsEmergencyError);
            }
        }

        public int RepeatCounterTotal { get { return GD.Production.ActiveRollDefectHistory.RepeatCounterTotal; } }
        private bool stripeLEDCodeDontShowAgain = true;
        public bool StripeLEDCodeDontShowAgain { get { return stripeLEDCodeDontShowAgain; } }

        public void StripeLEDCodeDontShowMessageAgainToggle(bool aValue)
        {
            stripeLEDCodeDontShowAgain = aValue;
        }

        private int countedStripeLEDCodeDialogs;

        public void StripeLEDCodeDialogsToggler(bool aValue)
        {
            // Counts open dialogs: true adds one, false subtracts one. Nothing stops the count
            // from dropping below zero. This method does not take StripeLEDCodeDialogsTogglerLock
            // itself.
            this.countedStripeLEDCodeDialogs += (aValue) ? +1 : -1;
        }

        public TubeSystem.WasteOperationControl WasteOperationControl = new TubeSystem.WasteOperationControl();

        public readonly Object StripeLEDCodeDialogsTogglerLock = new Object();

        public void Dispose()
        {
            // The finalizer call is suppressed once disposal has run.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }


        protected virtual void Dispose(bool disposing)
        {
            // Later calls do nothing because the disposed flag is checked first.
            if (!this.disposed)
            {
                // The defect files are released only on the explicit Dispose path, never from the
                // finalizer.
                if (disposing)
                {
                    this.DisposeDefectStorageFileWrite();
                    this.DisposeDefectStorageFileRead();
                }

                this.disposed = true;
            }
        }

        // Use C# destructor syntax for finalization code.
        ~tsProductionData()
        {
            // Simply call Dispose(false).
            Dispose(false);
        }
    }
}
