/*
 * Declares the delegate signatures this base layer uses for events and callbacks. They cover
 * trigger offset changes, image sequence progress, reference image state, strobe window updates,
 * stepper motor movement, LED codes and the toggling of debug pages. None of them holds state or
 * logic; they only fix which values a raiser passes to its handlers. Parameter suffixes such as
 * _mm and InMm mark millimetre values, and pulses marks a raw count.
 */
using System.Drawing;
using TubeHardware;

namespace TubeBase
{
    /// <summary>
    /// Carries a change as aDelta_mm, while SetTriggerOffsetInMmHandler carries a full offset plus
    /// a correction factor.
    /// </summary>
    public delegate void ChangeTriggerOffsetInMmHandler(double aDelta_mm, double aDistanceBetweenImages_mm, bool aIsHardwareFullResolutionMode, double aEncoderResolution_mm);
    public delegate void ChangeWebViewingSettingHandler(nqWebViewingSetting webViewingSetting, bool leftRightMirrorIsChanged);
    public delegate void CreateNewDistanceMonitoringResultFileHandler();
    /// <summary>
    /// Same as SendDistanceBetweenImagesHandler but with an explicit pulse count added.
    /// </summary>
    public delegate void DebugSendDistanceBetweenImagesHandler(int pulses, ResetTriggerOffsetControl resetTriggerOffsetControl);
    public delegate void DontShowAgainToggler(bool aDontShowAgain);
    public delegate void DoubleAverageValueChangedHandler(double aOldValue, double aNewValue);
    public delegate void DoubleSenderHandler(double value);
    public delegate void EmergencyGenerateDefectsHandler(int count);
    public delegate void EmergencySaveImagesHandler(int count);
    public delegate void ForceTakeNewReferenceImageHandler();
    /// <summary>
    /// Reports currentImage out of totalImages, with complete as a flag; both native buffers are
    /// passed along with their top-line, used-row and used-column values.
    /// </summary>
    public delegate void ImageSequenceProgressHandler(Native.ExclusiveNativeBuffer referenceImageSequence, int currentImage, int totalImages, bool complete, Native.ExclusiveNativeBuffer ringBuffer, int repeatTopLine, int ledCodeTopLine, int usedRows, int usedColumns);
    public delegate void InspectionHasRunOnLastRepeatChangedEventHandler(bool inspectionHasRunOnLastRepeat, ulong repeatNumber);
    public delegate void IntSenderHandler(int value);
    public delegate void JobNameChangedEventHandler(string jobName);
    public delegate void LoadNewJobFinishedHandler(bool doRestartLiveView);
    public delegate void NamedSenderHandler(string name);
    public delegate void NewLedCodeHandler(long lineAbsolutePosition, int value, int repeatCounterTotalOfSequenceStart, int repeatCounterTotalCurrent);
    public delegate void OpenCloseToggler(bool aIsOpened);
    /// <summary>
    /// Passes whether a reference image is present together with the repeat number and registration
    /// quality at that moment.
    /// </summary>
    public delegate void ReferenceImageChangedEventHandler(bool referenceImagePresent, ulong repeatNumber, double registrationQuality);
    public delegate void ReferenceImagePresentChangedEventHandler();
    public delegate void RegistrationAreaChangedHandler(Rectangle registrationArea);
    public delegate void RequestProductionStateChangeEventHandler();
    public delegate void RequestStrobeWindowUpdateEventHandler();
    public delegate void SendDistanceBetweenImagesHandler(ResetTriggerOffsetControl resetTriggerOffsetControl);
    public delegate void SenderHandler();
    public delegate void SetTriggerOffsetInMmHandler(double aTriggerOffset_mm, double aDistanceBetweenImages_mm, bool aIsHardwareFullResolutionMode, double aEncoderResolution_mm, double aCorrectionFactor);
    /// <summary>
    /// The motor start event gets a target position and the stop event gets the current position,
    /// both in millimetres.
    /// </summary>
    public delegate void StepperMotorStartedHandler(double targetPositionInMm);
    public delegate void StepperMotorStoppedHandler(double currentPositionInMm);
    public delegate void StrobeWindowChangeSuppressShowImageBufferStateEventHandler(bool doSuppress);
    public delegate void StrobeWindowUpdateCompletedEventHandler();
    public delegate void StrobeWindowZoomChangedEventHandler();
    public delegate void SyncLedsChangedHandler(int syncLedsCode);
    public delegate void ToggleDMDebugPageHandler(bool showDMDebugPage);
    public delegate void ToggleDebugButtonsHandler(bool showButtons);
    public delegate void ToggleFilmRecorderPageHandler(bool showFilmRecorderPage);
    public delegate void ToggleTCDebugPageHandler(bool showTCDebugPage);
    public delegate void ToggleWorkflowDebugPageHandler(bool showWorkflowDebugPage);
}
