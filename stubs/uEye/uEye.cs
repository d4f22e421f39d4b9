// Stand-in for the maker's uEye camera SDK wrapper assembly: uEye, the camera device with its structs; no camera is attached, every device call answers IS_NO_SUCCESS.
using System;
using System.Runtime.InteropServices;

/// <summary>
/// The IDS uEye camera as the SDK wrapper shows it. This machine has no uEye camera and no driver: the camera count is 0,
/// and every call that needs a device answers the SDK's own <see cref="ErrorMessages.IS_NO_SUCCESS"/> and delivers no image.
/// </summary>
public class uEye
{
    private const int NoSuccess = ErrorMessages.IS_NO_SUCCESS;

    [StructLayout(LayoutKind.Sequential)]
    public struct IS_RECT
    {
        public int s32X;
        public int s32Y;
        public int s32Width;
        public int s32Height;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct SENSORINFO
    {
        public ushort SensorID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string strSensorName;
        public int nMaxWidth;
        public int nMaxHeight;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct CAMINFO
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
        public string SerNo;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
        public string id;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
        public string Version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
        public string Date;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IO_FLASH_PARAMS
    {
        public int s32Delay;
        public uint u32Duration;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct UEYE_CAPTURE_STATUS_INFO
    {
        public uint dwCapStatusCnt_Total;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public uint[] adwCapStatusCnt_Detail;
    }

    /// <summary>Version of the installed uEye driver (major &lt;&lt; 24 | minor &lt;&lt; 16 | build): none installed.</summary>
    public static int GetDLLVersion() { return 0; }

    /// <summary>
    /// Reports zero cameras together with success, so callers find no device to open, whereas the
    /// real SDK counts the cameras actually connected.
    /// </summary>
    public static int GetNumberOfCameras(ref int pnNumCams)
    {
        pnNumCams = 0;
        return ErrorMessages.IS_SUCCESS;
    }

    public int InitCamera(int hCam, int hWnd) { return NoSuccess; }
    /// <summary>
    /// Besides failing, gives back handle 0, whereas the real SDK returns the handle of the camera
    /// it opened.
    /// </summary>
    public int InitCamera2(int hCam, int hWnd, out int phCam) { phCam = 0; return NoSuccess; }
    public int Renumerate(int mode) { return NoSuccess; }
    public int Renumerate(int hCam, int mode) { return NoSuccess; }
    public int ExitCamera() { return NoSuccess; }
    public bool IsOpen() { return false; }
    public int ClearSequence() { return NoSuccess; }
    public int AllocImageMem(int width, int height, int bits, ref IntPtr ppcImg, ref int pid) { return NoSuccess; }
    public int FreeImageMem(IntPtr pcImg, int id) { return NoSuccess; }
    public int SetImageMem(IntPtr pcImg, int id) { return NoSuccess; }
    public int AddToSequence(IntPtr pcImg, int id) { return NoSuccess; }
    public int AOI(uint nCommand, IntPtr pParam, uint cbSizeOfParam) { return NoSuccess; }
    public int Exposure(uint nCommand, IntPtr pParam, uint cbSizeOfParam) { return NoSuccess; }
    public int IO(uint nCommand, IntPtr pParam, uint cbSizeOfParam) { return NoSuccess; }
    public int PixelClock(uint nCommand, IntPtr pParam, uint cbSizeOfParam) { return NoSuccess; }
    public int DeviceFeature(uint nCommand, IntPtr pParam, uint cbSizeOfParam) { return NoSuccess; }
    public int CaptureStatus(uint nCommand, IntPtr pParam, uint cbSizeOfParam) { return NoSuccess; }
    public int EdgeEnhancement(uint nCommand, IntPtr pParam, uint cbSizeOfParam) { return NoSuccess; }
    public int ForceTrigger() { return NoSuccess; }
    public int CaptureVideo(int wait) { return NoSuccess; }
    public int LoadParameters(byte[] pFilename) { return NoSuccess; }
    public int SaveParameters(byte[] pFilename) { return NoSuccess; }
    public int ExitImageQueue() { return NoSuccess; }
    public int StopLiveVideo(int wait) { return NoSuccess; }
    public int FreezeVideo(int wait) { return NoSuccess; }
    public int InitImageQueue(int mode) { return NoSuccess; }
    public int SetColorMode(int mode) { return NoSuccess; }
    public int SetColorConverter(int colorMode, int convertMode) { return NoSuccess; }
    public int GetColorConverter(int colorMode, ref int pnCurrentConvertMode, ref int pnDefaultConvertMode, ref int pnSupportedConvertModes) { return NoSuccess; }
    public int SetTriggerDelay(int us) { return NoSuccess; }
    public int SetTriggerTimeout(uint nTimeout) { return NoSuccess; }
    public int SetExternalTrigger(int nTriggerMode) { return NoSuccess; }
    public int SetRopEffect(int effect, int param, int reserved) { return NoSuccess; }
    public int SetSaturation(int chromU, int chromV) { return NoSuccess; }
    public int UnlockSeqBuf(int nNum, IntPtr pcMem) { return NoSuccess; }
    /// <summary>
    /// Besides failing, clears the buffer pointer and image ID, so a caller gets IntPtr.Zero and no
    /// image, whereas the real SDK hands back the next captured buffer and its ID.
    /// </summary>
    public int WaitForNextImage(uint timeout, ref IntPtr ppcMem, ref int pimgId) { ppcMem = IntPtr.Zero; pimgId = 0; return NoSuccess; }
    public int GetCameraInfo(ref CAMINFO pInfo) { return NoSuccess; }
    public int GetSensorInfo(ref SENSORINFO pInfo) { return NoSuccess; }
    public int SetHardwareGain(int nMaster, int nRed, int nGreen, int nBlue) { return NoSuccess; }
    public int SetGainBoost(int mode) { return NoSuccess; }
    public int SetGamma(int nGamma) { return NoSuccess; }
    public int ReadI2C(int nDeviceAddr, int nRegisterAddr, ref byte[] pbData) { return NoSuccess; }
    public int ReadI2C(int nDeviceAddr, int nRegisterAddr, ref byte[] pbData, int nLen) { return NoSuccess; }
    public int WriteI2C(int nDeviceAddr, int nRegisterAddr, byte[] pbData) { return NoSuccess; }
    public int WriteI2C(int nDeviceAddr, int nRegisterAddr, byte[] pbData, int nLen) { return NoSuccess; }
}
