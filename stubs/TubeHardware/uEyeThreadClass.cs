// Stand-in for the maker's TubeHardware assembly: uEyeThreadClass, the camera threads behind GD.Vision (a master camera, and a traversing camera when one is expected, each with its digital outputs); no camera device is attached, so the calls that set up the devices do nothing; CheckUEyeReturnCode turns a uEye return code other than success into an exception.
using System;
using System.Threading;
using AuxiliaryFunctions;
using TubeBase;
using TubeContracts.Hardware;

namespace TubeHardware
{
    public class uEyeThreadClass : IuEyeThreadClass
    {
        private uEyeThreadState mStripeCameraState = uEyeThreadState.NotYetStarted;
        private ThreadPriority mThreadPriority = ThreadPriority.Normal;

        /// The master camera always; the traversing camera only with aTraversingCameraExpected (GD.SystemSettings.TraversingCameraExpected).
        public uEyeThreadClass(bool aTraversingCameraExpected)
        {
            MasterCamera = new uEyeCamera();
            TraversingCamera = aTraversingCameraExpected ? new uEyeCamera() : null;
            StripeData = new LocklessRingBuffer<CamerasStripeData>();
            CameraInitializedOK = true;
        }

        public bool LocateLedsLive { get; set; }

        public bool CameraInitializedOK { get; private set; }

        public bool IsSCRunning
        {
            get { return mStripeCameraState == uEyeThreadState.Running; }
        }

        public InqEye MasterCamera { get; private set; }

        public InqEye TraversingCamera { get; private set; }

        public LocklessRingBuffer<CamerasStripeData> StripeData { get; private set; }

        public void ChangeStripeCameraStateSync(uEyeThreadState desiredState, bool noWait = false)
        {
            mStripeCameraState = desiredState;
        }

        public void ChangeTraversingCameraStateSync(uEyeThreadState desiredState)
        {
        }

        public bool SetThreadPriority(ThreadPriority prio)
        {
            var changed = mThreadPriority != prio;
            mThreadPriority = prio;
            return changed;
        }

        public void CalculateColorCorrForStripeCameras(bool[] aUseWhiteBalanceShadowBuffer, Native.ExclusiveNativeBuffer[] aWhiteBalanceBuffer, Native.ExclusiveNativeBuffer[] aWhiteBalanceShadowBuffer, int aBlueAverage, int aGreenAverage, int aRedAverage, bool aMirrorUpDown, bool aLeftRight, bool aBackingBarIsAngled, bool aGenerateDebugImages)
        {
        }

        public void CalculateSkewCorr()
        {
        }

        public void InitializeIlluminationOnFpga(IIlluminationSettings illuminationSettingsDS, IIlluminationSettings illuminationSettingsEV, bool isHardwareFullResolutionMode)
        {
        }

        public void InitStripeAOIs(bool aLeftRightMirror, bool aUpDownMirror, int cameraSensorHeightOfStripeCameras, int stripeWidthPerCamera, int cameraStripeHeight_lines, int aGlobalStripeOffset, int[] aStripeOffsets)
        {
        }

        public void SetLedsParams(bool aIsHardwareFullResolutionMode, bool aLocateLedsLive, bool aLocateLedsInCalibrationMode)
        {
        }

        public void SetLeftRightMirrorForStripeCameras(bool activate)
        {
        }

        public void SetLeftRightMirrorForTraversingCameras(bool activate)
        {
        }

        public void SetTriggerDelayForStripeCameras(int us)
        {
        }

        public void SetUpDownMirrorForStripeCameras(bool activate)
        {
        }

        public void SetUpDownMirrorForTraversingCameras(bool activate)
        {
        }

        public static void CheckUEyeReturnCode(int aReturnCode)
        {
            CheckUEyeReturnCode(aReturnCode, aReturnCode);
        }

        /// Throws, reporting aErrorCode, when the uEye call did not answer IS_SUCCESS.
        public static void CheckUEyeReturnCode(int aReturnCode, int aErrorCode)
        {
            if (aReturnCode != ErrorMessages.IS_SUCCESS)
            {
                throw new Exception(string.Format("uEye call failed with return code {0} (error {1}).", aReturnCode, aErrorCode));
            }
        }
    }
}
