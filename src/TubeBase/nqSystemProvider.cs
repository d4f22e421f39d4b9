/*
 * Acts as a central hub for notifications. Each event here is raised through a public Raise
 * method, so one part of the program can announce a change and all current subscribers run
 * synchronously on the caller's thread. The changes covered include reference images, inspection
 * state, the settings window, the roll map, the strobe window, debug pages and web viewing. Many
 * events have explicit add/remove accessors that take a per-event lock and ignore a handler
 * already in the invocation list; the others are plain events that accept the same handler
 * repeatedly. RaiseSystemEvents turns a flags value into a fixed sequence of these raises. The
 * nested camera provider, reached through TraversingCamera, uses the same patterns for camera,
 * stepper motor, LED, registration and trigger offset notifications.
 */
using System;
using System.Linq;
using System.Drawing;

namespace TubeBase
{
    /// <summary>
    /// generic nqSystemProvider class
    /// contains generic events which are used by different nq projects
    /// </summary>
    public partial class nqSystemProvider
    {

        /// <summary>
        /// The camera provider is created together with this object, and its events are separate
        /// from the outer ones, so handlers must attach through this field. The field is public and
        /// writable. Assigning a new instance leaves handlers attached to the old one outside later
        /// raises made through the new one.
        /// </summary>
        public nqTraversingCameraSystemProvider TraversingCamera = new nqTraversingCameraSystemProvider();

        //Reference Image events
        private readonly object grabNewReferenceImageEvent_EventLock = new object();
        /// <summary>
        /// Backing delegate for GrabNewReferenceImageEvent. It is null until the first handler is
        /// added and becomes null again after the last is removed, which is why the raise method
        /// tests it for null.
        /// </summary>
        private SenderHandler grabNewReferenceImageEvent;
        /// <summary>
        /// The custom accessors make subscribing idempotent: add checks the current invocation list
        /// and ignores a handler already present, comparing delegates by target object and method.
        /// Example: subscribing the same instance method twice leaves one entry, so a raise calls
        /// it once and a single unsubscribe detaches it completely. Every event below that has its
        /// own lock object repeats this pattern.
        /// </summary>
        public event SenderHandler GrabNewReferenceImageEvent
        {
            add
            {
                // The lock covers both the membership test and the combine, so two threads adding
                // the same handler at once cannot both pass the check. Each event has its own lock
                // object, so subscribing to different events never contends.
                lock (grabNewReferenceImageEvent_EventLock)
                {
                    // Null is tested first because GetInvocationList cannot be called on an empty
                    // event. Contains is the LINQ sequence test over the returned delegate array.
                    if (grabNewReferenceImageEvent == null || !grabNewReferenceImageEvent.GetInvocationList().Contains(value))
                    {
                        grabNewReferenceImageEvent += value;
                    }
                }
            }
            remove
            {
                lock (grabNewReferenceImageEvent_EventLock)
                {
                    // Removing a handler that was never added, or removing while the field is
                    // null, leaves the field unchanged. Removing the last handler sets it back to
                    // null.
                    grabNewReferenceImageEvent -= value;
                }
            }
        }
        /// <summary>
        /// Calls subscribers in the order they were added, on the calling thread, and returns only
        /// after all of them finish. An exception from one handler propagates to the caller and the
        /// handlers after it are not called. With no subscriber this does nothing.
        /// </summary>
        public void RaiseGrabNewReferenceImageEvent()
        {
            if (grabNewReferenceImageEvent != null)
                grabNewReferenceImageEvent();
        }

        private readonly object grabNewReferenceImageSequenceEvent_EventLock = new object();
        /// <summary>
        /// Kept apart from the single-image event, so a handler of one is not called when the other
        /// is raised.
        /// </summary>
        private SenderHandler grabNewReferenceImageSequenceEvent;
        public event SenderHandler GrabNewReferenceImageSequenceEvent
        {
            add
            {
                lock (grabNewReferenceImageSequenceEvent_EventLock)
                {
                    if (grabNewReferenceImageSequenceEvent == null || !grabNewReferenceImageSequenceEvent.GetInvocationList().Contains(value))
                    {
                        grabNewReferenceImageSequenceEvent += value;
                    }
                }
            }
            remove
            {
                lock (grabNewReferenceImageSequenceEvent_EventLock)
                {
                    grabNewReferenceImageSequenceEvent -= value;
                }
            }
        }
        /// <summary>
        /// Raises only the sequence event; the single-image subscribers are not called.
        /// </summary>
        public void RaiseGrabNewReferenceImageSequenceEvent()
        {
            if (grabNewReferenceImageSequenceEvent != null)
                grabNewReferenceImageSequenceEvent();
        }

        private readonly object discardReferenceImageEvent_EventLock = new object();
        private SenderHandler discardReferenceImageEvent;
        /// <summary>
        /// Same locked, duplicate-free subscription. RaiseSystemEvents also reaches this event when
        /// its flags include seDiscardReferenceImage.
        /// </summary>
        public event SenderHandler DiscardReferenceImageEvent
        {
            add
            {
                lock (discardReferenceImageEvent_EventLock)
                {
                    if (discardReferenceImageEvent == null || !discardReferenceImageEvent.GetInvocationList().Contains(value))
                    {
                        discardReferenceImageEvent += value;
                    }
                }
            }
            remove
            {
                lock (discardReferenceImageEvent_EventLock)
                {
                    discardReferenceImageEvent -= value;
                }
            }
        }

        /// <summary>
        /// Called directly or from RaiseSystemEvents; both paths invoke the same backing delegate.
        /// </summary>
        public void RaiseDiscardReferenceImageEvent()
        {
            if (discardReferenceImageEvent != null)
                discardReferenceImageEvent();
        }

        private readonly object discardReferenceImageSequenceEvent_EventLock = new object();
        private SenderHandler discardReferenceImageSequenceEvent;
        /// <summary>
        /// Unlike the single-image discard event, nothing in RaiseSystemEvents raises this one;
        /// only a direct call to its raise method does.
        /// </summary>
        public event SenderHandler DiscardReferenceImageSequenceEvent
        {
            add
            {
                lock (discardReferenceImageSequenceEvent_EventLock)
                {
                    if (discardReferenceImageSequenceEvent == null || !discardReferenceImageSequenceEvent.GetInvocationList().Contains(value))
                    {
                        discardReferenceImageSequenceEvent += value;
                    }
                }
            }
            remove
            {
                lock (discardReferenceImageSequenceEvent_EventLock)
                {
                    discardReferenceImageSequenceEvent -= value;
                }
            }
        }

        public void RaiseDiscardReferenceImageSequenceEvent()
        {
            if (discardReferenceImageSequenceEvent != null)
                discardReferenceImageSequenceEvent();
        }

        
        //DeactivateInspectionEvent
        private readonly object deactivateInspectionEvent_EventLock = new object();
        /// <summary>
        /// Backing delegate reached only through RaiseDeactivateInspectionEvent with its argument
        /// false, which is also what RaiseSystemEvents passes.
        /// </summary>
        private SenderHandler deactivateInspectionEvent;
        public event SenderHandler DeactivateInspectionEvent
        {
            add
            {
                lock (deactivateInspectionEvent_EventLock)
                {
                    if (deactivateInspectionEvent == null || !deactivateInspectionEvent.GetInvocationList().Contains(value))
                    {
                        deactivateInspectionEvent += value;
                    }
                }
            }
            remove
            {
                lock (deactivateInspectionEvent_EventLock)
                {
                    deactivateInspectionEvent -= value;
                }
            }
        }

        private readonly object updateSettingsWindowEvent_EventLock = new object();
        private SenderHandler updateSettingsWindowEvent;
        /// <summary>
        /// Raised by RaiseUpdateSettingsWindowEvent, either directly or through the
        /// seUpdateSettingsWindow flag of RaiseSystemEvents.
        /// </summary>
        public event SenderHandler UpdateSettingsWindowEvent
        {
            add
            {
                lock (updateSettingsWindowEvent_EventLock)
                {
                    if (updateSettingsWindowEvent == null || !updateSettingsWindowEvent.GetInvocationList().Contains(value))
                    {
                        updateSettingsWindowEvent += value;
                    }
                }
            }
            remove
            {
                lock (updateSettingsWindowEvent_EventLock)
                {
                    updateSettingsWindowEvent -= value;
                }
            }
        }

        private readonly object deactivateInspectionAndDisableInspectionButtonEvent_EventLock = new object();
        private SenderHandler deactivateInspectionAndDisableInspectionButtonEvent;
        /// <summary>
        /// Second deactivate event, raised instead of DeactivateInspectionEvent and never together
        /// with it, when the caller asks to disable the inspection button. A handler that must
        /// react in both cases has to subscribe to both events.
        /// </summary>
        public event SenderHandler DeactivateInspectionAndDisableInspectionButtonEvent
        {
            add
            {
                lock (deactivateInspectionAndDisableInspectionButtonEvent_EventLock)
                {
                    if (deactivateInspectionAndDisableInspectionButtonEvent == null || !deactivateInspectionAndDisableInspectionButtonEvent.GetInvocationList().Contains(value))
                    {
                        deactivateInspectionAndDisableInspectionButtonEvent += value;
                    }
                }
            }
            remove
            {
                lock (deactivateInspectionAndDisableInspectionButtonEvent_EventLock)
                {
                    deactivateInspectionAndDisableInspectionButtonEvent -= value;
                }
            }
        }

        /// <summary>
        /// Picks exactly one of two events from the flag. Example: calling with no argument or with
        /// false reaches only DeactivateInspectionEvent subscribers, and calling with true reaches
        /// only DeactivateInspectionAndDisableInspectionButtonEvent subscribers. If the chosen
        /// event has no handler, nothing runs, even when the other event has handlers.
        /// </summary>
        public void RaiseDeactivateInspectionEvent(bool disableInspectionButton = false)
        {
            if (disableInspectionButton == false)
            {
                if (deactivateInspectionEvent != null)
                    deactivateInspectionEvent();
            }
            else
            {
                if (deactivateInspectionAndDisableInspectionButtonEvent != null)
                    deactivateInspectionAndDisableInspectionButtonEvent();
            }
        }

        /// <summary>
        /// Shared by direct callers and by RaiseSystemEvents.
        /// </summary>
        public void RaiseUpdateSettingsWindowEvent()
        {
            if (updateSettingsWindowEvent != null)
                updateSettingsWindowEvent();
        }

        /// <summary>
        /// The Inspection method has changed from Basic to Advanced or back.
        /// Most settings will be changed in the settings window.
        /// </summary>
        public event SenderHandler InspectionMethodChangedEvent;
        /// <summary>
        /// InspectionMethodChangedEvent is a plain event with default accessors, so unlike the
        /// locked events it accepts the same handler more than once. Example: a handler subscribed
        /// twice runs twice per raise and needs two unsubscribes before it stops.
        /// </summary>
        public void RaiseInspectionMethodChangedEvent()
        {
            if (InspectionMethodChangedEvent != null)
                InspectionMethodChangedEvent();
        }

        private readonly object licenseInterfaceInstalledEvent_EventLock = new object();
        private SenderHandler licenseInterfaceInstalledEvent;
        /// <summary>
        /// Same duplicate-free pattern. The raise passes no information, so subscribers must query
        /// any state they need.
        /// </summary>
        public event SenderHandler LicenseInterfaceInstalledEvent
        {
            add
            {
                lock (licenseInterfaceInstalledEvent_EventLock)
                {
                    if (licenseInterfaceInstalledEvent == null || !licenseInterfaceInstalledEvent.GetInvocationList().Contains(value))
                    {
                        licenseInterfaceInstalledEvent += value;
                    }
                }
            }
            remove
            {
                lock (licenseInterfaceInstalledEvent_EventLock)
                {
                    licenseInterfaceInstalledEvent -= value;
                }
            }
        }
        public void RaiseLicenseInterfaceInstalledEvent()
        {
            if (licenseInterfaceInstalledEvent != null)
                licenseInterfaceInstalledEvent();
        }

        private readonly object changeRollMapAppearanceEvent_EventLock = new object();
        private SenderHandler changeRollMapAppearanceEvent;
        /// <summary>
        /// Reached both directly and through the seChangeRollMapAppearance flag of
        /// RaiseSystemEvents.
        /// </summary>
        public event SenderHandler ChangeRollMapAppearanceEvent
        {
            add
            {
                lock (changeRollMapAppearanceEvent_EventLock)
                {
                    if (changeRollMapAppearanceEvent == null || !changeRollMapAppearanceEvent.GetInvocationList().Contains(value))
                    {
                        changeRollMapAppearanceEvent += value;
                    }
                }
            }
            remove
            {
                lock (changeRollMapAppearanceEvent_EventLock)
                {
                    changeRollMapAppearanceEvent -= value;
                }
            }
        }
        public void RaiseChangeRollMapAppearanceEvent()
        {
            if (changeRollMapAppearanceEvent != null)
                changeRollMapAppearanceEvent();
        }

        /// <summary>
        /// Plain event that allows duplicate subscriptions. RaiseSystemEvents raises it for
        /// seWasteModeChanged.
        /// </summary>
        public event SenderHandler ChangeWasteModeEvent;
        public void RaiseChangeWasteModeEvent()
        {
            if (ChangeWasteModeEvent != null)
                ChangeWasteModeEvent();
        }

        /// <summary>
        /// The null-conditional invoke reads the delegate once and calls it only when it is not
        /// null, with the same result as the explicit null checks elsewhere. RollChanged is
        /// declared further down, and declaration order inside a class does not matter.
        /// </summary>
        public void RaiseRollChanged()
        {
            RollChanged?.Invoke();
        }

        public event IntSenderHandler RewinderRetroSpectChanged;
        /// <summary>
        /// Forwards the integer unchanged; no range check is made here.
        /// </summary>
        public void RaiseRewinderRetroSpectChanged(int ratio)
        {
            RewinderRetroSpectChanged?.Invoke(ratio);
        }
        public event SenderHandler RollChanged;
        public event NamedSenderHandler JobSaved;
        /// <summary>
        /// Passes the job name through exactly as given, so an empty or null name reaches
        /// subscribers as it is.
        /// </summary>
        public void RaiseJobSaved(string newJobName)
        {
            JobSaved?.Invoke(newJobName);
        }

        public event SenderHandler CameraToDefectChanged;
        /// <summary>
        /// Plain event with no argument; handlers run in subscription order, including repeats.
        /// </summary>
        public void RaiseCameraToDefectChanged()
        {
            CameraToDefectChanged?.Invoke();
        }


        private readonly object updateInfosEvent_EventLock = new object();
        private SenderHandler updateInfosEvent;
        /// <summary>
        /// Raised by RaiseUpdateInfosEvent, which is declared after the distance monitoring
        /// members.
        /// </summary>
        public event SenderHandler UpdateInfosEvent
        {
            add
            {
                lock (updateInfosEvent_EventLock)
                {
                    if (updateInfosEvent == null || !updateInfosEvent.GetInvocationList().Contains(value))
                    {
                        updateInfosEvent += value;
                    }
                }
            }
            remove
            {
                lock (updateInfosEvent_EventLock)
                {
                    updateInfosEvent -= value;
                }
            }
        }

        //Create New Distance Monitoring Result File
        public event CreateNewDistanceMonitoringResultFileHandler CreateNewDistanceMonitoringResultFile;
        /// <summary>
        /// Only notifies subscribers; this method neither creates nor opens any file itself.
        /// </summary>
        public void RaiseCreateNewDistanceMonitoringResultFile()
        {
            if (CreateNewDistanceMonitoringResultFile != null)
                CreateNewDistanceMonitoringResultFile();
        }

        /// <summary>
        /// With no subscriber this does nothing. Otherwise every deduplicated handler runs once.
        /// </summary>
        public void RaiseUpdateInfosEvent()
        {
            if (updateInfosEvent != null)
            {
                updateInfosEvent();
            }
        }

        // Load New Job

        public event SenderHandler LoadNewJobEvent;
        /// <summary>
        /// Nothing here links this raise to RaiseLoadNewJobFinishedEvent; any ordering between
        /// start and finish notifications is up to the callers.
        /// </summary>
        public void RaiseLoadNewJobEvent()
        {
            if (LoadNewJobEvent != null)
                LoadNewJobEvent();
        }
        public event RequestProductionStateChangeEventHandler RequestProductionStateChangeEvent;
        /// <summary>
        /// Carries no argument, so handlers must decide the new production state themselves.
        /// </summary>
        public void RaiseRequestProductionStateChangeEvent()
        {
            if (RequestProductionStateChangeEvent != null)
                RequestProductionStateChangeEvent();
        }





        public event RequestStrobeWindowUpdateEventHandler RequestStrobeWindowUpdateEvent;
        /// <summary>
        /// The strobe window events are plain events, each with its own handler type. Their raises
        /// pass nothing except the suppress flag further down.
        /// </summary>
        public void RaiseRequestStrobeWindowUpdateEvent()
        {
            if (RequestStrobeWindowUpdateEvent != null)
                RequestStrobeWindowUpdateEvent();
        }

        public event StrobeWindowUpdateCompletedEventHandler StrobeWindowUpdateCompletedEvent;
        /// <summary>
        /// Separate from the update request above; raising the request does not raise this
        /// completion event.
        /// </summary>
        public void RaiseStrobeWindowUpdateCompletedEvent()
        {
            if (StrobeWindowUpdateCompletedEvent != null)
                StrobeWindowUpdateCompletedEvent();
        }

        public event StrobeWindowZoomChangedEventHandler StrobeWindowZoomChangedEvent;
        /// <summary>
        /// Plain event, so repeated subscriptions lead to repeated calls.
        /// </summary>
        public void RaiseStrobeWindowZoomChangedEvent()
        {
            if (StrobeWindowZoomChangedEvent != null)
                StrobeWindowZoomChangedEvent();
        }

        public event StrobeWindowChangeSuppressShowImageBufferStateEventHandler StrobeWindowChangeSuppressShowImageBufferStateEvent;
        /// <summary>
        /// Forwards the caller's flag unchanged. The class keeps no record of the current suppress
        /// state, so each subscriber learns only the value of this call.
        /// </summary>
        public void RaiseStrobeWindowChangeSuppressShowImageBufferStateEvent(bool doSuppress)
        {
            if (StrobeWindowChangeSuppressShowImageBufferStateEvent != null)
                StrobeWindowChangeSuppressShowImageBufferStateEvent(doSuppress);
        }


        public event SenderHandler DefectQueueSwitched;
        /// <summary>
        /// Plain event; nothing is raised when no handler is attached.
        /// </summary>
        public void RaiseDefectQueueSwitchedEvent()
        {
            if (DefectQueueSwitched != null)
                DefectQueueSwitched();
        }

        public event SenderHandler ShowDefectQueueChanged;
        /// <summary>
        /// Independent of DefectQueueSwitched; raising one does not raise the other.
        /// </summary>
        public void RaiseShowDefectQueueChangedEvent()
        {
            if (ShowDefectQueueChanged != null)
                ShowDefectQueueChanged();
        }

        // RepeatLength Changed

        private readonly object repeatLengthChangedEvent_EventLock = new object();
        private SenderHandler repeatLengthChangedEvent;
        /// <summary>
        /// Same locked, duplicate-free pattern. Its raise method follows the TargetPositionChanged
        /// declaration.
        /// </summary>
        public event SenderHandler RepeatLengthChangedEvent
        {
            add
            {
                lock (repeatLengthChangedEvent_EventLock)
                {
                    if (repeatLengthChangedEvent == null || !repeatLengthChangedEvent.GetInvocationList().Contains(value))
                    {
                        repeatLengthChangedEvent += value;
                    }
                }
            }
            remove
            {
                lock (repeatLengthChangedEvent_EventLock)
                {
                    repeatLengthChangedEvent -= value;
                }
            }
        }

        // Target position changed
        public event SenderHandler TargetPositionChanged;

        /// <summary>
        /// Invokes the deduplicated backing delegate, so each distinct handler runs once.
        /// </summary>
        public void RaiseRepeatLengthChangedEvent()
        {
            if (repeatLengthChangedEvent != null)
                repeatLengthChangedEvent();
        }

        /// <summary>
        /// Plain event declared just above; the null-conditional call skips it when empty.
        /// </summary>
        public void RaiseTargetPositionChanged()
        {
            TargetPositionChanged?.Invoke();
        }

        //Request to open settings dialog at the "Measuring Zone" tab
        public event SenderHandler MeasurementZoneSettingsChangedEvent;
        /// <summary>
        /// Carries no argument, so handlers must read the changed zone settings themselves.
        /// </summary>
        public void RaiseMeasurementZoneSettingsChangedEvent()
        {
            if (MeasurementZoneSettingsChangedEvent != null)
                MeasurementZoneSettingsChangedEvent();
        }

        //RefreshReferenceImage Event
        public event SenderHandler RefreshReferenceImageEvent;
        /// <summary>
        /// Plain event, separate from the locked reference image events above.
        /// </summary>
        public void RaiseRefreshReferenceImageEvent()
        {
            if (RefreshReferenceImageEvent != null)
                RefreshReferenceImageEvent();
        }

        //StripeCameraImageRotationChange Event

        private readonly object stripeCameraImageRotationChangedEvent_EventLock = new object();
        private SenderHandler stripeCameraImageRotationChangedEvent;
        /// <summary>
        /// Same duplicate-free pattern, with its own lock.
        /// </summary>
        public event SenderHandler StripeCameraImageRotationChangedEvent
        {
            add
            {
                lock (stripeCameraImageRotationChangedEvent_EventLock)
                {
                    if (stripeCameraImageRotationChangedEvent == null || !stripeCameraImageRotationChangedEvent.GetInvocationList().Contains(value))
                    {
                        stripeCameraImageRotationChangedEvent += value;
                    }
                }
            }
            remove
            {
                lock (stripeCameraImageRotationChangedEvent_EventLock)
                {
                    stripeCameraImageRotationChangedEvent -= value;
                }
            }
        }
        public void RaiseStripeCameraImageRotationChangedEvent()
        {
            if (stripeCameraImageRotationChangedEvent != null)
                stripeCameraImageRotationChangedEvent();
        }

        /// <summary>
        /// There was a substantial change in the distance monitoring file structure or settings
        /// </summary>
        public event SenderHandler DistanceMonitoringConfigurationChangedEvent;
        /// <summary>
        /// Plain event; each subscription, including a repeated one, is called once per raise.
        /// </summary>
        public void RaiseDistanceMonitoringConfigurationChangedEvent()
        { 
            if (DistanceMonitoringConfigurationChangedEvent != null)
                DistanceMonitoringConfigurationChangedEvent();
        }

        //Before and after dialog is shown Events
        public event SenderHandler BeforeDialogShownEvent;
        /// <summary>
        /// Raising this neither requires nor triggers the closed event below, and no pairing
        /// between the two is tracked.
        /// </summary>
        public void RaiseBeforeDialogShownEvent()
        { 
           if (BeforeDialogShownEvent != null)
                BeforeDialogShownEvent();
        }

        public event NamedSenderHandler AfterDialogClosedEvent;
        /// <summary>
        /// Forwards the given name unchanged, so handlers can tell which dialog closed.
        /// </summary>
        public void RaiseAfterDialogClosedEventEvent(string name)
        { 
           if (AfterDialogClosedEvent != null)
                AfterDialogClosedEvent(name);
        }

        //Reference Image is valid
        public event SenderHandler referenceIsValidChangedEvent;
        /// <summary>
        /// Lock for the accessors of ReferenceIsValidChangedEvent, which keep their handlers in the
        /// referenceIsValidChangedEvent event declared just above.
        /// </summary>
        private readonly object referenceIsValidChangedEvent_EventLock = new object();
        public event SenderHandler ReferenceIsValidChangedEvent
        {
            add
            {
                lock (referenceIsValidChangedEvent_EventLock)
                {
                    if (referenceIsValidChangedEvent == null || !referenceIsValidChangedEvent.GetInvocationList().Contains(value))
                    {
                        referenceIsValidChangedEvent += value;
                    }
                }
            }
            remove
            {
                lock (referenceIsValidChangedEvent_EventLock)
                {
                    referenceIsValidChangedEvent -= value;
                }
            }
        }
        /// <summary>
        /// Invokes the handlers stored by the locked accessors above.
        /// </summary>
        public void RaiseReferenceIsValidChangedEvent()
        {
            if (referenceIsValidChangedEvent != null)
                referenceIsValidChangedEvent();
        }




        /// <summary>
        /// Update TC Live Window Position
        /// </summary>
        private readonly object tCLiveWindowPositionChangedEvent_EventLock = new object();
        private SenderHandler tCLiveWindowPositionChangedEvent;
        /// <summary>
        /// Same locked, duplicate-free pattern for the TC live window position.
        /// </summary>
        public event SenderHandler TCLiveWindowPositionChangedEvent
        {
            add
            {
                lock (tCLiveWindowPositionChangedEvent_EventLock)
                {
                    if (tCLiveWindowPositionChangedEvent == null || !tCLiveWindowPositionChangedEvent.GetInvocationList().Contains(value))
                    {
                        tCLiveWindowPositionChangedEvent += value;
                    }
                }
            }
            remove
            {
                lock (tCLiveWindowPositionChangedEvent_EventLock)
                {
                    tCLiveWindowPositionChangedEvent -= value;
                }
            }
        }
        public void RaiseTCLiveWindowPositionChangedEvent()
        {
            if (tCLiveWindowPositionChangedEvent != null)
                tCLiveWindowPositionChangedEvent();
        }

        //LoadNewJob Done Event
        private readonly object loadNewJobFinishedEvent_EventLock = new object();
        private LoadNewJobFinishedHandler loadNewJobFinishedEvent;
        /// <summary>
        /// Same locked pattern with a handler type that takes a bool.
        /// </summary>
        public event LoadNewJobFinishedHandler LoadNewJobFinishedEvent
        {
            add
            {
                lock (loadNewJobFinishedEvent_EventLock)
                {
                    if (loadNewJobFinishedEvent == null || !loadNewJobFinishedEvent.GetInvocationList().Contains(value))
                    {
                        loadNewJobFinishedEvent += value;
                    }
                }
            }
            remove
            {
                lock (loadNewJobFinishedEvent_EventLock)
                {
                    loadNewJobFinishedEvent -= value;
                }
            }
        }
        /// <summary>
        /// Passes doRestartLiveView to every subscriber. Nothing here acts on the flag; restarting
        /// is left entirely to the handlers.
        /// </summary>
        public void RaiseLoadNewJobFinishedEvent(bool doRestartLiveView)
        {
            if (loadNewJobFinishedEvent != null)
                loadNewJobFinishedEvent(doRestartLiveView);
        }

        /// <summary>
        /// Five plain events for debug-related pages and buttons. Each raise below forwards its
        /// bool as given and does nothing when no handler is attached.
        /// </summary>
        public event ToggleDebugButtonsHandler ToggleDebugButtons;
        public event ToggleTCDebugPageHandler ToggleTCDebugPage;
        public event ToggleWorkflowDebugPageHandler ToggleWorkflowDebugPage;
        public event ToggleDMDebugPageHandler ToggleDMDebugPage;
        public event ToggleFilmRecorderPageHandler ToggleFilmRecorderPage;

        public void RaiseToggleDebugButtonsEvent(bool showButtons)
        {
            if (ToggleDebugButtons != null)
                ToggleDebugButtons(showButtons);
        }

        /// <summary>
        /// true and false are both forwarded; handlers decide whether to show or hide the page.
        /// </summary>
        public void RaiseToggleTCDebugPageEvent(bool showTCDebugPage)
        { 
            if (ToggleTCDebugPage != null)
            {
                ToggleTCDebugPage(showTCDebugPage);
            }
        }

        public void RaiseToggleWorkflowDebugPageEvent(bool showWorkflowDebugPage)
        {
            if (ToggleWorkflowDebugPage != null)
            {
                ToggleWorkflowDebugPage(showWorkflowDebugPage);
            }
        }

        /// <summary>
        /// The argument name is used as it stands and is passed straight to the handlers.
        /// </summary>
        public void RaiseToggleDMDebugPageEvent(bool shoDMDebugPage)
        {
            if (ToggleDMDebugPage != null)
            {
                ToggleDMDebugPage(shoDMDebugPage);
            }
        }

        public void RaiseToggleFilmRecorderPageEvent(bool showFilmRecorderPage)
        {
            if (ToggleFilmRecorderPage != null)
            {
                ToggleFilmRecorderPage(showFilmRecorderPage);
            }
        }

        private ChangeWebViewingSettingHandler changeWebViewingSetting;
        private readonly object changeWebViewingSetting_EventLock = new object();
        /// <summary>
        /// Same locked, duplicate-free pattern, with a handler that receives the setting and the
        /// mirror flag.
        /// </summary>
        public event ChangeWebViewingSettingHandler ChangeWebViewingSetting
		{
			add
			{
				lock (changeWebViewingSetting_EventLock)
				{
					if (changeWebViewingSetting == null || !changeWebViewingSetting.GetInvocationList().Contains(value))
					{
						changeWebViewingSetting += value;
					}
				}
			}
			remove
			{
				lock (changeWebViewingSetting_EventLock)
				{
					changeWebViewingSetting -= value;
				}
			}
		}

		/// <summary>
		/// Passes the setting object and the mirror flag through without inspecting either, so a
		/// null setting reaches handlers as null.
		/// </summary>
		public void RaiseChangeWebViewingSettingEvent(nqWebViewingSetting webViewingSetting, bool leftRightMirrorIsChanged)
        {
            if (changeWebViewingSetting != null)
            {
                changeWebViewingSetting(webViewingSetting, leftRightMirrorIsChanged);
            }
        }

        /// <summary>
        /// Turns a SystemEvents flags value into separate raises, testing one flag at a time in a
        /// fixed order: discard reference image, deactivate inspection, roll map appearance, waste
        /// mode, settings window. Example: a value combining seWasteModeChanged and
        /// seDiscardReferenceImage raises the discard event first and the waste mode event second.
        /// Flags other than these five raise nothing here.
        /// </summary>
        public void RaiseSystemEvents(SystemEvents systemEvents)
        {
            if (systemEvents.HasFlag(SystemEvents.seDiscardReferenceImage))
                RaiseDiscardReferenceImageEvent();
            // Always passes false, so this path never raises
            // DeactivateInspectionAndDisableInspectionButtonEvent.
            if (systemEvents.HasFlag(SystemEvents.seDeactivateInspection))
                RaiseDeactivateInspectionEvent(false);
            if (systemEvents.HasFlag(SystemEvents.seChangeRollMapAppearance))
                RaiseChangeRollMapAppearanceEvent();
            if (systemEvents.HasFlag(SystemEvents.seWasteModeChanged))
                RaiseChangeWasteModeEvent();
            if (systemEvents.HasFlag(SystemEvents.seUpdateSettingsWindow))
                RaiseUpdateSettingsWindowEvent();
        }


        /// <summary>
        /// Groups the notifications for the traversing camera: image distance, stabilization and
        /// registration, cylinder settings, LED sequences, reference images, stepper motor motion,
        /// trigger offsets and image sequence progress. It follows the same two patterns as the
        /// outer class: locked, duplicate-free accessors for some events and plain events for the
        /// rest. Each raise forwards its arguments unchanged to subscribers on the calling thread.
        /// </summary>
        public class nqTraversingCameraSystemProvider
        {
            // Distance Between Images changed by user
            public event SenderHandler DistanceBetweenImagesChanged;
            /// <summary>
            /// Plain event; each raise runs every attached handler, including repeats.
            /// </summary>
            public void RaiseDistanceBetweenImagesChangedEvent()
            {
                if (DistanceBetweenImagesChanged != null)
                    DistanceBetweenImagesChanged();
            }


            // Stabilization Registration Quality changed because the registration calculated is better or worse than previous
            public event SenderHandler ImageStabilizationRegistrationQualityChanged;
            /// <summary>
            /// Carries no quality value, so handlers must read the current registration state
            /// themselves.
            /// </summary>
            public void RaiseImageStabilizationRegistrationQualityChangedEvent()
            {
                if (ImageStabilizationRegistrationQualityChanged != null)
                    ImageStabilizationRegistrationQualityChanged();
            }


            public event SenderHandler ImageStabilizationRegistrationYChanged;
            /// <summary>
            /// The raise method name omits "Image" but invokes
            /// ImageStabilizationRegistrationYChanged.
            /// </summary>
            public void RaiseStabilizationRegistrationYChangedEvent()
            {
                if (ImageStabilizationRegistrationYChanged != null)
                    ImageStabilizationRegistrationYChanged();
            }


            private readonly object cylinderSettingsChangedEvent_EventLock = new object();
            private SenderHandler cylinderSettingsChangedEvent;
            /// <summary>
            /// Locked, duplicate-free accessors, the same as the outer class's locked events.
            /// </summary>
            public event SenderHandler CylinderSettingsChangedEvent
            {
                add
                {
                    lock (cylinderSettingsChangedEvent_EventLock)
                    {
                        if (cylinderSettingsChangedEvent == null || !cylinderSettingsChangedEvent.GetInvocationList().Contains(value))
                        {
                            cylinderSettingsChangedEvent += value;
                        }
                    }
                }
                remove
                {
                    lock (cylinderSettingsChangedEvent_EventLock)
                    {
                        cylinderSettingsChangedEvent -= value;
                    }
                }
            }
            public void RaiseCylinderSettingsChangedEvent()
            {
                if (cylinderSettingsChangedEvent != null)
                    cylinderSettingsChangedEvent();
            }

            //Camera Position Calibration
            public event SenderHandler CameraPositionCalibrationActivated;
            /// <summary>
            /// Plain event with no argument.
            /// </summary>
            public void RaiseCameraPositionCalibrationActivatedEvent()
            {

                if (CameraPositionCalibrationActivated != null)
                    CameraPositionCalibrationActivated();
            }


            //Synchronized Visible and Infrared Illumination Image Sequence
            public event SenderHandler SyncLedsCalibrationCompleteEvent;
            /// <summary>
            /// Separate from SyncLedsStateChanged; completion does not raise the state change
            /// event.
            /// </summary>
            public void RaiseSyncLedsCalibrationCompleteEvent()
            {
                if (SyncLedsCalibrationCompleteEvent != null)
                    SyncLedsCalibrationCompleteEvent();
            }

            // SyncLedsStateChanged
            public event SyncLedsChangedHandler SyncLedsStateChanged;
            /// <summary>
            /// Forwards the integer code unchanged; no code value is checked here.
            /// </summary>
            public void RaiseSyncLedsStateChangedEvent(int syncLedsCode)
            {
                if (SyncLedsStateChanged != null)
                    SyncLedsStateChanged(syncLedsCode);
            }

            
            // SyncLedCodeChanged
            public event NewLedCodeHandler NewLedCode;
            /// <summary>
            /// Forwards the long absolute line position and the three int counters in the order
            /// they arrive. Their positions must match the parameters of the NewLedCode handler
            /// type.
            /// </summary>
            public void RaiseNewLedCodeEvent(long aLineAbsolutePosition, int aLineInSequence, int aRepeatCounterTotalOfSequenceStart, int aRepeatCounterTotalCurrent)
            {
                if (NewLedCode != null)
                    NewLedCode(aLineAbsolutePosition, aLineInSequence, aRepeatCounterTotalOfSequenceStart, aRepeatCounterTotalCurrent);
            }


            //SyncLedsRefreshThresholdsOnly
            public event SenderHandler SyncLedsRefreshThresholdsOnlyChanged;
            /// <summary>
            /// Plain event, independent of the other LED events.
            /// </summary>
            public void RaiseSyncLedsRefreshThresholdsOnlyChangedEvent()
            {
                if (SyncLedsRefreshThresholdsOnlyChanged != null)
                    SyncLedsRefreshThresholdsOnlyChanged();
            }


            /// <summary>
            /// showing a green mark near the "Create New Reference Image" buttons as long as in take reference mode
            /// </summary>
            public event SenderHandler TakeReferenceImageChanged;
            /// <summary>
            /// Carries no flag, so handlers must read whether reference mode is still active.
            /// </summary>
            public void RaiseTakeReferenceImageChangedEvent()
            {
                if (TakeReferenceImageChanged != null)
                    TakeReferenceImageChanged();
            }

            public event SenderHandler NumberOfReferenceImagesTakenSinceLastProgramResetChanged;
            /// <summary>
            /// Carries no count, so subscribers must read the current number themselves.
            /// </summary>
            public void RaiseNumberOfReferenceImagesTakenSinceLastProgramResetChangedEvent()
            {
                if (NumberOfReferenceImagesTakenSinceLastProgramResetChanged != null)
                    NumberOfReferenceImagesTakenSinceLastProgramResetChanged();
            }

            /// <summary>
            ///  real time image stabilization changed to Enable / Disable
            /// </summary>
            public event SenderHandler ImageStabilizationEnabledChanged;
            /// <summary>
            /// Raised for both enabling and disabling; handlers must read the new state.
            /// </summary>
            public void RaiseImageStabilizationEnabledChangedEvent()
            {
                if (ImageStabilizationEnabledChanged != null)
                    ImageStabilizationEnabledChanged();
            }

            //Notify system modules in case special modes flag changes (HW Full resolution, stepper motor started, stepper motor stopped, num_of_images changed)
            public event TubeHardware.NotifyUpdateSpecialModesHandler NotifyUpdateSpecialModes;
            public event TubeHardware.NotifyUpdateDistanceBetweenImagesHandler NotifyUpdateDistanceBetweenImages;
            /// <summary>
            /// The pulse count is a ushort here, so callers must already fit it into 0..65535. The
            /// distance and trigger offset raises below take an int instead.
            /// </summary>
            public void RaiseNotifyUpdateSpecialModesEvent(bool fullResolution, ushort currentDistanceBetweenImages_EncoderPulses)
            {
                if (NotifyUpdateSpecialModes != null)
                    NotifyUpdateSpecialModes(fullResolution, currentDistanceBetweenImages_EncoderPulses);
            }

            /// <summary>
            /// The reset control value is forwarded exactly as received along with the resolution
            /// mode and pulse count.
            /// </summary>
            public void RaiseNotifyUpdateDistanceBetweenImagesEvent(bool fullResolution, int encoderPulses, TubeHardware.ResetTriggerOffsetControl resetTriggerOffsetControl)
            {
                if (NotifyUpdateDistanceBetweenImages != null)
                    NotifyUpdateDistanceBetweenImages(fullResolution, encoderPulses, resetTriggerOffsetControl);
            }

            public event TubeHardware.NotifyUpdateTriggerOffsetHandler NotifyUpdateTriggerOffset;
            /// <summary>
            /// Forwards the resolution mode and the pulse count unchanged.
            /// </summary>
            public void RaiseNotifyUpdateTriggerOffsetEvent(bool fullResolution, int encoderPulses)
            {
                if (NotifyUpdateTriggerOffset != null)
                    NotifyUpdateTriggerOffset(fullResolution, encoderPulses);
            }

            //Synchronized Visible and Infrared Illumination Image Stabilization
            public event SenderHandler ActiveVisibleRegistrationImageChanged;
            /// <summary>
            /// Plain event with no argument.
            /// </summary>
            public void RaiseActiveVisibleRegistrationImageChangedEvent()
            {
                if (ActiveVisibleRegistrationImageChanged != null)
                    ActiveVisibleRegistrationImageChanged();
            }

            public event ImageSequenceProgressHandler ImageSequenceReady;
            /// <summary>
            /// Hands both native buffers to subscribers by reference, without copying, locking or
            /// releasing them. It also passes the progress values (currentImage out of totalImages,
            /// and complete) and the line and size values. Anything a handler does to a buffer
            /// affects the caller's object.
            /// </summary>
            public void RaiseImageSequenceReadyEvent(Native.ExclusiveNativeBuffer referenceImageSequence, int currentImage, int totalImages, bool complete, Native.ExclusiveNativeBuffer ringBuffer, int repeatTopLine, int ledCodeTopLine, int usedRows, int usedColumns)
            {
                if (ImageSequenceReady != null)
                    ImageSequenceReady(referenceImageSequence, currentImage, totalImages, complete, ringBuffer, repeatTopLine, ledCodeTopLine, usedRows, usedColumns);
            }

            //Stepper Motor Events
            private readonly object stepperMotorStarted_EventLock = new object();
            private StepperMotorStartedHandler stepperMotorStarted;
            /// <summary>
            /// Locked, duplicate-free accessors for the motor start event.
            /// </summary>
            public event StepperMotorStartedHandler StepperMotorStarted
            {
                add
                {
                    lock (stepperMotorStarted_EventLock)
                    {
                        if (stepperMotorStarted == null || !stepperMotorStarted.GetInvocationList().Contains(value))
                        {
                            stepperMotorStarted += value;
                        }
                    }
                }
                remove
                {
                    lock (stepperMotorStarted_EventLock)
                    {
                        stepperMotorStarted -= value;
                    }
                }
            }

            private readonly object stepperMotorStopped_EventLock = new object();
            private StepperMotorStoppedHandler stepperMotorStopped;
            /// <summary>
            /// Same pattern for the motor stop event, with its own lock.
            /// </summary>
            public event StepperMotorStoppedHandler StepperMotorStopped
            {
                add
                {
                    lock (stepperMotorStopped_EventLock)
                    {
                        if (stepperMotorStopped == null || !stepperMotorStopped.GetInvocationList().Contains(value))
                        {
                            stepperMotorStopped += value;
                        }
                    }
                }
                remove
                {
                    lock (stepperMotorStopped_EventLock)
                    {
                        stepperMotorStopped -= value;
                    }
                }
            }

            private readonly object calibrationReady_EventLock = new object();
            private StepperMotorStoppedHandler calibrationReady;
            /// <summary>
            /// Shares the StepperMotorStoppedHandler type with StepperMotorStopped, so one method
            /// can subscribe to both. The two events still have separate invocation lists and
            /// locks.
            /// </summary>
            public event StepperMotorStoppedHandler CalibrationReady
            {
                add
                {
                    lock (calibrationReady_EventLock)
                    {
                        if (calibrationReady == null || !calibrationReady.GetInvocationList().Contains(value))
                        {
                            calibrationReady += value;
                        }
                    }
                }
                remove
                {
                    lock (calibrationReady_EventLock)
                    {
                        calibrationReady -= value;
                    }
                }
            }

            /// <summary>
            /// The started event carries the target position in millimetres, while the stopped and
            /// calibration events carry the current position. All three forward the double
            /// unchanged.
            /// </summary>
            public void RaiseStepperMotorStartedEvent(double targetPositionInMm)
            {
                if (stepperMotorStarted != null)
                    stepperMotorStarted(targetPositionInMm);
            }

            public void RaiseStepperMotorStoppedEvent(double currentPositionInMm)
            {
                if (stepperMotorStopped != null)
                    stepperMotorStopped(currentPositionInMm);
            }

            public void RaiseCalibrationReadyEvent(double currentPositionInMm)
            {
                if (calibrationReady != null)
                    calibrationReady(currentPositionInMm);
            }

            /// <summary>
            /// The reference image settings have been changed, a new reference image has to be taken.
            /// Only after that point the inspection may be restarted.
            /// </summary>
            public event ForceTakeNewReferenceImageHandler ForceTakeNewReferenceImage;
            /// <summary>
            /// Plain event. The raise name is used as it stands and invokes
            /// ForceTakeNewReferenceImage.
            /// </summary>
            public void RaiseForceTakeNewreRerenceImageEvent()
            {
                if (ForceTakeNewReferenceImage != null)
                    ForceTakeNewReferenceImage();
            }

            //Distance Between Images (Acquisition Frequency) Events
            private readonly object sendDistanceBetweenImages_EventLock = new object();
            private SendDistanceBetweenImagesHandler sendDistanceBetweenImages;
            /// <summary>
            /// Locked, duplicate-free accessors. Subscribers receive only the reset control value,
            /// not a distance.
            /// </summary>
            public event SendDistanceBetweenImagesHandler SendDistanceBetweenImages
            {
                add
                {
                    lock (sendDistanceBetweenImages_EventLock)
                    {
                        if (sendDistanceBetweenImages == null || !sendDistanceBetweenImages.GetInvocationList().Contains(value))
                        {
                            sendDistanceBetweenImages += value;
                        }
                    }
                }
                remove
                {
                    lock (sendDistanceBetweenImages_EventLock)
                    {
                        sendDistanceBetweenImages -= value;
                    }
                }
            }

            private readonly object debugSendDistanceBetweenImages_EventLock = new object();
            private DebugSendDistanceBetweenImagesHandler debugSendDistanceBetweenImages;
            /// <summary>
            /// Debug variant with its own lock and list; subscribing to one send event does not
            /// subscribe to the other.
            /// </summary>
            public event DebugSendDistanceBetweenImagesHandler DebugSendDistanceBetweenImages
            {
                add
                {
                    lock (debugSendDistanceBetweenImages_EventLock)
                    {
                        if (debugSendDistanceBetweenImages == null || !debugSendDistanceBetweenImages.GetInvocationList().Contains(value))
                        {
                            debugSendDistanceBetweenImages += value;
                        }
                    }
                }
                remove
                {
                    lock (debugSendDistanceBetweenImages_EventLock)
                    {
                        debugSendDistanceBetweenImages -= value;
                    }
                }
            }
            ///a trigger offset was changed
            private readonly object setTriggerOffsetInMm_EventLock = new object();
            private SetTriggerOffsetInMmHandler setTriggerOffsetInMm;
            /// <summary>
            /// Locked accessors for the absolute trigger offset event.
            /// </summary>
            public event SetTriggerOffsetInMmHandler SetTriggerOffsetInMm
            {
                add
                {
                    lock (setTriggerOffsetInMm_EventLock)
                    {
                        if (setTriggerOffsetInMm == null || !setTriggerOffsetInMm.GetInvocationList().Contains(value))
                        {
                            setTriggerOffsetInMm += value;
                        }
                    }
                }
                remove
                {
                    lock (setTriggerOffsetInMm_EventLock)
                    {
                        setTriggerOffsetInMm -= value;
                    }
                }
            }
            private readonly object changeTriggerOffsetInMm_EventLock = new object();
            private ChangeTriggerOffsetInMmHandler changeTriggerOffsetInMm;
            /// <summary>
            /// Locked accessors for the relative trigger offset event, kept separate from the
            /// absolute one.
            /// </summary>
            public event ChangeTriggerOffsetInMmHandler ChangeTriggerOffsetInMm
            {
                add
                {
                    lock (changeTriggerOffsetInMm_EventLock)
                    {
                        if (changeTriggerOffsetInMm == null || !changeTriggerOffsetInMm.GetInvocationList().Contains(value))
                        {
                            changeTriggerOffsetInMm += value;
                        }
                    }
                }
                remove
                {
                    lock (changeTriggerOffsetInMm_EventLock)
                    {
                        changeTriggerOffsetInMm -= value;
                    }
                }
            }
            /// <summary>
            /// With no subscriber this does nothing; otherwise the reset control goes to every
            /// distinct handler once.
            /// </summary>
            public void RaiseSendDistanceBetweenImagesEvent(TubeHardware.ResetTriggerOffsetControl resetTriggerOffsetControl)
            {
                if (sendDistanceBetweenImages != null)
                    sendDistanceBetweenImages(resetTriggerOffsetControl);
            }
            /// <summary>
            /// Adds an explicit pulse count next to the reset control, whereas the regular variant
            /// above sends only the reset control.
            /// </summary>
            public void RaiseDebugSendDistanceBetweenImagesEvent(int pulses, TubeHardware.ResetTriggerOffsetControl resetTriggerOffsetControl)
            {
                if (debugSendDistanceBetweenImages != null)
                    debugSendDistanceBetweenImages(pulses, resetTriggerOffsetControl);
            }
            /// <summary>
            /// Set carries an absolute offset and Change carries a delta. Both forward their
            /// millimetre values, the resolution mode and the encoder resolution unchanged, and
            /// only Set adds a correction factor.
            /// </summary>
            public void RaiseSetTriggerOffsetInMmEvent(double aTriggerOffset_mm, double aDistanceBetweenImages_mm, bool aIsHardwareFullResolutionMode, double aEncoderResolution_mm, double aCorrectionFactor)
            {
                if (setTriggerOffsetInMm != null)
                    setTriggerOffsetInMm(aTriggerOffset_mm, aDistanceBetweenImages_mm, aIsHardwareFullResolutionMode, aEncoderResolution_mm, aCorrectionFactor);
            }
            /// <summary>
            /// The delta may be positive or negative; no clamping happens here.
            /// </summary>
            public void RaiseChangeTriggerOffsetInMmEvent(double aDelta_mm, double aDistanceBetweenImages_mm, bool aIsHardwareFullResolutionMode, double aEncoderResolution_mm)
            {
                if (changeTriggerOffsetInMm != null)
                    changeTriggerOffsetInMm(aDelta_mm, aDistanceBetweenImages_mm, aIsHardwareFullResolutionMode, aEncoderResolution_mm);
            }

            // Registration Area changed
            public event RegistrationAreaChangedHandler RegistrationAreaChanged;
            /// <summary>
            /// Rectangle is a value type, so each subscriber receives its own copy and changes to
            /// it do not reach the caller.
            /// </summary>
            public void RaiseRegistrationAreaChangedEvent(Rectangle registrationArea)
            {
                if (RegistrationAreaChanged != null)
                    RegistrationAreaChanged(registrationArea);

            }
        }
    }
}
