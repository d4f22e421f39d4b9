namespace TubeHardware
{
    using AuxiliaryFunctions;
    using System.Threading;
    using TubeBase;
    using TubeContracts.Hardware;

    /// <summary>
    /// Stripe and traversing cameras are driven through separate members: each has its own state
    /// change and mirroring. Trigger delay and AOIs exist only for the stripe cameras.
    /// </summary>
    public interface IuEyeThreadClass
    {
        /// <summary>
        /// Gets or sets a value indicating whether locate leds live.
        /// </summary>
        bool LocateLedsLive { get; set; }

        /// <summary>
        /// Gets a value indicating whether the camera initialized ok
        /// </summary>
        bool CameraInitializedOK { get; }

        /// <summary>
        /// Gets a value indicating whether is sc running
        /// </summary>
        bool IsSCRunning { get; }

        /// <summary>
        ///  Gets the instance of the master camera.
        /// </summary>
        InqEye MasterCamera { get; }

        /// <summary>
        ///  Gets the instance of the traversing camera.
        /// </summary>
        InqEye TraversingCamera { get; }

        void CalculateColorCorrForStripeCameras(
            bool[] aUseWhiteBalanceShadowBuffer,
            Native.ExclusiveNativeBuffer[] aWhiteBalanceBuffer,
            Native.ExclusiveNativeBuffer[] aWhiteBalanceShadowBuffer,
            int aBlueAverage,
            int aGreenAverage,
            int aRedAverage,
            bool aMirrorUpDown,
            bool aLeftRight,
            bool aBackingBarIsAngled,
            bool aGenerateDebugImages);

        void CalculateSkewCorr();

        /// <summary>
        /// noWait defaults to false; the traversing camera counterpart offers no such option.
        /// </summary>
        void ChangeStripeCameraStateSync(uEyeThreadState desiredState, bool noWait = false);

        void ChangeTraversingCameraStateSync(uEyeThreadState desiredState);

        void InitializeIlluminationOnFpga(
            IIlluminationSettings illuminationSettingsDS,
            IIlluminationSettings illuminationSettingsEV,
            bool isHardwareFullResolutionMode);

        void InitStripeAOIs(bool aLeftRightMirror, bool aUpDownMirror, int cameraSensorHeightOfStripeCameras, int stripeWidthPerCamera, int cameraStripeHeight_lines, int aGlobalStripeOffset, int[] aStripeOffsets);

        void SetLedsParams(bool aIsHardwareFullResolutionMode, bool aLocateLedsLive, bool aLocateLedsInCalibrationMode);

        void SetLeftRightMirrorForStripeCameras(bool activate);

        void SetLeftRightMirrorForTraversingCameras(bool activate);

        void SetTriggerDelayForStripeCameras(int us);

        void SetUpDownMirrorForStripeCameras(bool activate);

        void SetUpDownMirrorForTraversingCameras(bool activate);

        /// <summary>
        /// Sets the thread priority.
        /// </summary>
        /// <param name="prio">
        /// The thread priority to set.
        /// </param>
        /// <returns>
        /// The value indicates the result whether the priority was changed or not.
        /// </returns> 
        bool SetThreadPriority(ThreadPriority prio);

        LocklessRingBuffer<CamerasStripeData> StripeData { get; }
    }

    /// <summary>
    /// With no explicit numbers, NotYetStarted is 0 and is the value of an unset field. Reordering
    /// members changes every stored or compared numeric value.
    /// </summary>
    public enum uEyeThreadState
    {
        NotYetStarted,
        Paused,
        Running,
        Stopped,
        Pulse,
        Exception
    }
}
