/*
 * Wraps one camera backend, either the native driver object or a simulator, behind a single set of
 * int-returning calls. The constructor picks the backend once, from start parameters and two force
 * flags, and CreateCamera then runs InitCamera, so a camera is only handed out after
 * initialization has succeeded. Most wrappers try the driver first, then the simulator, and throw
 * NotImplementedException when neither is set; many settings are no-ops in simulation that report
 * IS_SUCCESS. Helpers build on these calls: InitializeImageMemory fills ImageBuffers, which
 * FreeImageMem() and UnlockAllImageBuffers later walk; stripe AOI math; and config and
 * white-balance filenames built from camera model, CameraMode and serial number.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using Native;
using System.Text;
using System.Runtime.InteropServices;
using TubeHardware;

namespace TubeBase
{
    /// <summary>
    /// After construction exactly one of mEye and mEyeSim is non-null, because every constructor
    /// branch sets one and only one of them. The wrappers test mEye before mEyeSim, so the real
    /// driver always wins when it exists.
    /// </summary>
    public class nqEye
    {
        /// <summary>
        /// The mode chooses the buffer count and size in InitializeImageMemory, the sensor info the
        /// simulator reports, and the mode word inside config and white-balance filenames.
        /// </summary>
        public enum CameraModes
        {
            Stripe = 0,
            Traversing = 1
        };

        /// <summary>
        /// Public and never set in this class, so it stays Stripe (0, the enum default) unless a
        /// caller assigns it. It must be set before InitializeImageMemory, GetSensorInfo or any
        /// filename helper is called, because all of them read it.
        /// </summary>
        public CameraModes CameraMode;

        /// <summary>
        /// The target camera. If not null, invocation target is the real camera, use it only for production
        /// </summary>
        private uEye mEye;
        /// <summary>
        /// Set only when mEye is left null; the implicit conversion below hands this object out.
        /// </summary>
        private nqEyeSimulation mEyeSim;

        /// <summary>
        /// For the real camera, pMemory points at an 8-byte unmanaged cell whose content is the
        /// image memory address, and the code reads that address back with a 64-bit dereference.
        /// MemID is the id the backend returns from AllocImageMem.
        /// </summary>
        private struct UEYEIMAGE
        {
            public IntPtr pMemory;
            public Int32 MemID;
        }

        /// <summary>
        /// Null until InitializeImageMemory runs, so FreeImageMem() and UnlockAllImageBuffers throw
        /// NullReferenceException if they are called before it.
        /// </summary>
        private UEYEIMAGE[] ImageBuffers;
        /// <summary>
        /// Zero-based index in enumeration order, not the camera's device id; InitCamera reads it
        /// and turns it into a handle.
        /// </summary>
        protected readonly int _deviceID;

        /// <summary>
        /// Yields the simulator instance, which is null whenever the real driver backend was
        /// chosen.
        /// </summary>
        public static implicit operator nqEyeSimulation(nqEye v)
        {
            return v.mEyeSim;
        }

        /// <summary>
        /// Static, so it uses the same IsUseRealCameras test as the constructor and ignores any
        /// force flags given to a particular camera.
        /// </summary>
        public static string GetDLLVersion()
        {
            string dllVersion = null;
            if (IsUseRealCameras())
            {
                var version = uEye.GetDLLVersion();
                // The packed version int is split into a top byte, a next byte and the low 16
                // bits; for example 0x04140005 gives 4, 0x14 = 20 and 5, printed as "4.20.5".
                dllVersion = string.Format("Brilato Systems SDK Version {0}.{1}.{2}", version >> 24, (version >> 16) & 0xFF, version & 0xFFFF);
            }
            else
            {
                // In simulation the reported version is that of the executing assembly, not of any
                // driver.
                dllVersion = string.Format("Brilato Systems Simulator Version {0}", Assembly.GetExecutingAssembly().GetName().Version);
            }
            return dllVersion;
        }

        public static int GetNumberOfCameras(out int pnNumCams)
        {
            // The out value is zeroed first so it is defined on both paths; the real path then
            // fills it by ref.
            pnNumCams = 0;
            if (IsUseRealCameras())
            {
                return uEye.GetNumberOfCameras(ref pnNumCams);
            }
            else
            {
                // Simulation reports the configured expected camera count and always succeeds.
                pnNumCams = GD.Settings.NumberOfCamerasExpected;
                return ErrorMessages.IS_SUCCESS;
            }
        }

        /// <summary>
        /// One-element buffer shared by SetPixelClock and GetPixelClock; each call pins it, and
        /// both write and read this same element.
        /// </summary>
        private uint[] pixelClock = new uint[1];
        #region constructor 
        /// <summary>
        /// Protected, so instances come from CreateCamera. Setting both flags is rejected.
        /// forceSimulation true always gives the simulator, forceReal true with forceSimulation
        /// false always gives the driver, and with neither flag IsUseRealCameras decides.
        /// </summary>
        protected nqEye(int deviceID, bool forceReal, bool forceSimulation = false)
        {
            if (forceReal == true)
            {
                if (forceSimulation == true)
                {
                    throw new ArgumentException("nqEye constructor: value for 'forceReal' and value for 'forceSimulation' can't be both set to true at once.");
                }
            }

            // forceReal only widens the first branch; inside it forceSimulation still sends the
            // call to the simulator, so that combination ends in simulation even on a real-camera
            // setup.
            if (IsUseRealCameras() || forceReal == true)
            {
                if (forceSimulation == false)
                {
                    mEye = new uEye();
                }
                else
                {
                    mEyeSim = new nqEyeSimulation();
                }
            }
            else
            {
                mEyeSim = new nqEyeSimulation();
            }

            // No hardware is touched here; the camera is opened later by InitCamera.
            _deviceID = deviceID;
        }

        /// <summary>
        /// Initialization runs before the object is returned, so any exception from InitCamera,
        /// such as CameraInitializationException on the real path, means the caller never receives
        /// a half-initialized camera.
        /// </summary>
        public static nqEye CreateCamera(int deviceID, bool forceReal, bool forceSimulation = false)
        {
            var camera = new nqEye(deviceID, forceReal, forceSimulation);
            camera.InitCamera();
            return camera;
        }
        #endregion

        #region call native methods
        /*
         *  public methods that will call native methods, also throws related events
         */

        public int ClearSequence()
        {
            // Same dispatch as the other wrappers: driver first, simulator second. The trailing
            // throw is reached only when both are null, which the constructor never produces.
            if(mEye != null)
            {
                return mEye.ClearSequence();
            }
            else
                if(mEyeSim != null)
                {
                    return mEyeSim.ClearSequence();
                }
            throw new NotImplementedException();
           
        }

        /// <summary>
        /// The backend writes through ppcImg and pid; InitializeImageMemory passes a buffer's
        /// pointer cell and MemID here.
        /// </summary>
        public int AllocImageMem(Int32 width, Int32 height, Int32 bits, ref IntPtr ppcImg, ref Int32 pid)
        {
            if (mEye != null)
            {
                return mEye.AllocImageMem(width, height, bits, ref ppcImg, ref pid);
            }
            else
                if (mEyeSim != null)
                {
                    return mEyeSim.AllocImageMem(width, height, bits, ref ppcImg, ref pid);
                }
            throw new NotImplementedException();
        }

        // In case of mode==IS_RENUM_BY_HOST, returns IS_INVALID_MODE. The Windows version
        // triggers an additional Wait/Sleep cycle before returning (without using a semaphore) and
        // returns the value of InitCamera()
        public int Renumerate(int mode)
        {
            //Using event pump. MUST set nqEyeUI.uEyeMsgWindowHandle as event pump in nqGlobalData.Camera.InitCamera() before calling this method!
            //Windows code waits on a semaphore, so this is sort of simulating the same thing.

            if (mEye != null)
            {
                // The mode is passed on unchanged; InitCamera instead uses the driver's
                // two-argument Renumerate with a returned handle.
                return mEye.Renumerate(mode);
            }
            else
                if (mEyeSim != null)
                {
                    return mEyeSim.Renumerate(mode);
                }
            throw new NotImplementedException();
        }

        /// <summary>
        /// Frees a single image memory block
        /// </summary>
        /// <param name="pImgMem">Allocated in a non-CLR function with Marshal.AllocCoTask()</param>
        unsafe public int FreeImageMem(IntPtr pImgMem, Int32 id)
        {
            // On the real path pImgMem is the 8-byte cell set up by InitializeImageMemory. The
            // image address stored in it goes to the driver, and the cell itself is released
            // afterwards with FreeCoTaskMem. The simulator receives the cell pointer as given.
            if (mEye != null)
            {
                IntPtr mem;

                //dereference pointer
                var pMem = (ulong*)pImgMem.ToPointer();
                // The address is read as 64 bits, matching the 8-byte cell allocated in
                // InitializeImageMemory.
                mem = new IntPtr((long)(*pMem));
                var returnValue = mEye.FreeImageMem(mem, id);
                // Released only after the driver call, because the address handed to the driver
                // was read out of this cell.
                Marshal.FreeCoTaskMem(pImgMem);
                return returnValue;
            }
            else
                if (mEyeSim != null)
                {
                    return mEyeSim.FreeImageMem(pImgMem, id);
                }
            throw new NotImplementedException();
        }

        /// <summary>
        /// Free allocated image memory
        /// </summary>
        public void FreeImageMem()
        {
            // Frees every buffer in order and passes each return code to
            // uEyeThreadClass.CheckUEyeReturnCode before moving on; it needs InitializeImageMemory
            // to have filled ImageBuffers.
            for (int i = 0; i < ImageBuffers.Length; i++)
            {
                var returnValue = FreeImageMem(ImageBuffers[i].pMemory, ImageBuffers[i].MemID);
                uEyeThreadClass.CheckUEyeReturnCode(returnValue);
            }
        }

        /// <summary>
        /// Both backends receive the same pointer and id without translation.
        /// </summary>
        public int SetImageMem(IntPtr pImgMem, int id)
        {
            if (mEye != null)
            {
                return mEye.SetImageMem(pImgMem, id);
            }
            else
                if (mEyeSim != null)
                {
                    return mEyeSim.SetImageMem(pImgMem, id);
                }
            throw new NotImplementedException();
        }

        /// <summary>
        /// InitializeImageMemory passes the image address read from the cell here, not the cell
        /// pointer.
        /// </summary>
        public int AddToSequence(IntPtr pMem, int nId)
        {
            if (mEye != null)
            {
                return mEye.AddToSequence(pMem, nId);
            }
            else
                if (mEyeSim != null)
                {
                    return mEyeSim.AddToSequence(pMem, nId);
                }
            throw new NotImplementedException();
        }

        /// <summary>
        /// SetAoi is the in-file caller, sending an IS_RECT with IS_AOI_IMAGE_SET_AOI; the
        /// simulator receives the same raw buffer.
        /// </summary>
        public int AOI(System.UInt32 nMode, System.IntPtr pParam, System.UInt32 SizeOfParam)
        {
            if (mEye != null)
            {
                return mEye.AOI(nMode, pParam, SizeOfParam);
            }
            else
                if (mEyeSim != null)
                {
                    return mEyeSim.AOI(nMode, pParam, SizeOfParam);
                }
            throw new NotImplementedException();
        }

        /// <summary>
        /// In simulation the buffer is ignored and IS_SUCCESS returned, so set_Exposure has no
        /// effect there.
        /// </summary>
        public int Exposure(UInt32 nMode, IntPtr pParam, UInt32 SizeOfParam)
        {
            if (mEye != null)
            {
                return mEye.Exposure(nMode, pParam, SizeOfParam);
            }
            else
                if (mEyeSim != null)
                {
                    return ErrorMessages.IS_SUCCESS;
                }
            throw new NotImplementedException();
        }

        /// <summary>
        /// Real path: one InitCamera attempt; on failure, a renumerate by host and one retry,
        /// throwing CameraInitializationException if either the renumerate or the retry fails.
        /// Simulation strips bit 15 from hCam before initializing.
        /// </summary>
        public int InitCamerarenumerate_not_help(int hCam, int hWnd)
        {

            if (mEye != null)
            {
                int returnValue = mEye.InitCamera(hCam, hWnd);
                if (returnValue == ErrorMessages.IS_SUCCESS)
                {
                    return ErrorMessages.IS_SUCCESS;
                }

                nqLog.LogWarning("Can't initialize camera with handle number {0}", hCam);
                nqLog.LogInfo("Try to renumerate camera with handle number {0}", hCam);
                returnValue = mEye.Renumerate(ErrorMessages.IS_RENUM_BY_HOST);
                if (returnValue != ErrorMessages.IS_SUCCESS)
                {
                    throw new CameraInitializationException(returnValue, string.Format("Renumerating camera with handle number {0} failed with return code {1}.", hCam, returnValue));
                }
                nqLog.LogInfo("Successfully renumeratd camera with handle number {0}", hCam);

                nqLog.LogInfo("Try to initialize camera with handle number {0} after renumerate ", hCam);
                returnValue = mEye.InitCamera(hCam, hWnd);
                if (returnValue == ErrorMessages.IS_SUCCESS)
                {
                    nqLog.LogInfo("Camera with handle number {0} is successfully initialized after renumerate", hCam);
                    return ErrorMessages.IS_SUCCESS;
                }
                else
                {
                    throw new CameraInitializationException(returnValue, string.Format("Initialization of camera with handle number {0} failed after renumerating with return code {1}.", hCam, returnValue));
                }
            }
            else
                if (mEyeSim != null)
                {
                    // Clearing 32768 removes the flag bit InitCamera sets for real cameras; for
                    // example hCam 32771 becomes 3.
                    return mEyeSim.InitCamera(hCam & ~32768);
                }
            throw new NotImplementedException();
        }

        // deviceID is used for the simulation pattern and is the zero-based index of the
        // camera in the camera enumeration order;
        // it is not the camera device ID of the connected camera!
        // It's a devious trick now:
        //   deviceID & ~32768:  top index (here 0) for camera. Consider the high bit as a hidden parameter forcing re-enumeration
        //   deviceID | 32*768: additional behaviour: event pump MUST BE notified to renumerate.
        protected void InitCamera()
        {
            // Bit 15 (32768) is set on the real-camera id as the hidden flag described above;
            // deviceID 0 becomes 32768 and deviceID 2 becomes 32770.
            int deviceID = _deviceID;
            int deviceIDForRealCamera = deviceID | 32768;
            if (mEye != null)
            {
                #region logging
                nqLog.LogInfo("nqEye.InitCamera: Initializing the real camera with device ID {0}. Remember: The device ID is not the camera ID used by TubeScan.", deviceID);
                #endregion

                // Zero is the value the inline note describes as asking for the first free camera;
                // the driver reports the handle it actually used through ReturnedHandleNumber.
                int HandleNumber = 0;  //get first free camera
                int ReturnedHandleNumber;

                // Only the real path uses InitCamera2. A non-success code starts a single
                // renumerate-and-retry sequence instead of failing at once.
                int ReturnCode = mEye.InitCamera2(deviceIDForRealCamera, HandleNumber, out ReturnedHandleNumber);    // sets the Windows event pump too

                if (ReturnCode != ErrorMessages.IS_SUCCESS)
                {
                    nqLog.LogWarning("Can't initialize (InitCamera2) camera with user handle number {0} and retured handle number {1}.", deviceIDForRealCamera, ReturnedHandleNumber);
                    nqLog.LogInfo("Try to renumerate camera with returned handle number {0}.", ReturnedHandleNumber);
                    // Renumeration targets the handle InitCamera2 returned, not the flagged id,
                    // and any failure here aborts with CameraInitializationException.
                    ReturnCode = mEye.Renumerate(ReturnedHandleNumber, ErrorMessages.IS_RENUM_BY_HOST);
                    if (ReturnCode != ErrorMessages.IS_SUCCESS)
                    {
                        throw new CameraInitializationException(ReturnCode, string.Format("Renumerating camera with handle number {0} failed with return code {1}.", deviceIDForRealCamera, ReturnCode));
                    }
                    nqLog.LogInfo("Camera with returned handle number {0} is successfully renumerated!", ReturnedHandleNumber);


                    nqLog.LogInfo("Try to initialize camera with handle number {0} and returned handle number {1} after renumerate.", deviceIDForRealCamera, ReturnedHandleNumber);
                    // The retry uses the plain InitCamera with the flagged id and handle 0 rather
                    // than InitCamera2; a second failure throws, so reaching the success log below
                    // means one of the two attempts succeeded.
                    ReturnCode = mEye.InitCamera(deviceIDForRealCamera, HandleNumber);
                    if (ReturnCode != ErrorMessages.IS_SUCCESS)
                    {
                        throw new CameraInitializationException(ReturnCode, string.Format("Initialization of camera with handle number {0} failed after renumerating with return code {1}.", deviceIDForRealCamera, ReturnCode));
                    }
                    nqLog.LogInfo("Camera with handle number {0} is successfully initialized after renumerate.", deviceIDForRealCamera);

                }

                #region logging
                nqLog.LogInfo("nqEye.InitCamera: Initializing the real camera with device ID {0} successed. Remember: The device ID is not the camera ID used by TubeScan.", deviceID);
                #endregion
            }
            else
                if (mEyeSim != null)
                {
                    #region logging
                    nqLog.LogInfo("nqEye.InitCamera: Initializing the simulation camera with device ID {0}. Remember: The device ID is not the camera ID used by TubeScan.", deviceID);
                    #endregion

                    // Handle numbering in the simulator is one-based, so deviceID 0 is initialized
                    // as handle 1.
                    var returnValue = mEyeSim.InitCamera(deviceID + 1); // the simulation counts camera handles from 1
                    // CAMERA_NOT_INITIALIZED is passed along with the return code to the shared
                    // check.
                    uEyeThreadClass.CheckUEyeReturnCode(returnValue, ErrorMessages.CAMERA_NOT_INITIALIZED);

                    #region logging
                    nqLog.LogInfo("nqEye.InitCamera: Initializing the simulation camera with device ID {0} successed. Remember: The device ID is not the camera ID used by TubeScan.", deviceID);
                    #endregion
                }
                else
                {
                    // Unreachable with instances from the constructor, which always sets one
                    // backend.
                    throw new NotImplementedException();
                }
        }

        public int ExitCamera()
        {
            if (mEye != null)
            {
                // Both backends are asked to close; nothing in this class resets mEye or mEyeSim
                // afterwards.
                return mEye.ExitCamera();
            }
            else
                if (mEyeSim != null)
                {
                    return mEyeSim.ExitCamera();
                }
            throw new NotImplementedException();
        }

        public bool IsOpen()
        {
            if (mEye != null)
            {
                // Answers from whichever backend exists; there is no cached open state in this
                // class.
                return mEye.IsOpen();
            }
            else
                if (mEyeSim != null)
                {
                    return mEyeSim.IsOpen();
                }
            throw new NotImplementedException();
        }

        // This version will return IS_GET_TRIGGER_STATUS in case the camera is currently not in TriggerMode
        public int ForceTrigger()
        {
            if (mEye != null)
            {
                // The simulator implements its own trigger behaviour rather than returning a fixed
                // success code.
                return mEye.ForceTrigger();
            }
            else
                if (mEyeSim != null)
                {
                    return mEyeSim.ForceTrigger();
                }
            throw new NotImplementedException();
        }

        public int CaptureVideo(Int32 wait)
        {
            if (mEye != null)
            {
                // The wait value is forwarded unchanged to either backend.
                return mEye.CaptureVideo(wait);
            }
            else
                if (mEyeSim != null)
                {
                    return mEyeSim.CaptureVideo(wait);
                }
            throw new NotImplementedException();
        }

        public int LoadParameters(byte[] pFilename)
        {
            if (mEye != null)
            {
                // The filename arrives as bytes; LoadIniFile passes the ASCII bytes of a full
                // path. The simulator ignores the file and reports success.
                return mEye.LoadParameters(pFilename);
            }
            else
                if (mEyeSim != null)
                {
                    return ErrorMessages.IS_SUCCESS;
                }
            throw new NotImplementedException();
        }
        public int SaveParameters(byte[] pFilename)
        {
            if (mEye != null)
            {
                // In simulation nothing is written and IS_SUCCESS is returned.
                return mEye.SaveParameters(pFilename);
            }
            else
                if (mEyeSim != null)
                {
                    return ErrorMessages.IS_SUCCESS;
                }
            throw new NotImplementedException();
        }

        unsafe public int SetEdgeEnhancement(nqEdgeEnhancement edgeEnhancement)
        {
            if (mEye != null)
            {
                // Real path only: the enum is mapped to a strength value, None gives 0, Weak 4,
                // Medium 7, Strong 9, and any other value also gives 0. The initial 4 in the array
                // is always overwritten.
                int returnValue = ErrorMessages.IS_SUCCESS;
                var buffer = new uint[] { 4 };

                if (edgeEnhancement == nqEdgeEnhancement.None)
                {
                    buffer[0] = 0x0;
                }
                else
                    if (edgeEnhancement == nqEdgeEnhancement.Weak)
                    {
                        buffer[0] = 0x4;
                    }
                    else
                        if (edgeEnhancement == nqEdgeEnhancement.Medium)
                        {
                            buffer[0] = 0x7;
                        }
                        else if (edgeEnhancement == nqEdgeEnhancement.Strong)
                        {
                            buffer[0] = 0x9;
                        }
                        else
                        {
                            buffer[0] = 0x0;
                        }

                // fixed pins the array so its address stays valid for the native call; 0x4 is the
                // byte size of the single uint sent.
                fixed (void* p = &buffer[0])
                {
                    returnValue = mEye.EdgeEnhancement(ErrorMessages.IS_EDGE_ENHANCEMENT_CMD_SET, new IntPtr(p), 0x4);
                }
                return returnValue;
            }
            else
                if (mEyeSim != null)
                {
                    return ErrorMessages.IS_SUCCESS;
                }
            throw new NotImplementedException();
        }

        public int ExitImageQueue()
        {
            if (mEye != null)
            {
                // Forwarded to both backends, like InitImageQueue below.
                return mEye.ExitImageQueue();
            }
            else
                if (mEyeSim != null)
                {
                    return mEyeSim.ExitImageQueue();
                }
            throw new NotImplementedException();
        }

        public int StopLiveVideo(int mode)
        {
            if (mEye != null)
            {
                // The mode is forwarded unchanged.
                return mEye.StopLiveVideo(mode);
            }
            else
                if (mEyeSim != null)
                {
                    return mEyeSim.StopLiveVideo(mode);
                }
            throw new NotImplementedException();
        }

        public int FreezeVideo(int wait)
        {
            if (mEye != null)
            {
                // The wait value is forwarded unchanged.
                return mEye.FreezeVideo(wait);
            }
            else
                if (mEyeSim != null)
                {
                    return mEyeSim.FreezeVideo(wait);
                }
            throw new NotImplementedException();
        }

        public int InitImageQueue(int mode)
        {
            if (mEye != null)
            {
                // Forwarded to both backends.
                return mEye.InitImageQueue(mode);
            }
            else
                if (mEyeSim != null)
                {
                    return mEyeSim.InitImageQueue(mode);
                }
            throw new NotImplementedException();
        }

        public int IO(UInt32 nCommand, IntPtr pParam, UInt32 SizeOfParam)
        {
            if (mEye != null)
            {
                // set_Flash goes through here; in simulation flash settings are dropped and
                // success is reported.
                return mEye.IO(nCommand, pParam, SizeOfParam);
            }
            else
                if (mEyeSim != null)
                {
                    return ErrorMessages.IS_SUCCESS;
                }
            throw new NotImplementedException();
        }

        public int SetColorMode(Int32 ColorMode)
        {
            if (mEye != null)
            {
                // The simulator keeps no color mode; it always reports success.
                return mEye.SetColorMode(ColorMode);
            }
            else
                if (mEyeSim != null)
                {
                    return ErrorMessages.IS_SUCCESS;
                }
            throw new NotImplementedException();
        }

        public int GetColorMode()
        {
            if (mEye != null)
            {
                // The getter is a SetColorMode call with the IS_GET_COLOR_MODE query value, so the
                // return value is the mode rather than a status code. The simulator answers 0.
                return mEye.SetColorMode(ErrorMessages.IS_GET_COLOR_MODE);
            }
            else
                if (mEyeSim != null)
                {
                    return 0;
                }
            throw new NotImplementedException();
        }

        public int SetColorConverter(Int32 ColorMode, Int32 ConvertMode)
        {
            if (mEye != null)
            {
                // No-op in simulation.
                return mEye.SetColorConverter(ColorMode, ConvertMode);
            }
            else
                if (mEyeSim != null)
                {
                    return ErrorMessages.IS_SUCCESS;
                }
            throw new NotImplementedException();
        }

        public int GetColorConverter(Int32 ColorMode, ref Int32 pCurrentConvertMode, ref Int32 pDefaultConvertMode, ref Int32 pSupportedConvertModes)
        {
            if (mEye != null)
            {
                // In simulation the three ref values are left as the caller passed them and
                // success is reported.
                return mEye.GetColorConverter(ColorMode, ref pCurrentConvertMode, ref pDefaultConvertMode, ref pSupportedConvertModes);
            }
            else
                if (mEyeSim != null)
                {
                    return ErrorMessages.IS_SUCCESS;
                }
            throw new NotImplementedException();
        }

        /// <summary>
        /// Local ordinals, not driver constants; the two switches below translate the conversion
        /// entries to ErrorMessages values. IS_RETURN_ERROR, IS_NOT_PORTABLE and IS_UNKNOWN only
        /// ever come back from GetCurrentColorConverter as status results.
        /// </summary>
        public enum nqEyeColorConverter
        {
            IS_RETURN_ERROR = 0, //special return used when DLL does not support to get, 
            IS_NOT_PORTABLE = 1,
            IS_UNKNOWN = 2, //sanity - should not register this value for anything
            IS_CONV_MODE_NONE = 3,
            IS_CONV_MODE_SOFTWARE = 4,
            IS_CONV_MODE_SOFTWARE_3X3 = 5,
            IS_CONV_MODE_SOFTWARE_5X5 = 6,
            IS_CONV_MODE_HARDWARE_3X3 = 7,
            IS_CONV_MODE_OPENCL_3X3 = 8,
            IS_CONV_MODE_OPENCL_5X5 = 9,
            IS_CONV_MODE_JPEG = 10,
        };

        /// <summary>
        /// Uses the camera's current color mode to query the driver converter, then maps the
        /// current mode back to this enum.
        /// </summary>
        public nqEyeColorConverter GetCurrentColorConverter()
        {
            if (mEye != null)
            {
                int ColorMode = this.GetColorMode();
                int CurrentConvertMode = 0, DefaultConvertMode = 0, SupportedConvertModes = 0;

                int ReturnCode = mEye.GetColorConverter(ColorMode, ref CurrentConvertMode, ref DefaultConvertMode, ref SupportedConvertModes);

                // A failed driver query is reported as IS_RETURN_ERROR instead of throwing, so the
                // caller must check for it.
                if (ReturnCode != ErrorMessages.IS_SUCCESS)
                {
                    return nqEyeColorConverter.IS_RETURN_ERROR; //handle in calling method
                }

                //at one bit one time only, sanity check
                switch (CurrentConvertMode)
                {
                    case ErrorMessages.IS_CONV_MODE_NONE: return nqEyeColorConverter.IS_CONV_MODE_NONE;
                    case ErrorMessages.IS_CONV_MODE_SOFTWARE: return nqEyeColorConverter.IS_CONV_MODE_SOFTWARE;
                    case ErrorMessages.IS_CONV_MODE_SOFTWARE_3X3: return nqEyeColorConverter.IS_CONV_MODE_SOFTWARE_3X3;
                    case ErrorMessages.IS_CONV_MODE_SOFTWARE_5X5: return nqEyeColorConverter.IS_CONV_MODE_SOFTWARE_5X5;
                    case ErrorMessages.IS_CONV_MODE_HARDWARE_3X3: return nqEyeColorConverter.IS_CONV_MODE_HARDWARE_3X3;
                    case ErrorMessages.IS_CONV_MODE_OPENCL_3X3: return nqEyeColorConverter.IS_CONV_MODE_OPENCL_3X3;
                    case ErrorMessages.IS_CONV_MODE_OPENCL_5X5: return nqEyeColorConverter.IS_CONV_MODE_OPENCL_5X5;

                    default: return nqEyeColorConverter.IS_UNKNOWN;
                }
            }
            else if (mEyeSim != null)
            {
                // The simulator has no converter, so it always answers IS_NOT_PORTABLE.
                return nqEyeColorConverter.IS_NOT_PORTABLE;
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Reply 0 if setting succeeds
        /// </summary>
        public int SetCurrentColorConverter(nqEyeColorConverter mode)
        {
            if (mEye != null)
            {
                // The converter is applied to whatever color mode the camera currently uses.
                int ColorMode = this.GetColorMode();
                // Any enum value without a case below, such as IS_UNKNOWN, leaves ConvertMode at 0
                // when it is sent to the driver.
                int ConvertMode = 0;

                switch (mode)
                {
                    case nqEyeColorConverter.IS_CONV_MODE_NONE: ConvertMode = ErrorMessages.IS_CONV_MODE_NONE; break;
                    case nqEyeColorConverter.IS_CONV_MODE_SOFTWARE: ConvertMode = ErrorMessages.IS_CONV_MODE_SOFTWARE; break;
                    case nqEyeColorConverter.IS_CONV_MODE_SOFTWARE_3X3: ConvertMode = ErrorMessages.IS_CONV_MODE_SOFTWARE_3X3; break;
                    case nqEyeColorConverter.IS_CONV_MODE_SOFTWARE_5X5: ConvertMode = ErrorMessages.IS_CONV_MODE_SOFTWARE_5X5; break;
                    case nqEyeColorConverter.IS_CONV_MODE_HARDWARE_3X3: ConvertMode = ErrorMessages.IS_CONV_MODE_HARDWARE_3X3; break;
                    case nqEyeColorConverter.IS_CONV_MODE_OPENCL_3X3: ConvertMode = ErrorMessages.IS_CONV_MODE_OPENCL_3X3; break;
                    case nqEyeColorConverter.IS_CONV_MODE_OPENCL_5X5: ConvertMode = ErrorMessages.IS_CONV_MODE_OPENCL_5X5; break;
                }

                return mEye.SetColorConverter(ColorMode, ConvertMode);
            }
            else if (mEyeSim != null)
            {
                return ErrorMessages.IS_SUCCESS;
            }
            throw new NotImplementedException();
        }
        public int SetTriggerDelay(Int32 us)
        {
            if (mEye != null)
            {
                // In simulation the delay is ignored and success is reported.
                return mEye.SetTriggerDelay(us);
            }            
            else
                if (mEyeSim != null)
                {
                    return ErrorMessages.IS_SUCCESS;
                }
            throw new NotImplementedException();
        }

        public int SetTriggerTimeout(UInt32 timeoutIn10MS)
        {
            if (mEye != null)
            {
                // No-op in simulation.
                return mEye.SetTriggerTimeout(timeoutIn10MS);
            }
            else
                if (mEyeSim != null)
                {
                    return ErrorMessages.IS_SUCCESS;
                }
            throw new NotImplementedException();
        }

        // In the real camera, the missing trigger signal will create a hardware interrupt that will fire
        // the IS_FRAME event (IS_TRIGGER_MISSED_EVENT also available)
        // which is handled by UploadFrameToRAM() to continue image aquisition
        public int SetExternalTrigger(Int32 nTriggerMode)
        {
            // Starts at -1 and returns it when neither backend exists, where most other wrappers
            // throw NotImplementedException instead.
            int returnValue = -1;
            if (mEye != null)
            {
                // The driver result is returned as is; the simulator always reports success.
                returnValue = mEye.SetExternalTrigger(nTriggerMode);
            }
            else if (mEyeSim != null)
            {
                returnValue = ErrorMessages.IS_SUCCESS;
            }
            return returnValue;
        }

        // UInt32 nShutterMode is IS_ENABLE_ROLLING_GLOBAL_SHUTTER (2) or IS_ENABLE_GLOBAL_SHUTTER_PULSE(64)
        unsafe public int SetShutterMode(System.UInt32 nShutterMode)
        {
            // Same -1 default as SetExternalTrigger when no backend exists.
            int returnValue = -1;
            if (mEye != null)
            {
                // The mode travels in a pinned one-element uint array; Marshal.SizeOf of a uint
                // gives the 4-byte size passed.
                var buffer = new uint[] { nShutterMode };

                fixed (void* p = &buffer[0])
                {
                    returnValue = mEye.DeviceFeature(ErrorMessages.IS_DEVICE_FEATURE_CMD_SET_SHUTTER_MODE, new IntPtr(p), (UInt32)Marshal.SizeOf(buffer[0]));
                }
            }
            else if (mEyeSim != null)
            {
                // The simulator keeps its own shutter mode, which GetShutterMode then reports
                // back.
                returnValue = mEyeSim.SetShutterMode(nShutterMode);
            }
            return returnValue;
        }

        unsafe public int GetShutterMode(out System.UInt32 nShutterMode)
        {
            int returnValue = -1;
            // Zeroed first so the out parameter is defined even on the -1 path.
            nShutterMode = 0;
            if (mEye != null)
            {
                var buffer = new uint[] { 0 };

                fixed (void* p = &buffer[0])
                {
                    returnValue = mEye.DeviceFeature(ErrorMessages.IS_DEVICE_FEATURE_CMD_GET_SHUTTER_MODE, new IntPtr(p), (UInt32)Marshal.SizeOf(buffer[0]));
                }
                // Copied out after the call whatever its return code was; callers must check the
                // return value before trusting it.
                nShutterMode = buffer[0];
            }
            else if (mEyeSim != null)
            {
                // CalculateColorCorr depends on this value to pick the white-balance file.
                returnValue = mEyeSim.GetShutterMode(out nShutterMode);
            }
            return returnValue;
        }

        // effect is the sum of IS_SET_ROP_NONE, IS_SET_ROP_MIRROR_UPDOWN and/or IS_SET_ROP_MIRROR_LEFTRIGHT 
        // reserved must be zero for any effect
        public int SetRopEffect(int effect, int param, int reserved)
        {
            if (mEye != null)
            {
                // set_UpDownMirror and set_LeftRightMirror call this with param 1 or 0 and
                // reserved 0.
                return mEye.SetRopEffect(effect, param, reserved);
            }
            else
                if (mEyeSim != null)
                {
                    return ErrorMessages.IS_SUCCESS;
                }
            throw new NotImplementedException();
        }

        public int SetSaturation(int ChromU, int ChromV)
        {
            if (mEye != null)
            {
                // No-op in simulation.
                return mEye.SetSaturation(ChromU, ChromV);
            }
            else
                if (mEyeSim != null)
                {
                    return ErrorMessages.IS_SUCCESS;
                }
            throw new NotImplementedException();
        }

        // IntPtr pcMem is the pointer of the (matrix) buffer that have been unlocked
        // -1 (IS_IGNORE_PARAMETER in i3ds.dll) is the only supported mode
        public int UnlockSeqBuf(int nNum, IntPtr pcMem)
        {
            if (mEye != null)
            {
                // UnlockAllImageBuffers passes the image address on the real path and the cell
                // pointer in simulation.
                return mEye.UnlockSeqBuf(nNum, pcMem);
            }
            else
                if (mEyeSim != null)
                {
                    return mEyeSim.UnlockSeqBuf(nNum, pcMem);
                }
            throw new NotImplementedException();
        }

        public int WaitForNextImage(UInt32 timeout, ref IntPtr ppcImg, ref int pid)
        {
            if (mEye != null)
            {
                // Both backends fill the image pointer and id through the refs.
                return mEye.WaitForNextImage(timeout, ref ppcImg, ref pid);
            }
            else
                if (mEyeSim != null)
                {
                    return mEyeSim.WaitForNextImage(timeout, ref ppcImg, ref pid);
                }
            throw new NotImplementedException();
        }

        public int CaptureStatus(UInt32 nCommand, IntPtr pParam, UInt32 SizeOfParam)
        {
            if (mEye != null)
            {
                return mEye.CaptureStatus(nCommand, pParam, SizeOfParam);
            }
            else
                if (mEyeSim != null)
                {
                    // Unsupported in simulation too: both non-driver outcomes throw.
                    throw new NotImplementedException();
                }
            throw new NotImplementedException();
        }
        public int GetCameraInfo(ref uEye.CAMINFO pCameraInfo)
        {
            if (mEye != null)
            {
                // GetSerialNumber reads SerNo from the structure filled here.
                return mEye.GetCameraInfo(ref pCameraInfo);
            }
            else
                if (mEyeSim != null)
                {
                    return mEyeSim.GetCameraInfo(ref pCameraInfo);
                }
            throw new NotImplementedException();
        }

        public int GetSensorInfo(ref uEye.SENSORINFO sensorInfo)
        {
            if (mEye != null)
            {
                return mEye.GetSensorInfo(ref sensorInfo);
            }
            else
                if (mEyeSim != null)
                {
                    // The simulator gets CameraMode with the request, so its reported sensor size
                    // and name depend on the mode set beforehand.
                    return mEyeSim.GetSensorInfo(this.CameraMode, ref sensorInfo);
                }
            throw new NotImplementedException();
        }

        public int SetHardwareGain(int masterGainFactor, int redGainFactor = IS.IGNORE_PARAMETER, int greenGainFactor = IS.IGNORE_PARAMETER, int blueGainFactor = IS.IGNORE_PARAMETER)
        {
            if (mEye != null)
            {
                // Color factors default to IS.IGNORE_PARAMETER, so callers can pass only the
                // master factor.
                return mEye.SetHardwareGain(masterGainFactor, redGainFactor, greenGainFactor, blueGainFactor);
            }
            else
                if (mEyeSim != null)
                {
                    return ErrorMessages.IS_SUCCESS;
                }
            throw new NotImplementedException();
        }

        public int SetGainBoost(bool enableGainBoost)
        {
            if (mEye != null)
            {
                // The bool is turned into the driver's on or off constant.
                return mEye.SetGainBoost(enableGainBoost ? ErrorMessages.IS_SET_GAINBOOST_ON : ErrorMessages.IS_SET_GAINBOOST_OFF);
            }
            else
                if (mEyeSim != null)
                {
                    return ErrorMessages.IS_SUCCESS;
                }
            throw new NotImplementedException();
        }

        // gamma;  100= identity , 220 = 2.20
        public int SetGamma(Int32 gamma)
        {
            if (mEye != null)
            {
                // Per the note above, 100 stands for a gamma of 1.0; the simulator ignores the
                // value.
                return mEye.SetGamma(gamma);
            }
            else
                if (mEyeSim != null)
                {
                    return ErrorMessages.IS_SUCCESS;
                }
            throw new NotImplementedException();
        }

        public int PixelClock(UInt32 nCommand, IntPtr pParam, UInt32 SizeOfParam)
        {
            if (mEye != null)
            {
                // Raw command interface; SetPixelClock and GetPixelClock wrap the set and get
                // commands.
                return mEye.PixelClock(nCommand, pParam, SizeOfParam);
            }
            else
                if (mEyeSim != null)
                {
                    return ErrorMessages.IS_SUCCESS;
                }
            throw new NotImplementedException();
        }

        public int SetPixelClock(UInt32 aPixelClock)
        {
            if (mEye != null)
            {
                // GCHandle pins the shared pixelClock array so the driver gets a stable address; 4
                // is the byte size of its single uint.
                GCHandle gch = GCHandle.Alloc(pixelClock, GCHandleType.Pinned);

                pixelClock[0] = aPixelClock;
                int returnValue = mEye.PixelClock(ErrorMessages.IS_PIXELCLOCK_CMD_SET, gch.AddrOfPinnedObject(), 4);
                // The handle is released right after the call; the array stays allocated as a
                // field.
                gch.Free();

                return returnValue;
            }
            else
                if (mEyeSim != null)
                {
                    return ErrorMessages.IS_SUCCESS;
                }

            throw new NotImplementedException();
        }

        public int GetPixelClock(out UInt32 aPixelClock)
        {
            if (mEye != null)
            {
                GCHandle gch = GCHandle.Alloc(pixelClock, GCHandleType.Pinned);

                // The driver writes into the pinned array, and the value is copied out before the
                // handle is freed.
                int returnValue = mEye.PixelClock(ErrorMessages.IS_PIXELCLOCK_CMD_GET, gch.AddrOfPinnedObject(), 4);
                aPixelClock = pixelClock[0];
                gch.Free();

                return returnValue;
            }
            else
                if (mEyeSim != null)
                {
                    // Simulation reports 0, so the maxPixelClock < pixelClock check in LoadIniFile
                    // is never true there and no clamping happens.
                    aPixelClock = 0;
                    return ErrorMessages.IS_SUCCESS;
                }

            throw new NotImplementedException();
        }

        public int ReadI2C(int s32DeviceAddr, int s32RegisterAddr, ref byte[] pData)
        {
            if (mEye != null)
            {
                // In simulation pData is not touched and success is reported.
                return mEye.ReadI2C(s32DeviceAddr, s32RegisterAddr, ref pData);
            }
            else
                if (mEyeSim != null)
                {
                    return ErrorMessages.IS_SUCCESS;
                }

            throw new NotImplementedException();
        }

        public int ReadI2C(int s32DeviceAddr, int s32RegisterAddr, ref byte[] pData, int s32Length)
        {
            if (mEye != null)
            {
                // The length overload forwards s32Length unchanged; no-op in simulation.
                return mEye.ReadI2C(s32DeviceAddr, s32RegisterAddr, ref pData, s32Length);
            }
            else
                if (mEyeSim != null)
                {
                    return ErrorMessages.IS_SUCCESS;
                }

            throw new NotImplementedException();
        }

        public int WriteI2C(int s32DeviceAddr, int s32RegisterAddr, byte[] pData)
        {
            if (mEye != null)
            {
                // Write requests are dropped in simulation with a success code.
                return mEye.WriteI2C(s32DeviceAddr, s32RegisterAddr, pData);
            }
            else
                if (mEyeSim != null)
                {
                    return ErrorMessages.IS_SUCCESS;
                }

            throw new NotImplementedException();
        }

        public int WriteI2C(int s32DeviceAddr, int s32RegisterAddr, byte[] pData, int s32Length)
        {
            if (mEye != null)
            {
                // The length overload forwards s32Length unchanged; no-op in simulation.
                return mEye.WriteI2C(s32DeviceAddr, s32RegisterAddr, pData, s32Length);
            }
            else
                if (mEyeSim != null)
                {
                    return ErrorMessages.IS_SUCCESS;
                }

            throw new NotImplementedException();
        }

        #endregion

        #region utility (helper) methods that call native methods
        /*
        * utility methods that call native methods
        * these methods should not involve / rely on any user interface 
        */

        public int set_stripeAOI(bool leftRightMirror, bool upDownMirror, int sensorHeight, int stripeWidth, int requestedStripeHeight, int stripeOffset)
        {
            int modifiedStripeStartX;
            int desiredStripeStartY;
            int modifiedStripeStartY;
            int modifiedStripeHeight;
            // X, Y and height come from the shared stripe computation using the system stripe
            // configuration; desiredStripeStartY is not needed here and is discarded.
            ComputeStripeStartAndStripeHeight(leftRightMirror, GD.SystemSettings.StripeCameraConfiguration.CameraHShift, upDownMirror, GD.SystemSettings.StripeCameraConfiguration.CameraVShift, GD.SystemSettings.StripeCameraConfiguration.HiddenCameraAoiExtensionBottom, sensorHeight, requestedStripeHeight, stripeOffset, out modifiedStripeStartX, out desiredStripeStartY, out modifiedStripeStartY, out modifiedStripeHeight);
            // stripeWidth passes through unrounded; only the vertical values were adjusted.
            return SetAoi(modifiedStripeStartX, modifiedStripeStartY, stripeWidth, modifiedStripeHeight);
        }

        // Upon return, x, y, width, height have been rounded up
        // according to the rules of the documentation of uEye x64bit library, version 4.20
        // x (s32X) is a multiple-of-4 +1: 1, 5, ... Rounding the value up (which we don't do)
        //   would result in 4.
        // y (s32Y) is an even number. Rounding the value up (which we don't do)
        //   would result in an odd number. (no rounding)
        //   would result in an even number, 0 included
        // width (s32Width) is a multiple-of-4. Rounding the value down (which we don't do)
        //   would result in a multiple-of-4, 0 included
        // height (s32Height) is an even number. Rounding the value down (which we don't do)
        //   would result in an even number, 0 included
        public int SetAoi(int x, int y, int width, int height)
        {
            // The rectangle is copied into unmanaged memory because AOI takes a raw pointer and
            // byte size.
            uEye.IS_RECT aoiRect;
            aoiRect.s32X = x;
            aoiRect.s32Y = y;
            aoiRect.s32Width = width;
            aoiRect.s32Height = height;
            IntPtr Values;
            // Marshal.SizeOf gives the marshaled size of IS_RECT, which is also the size reported
            // to AOI.
            int size = Marshal.SizeOf(aoiRect);
            Values = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(aoiRect, Values, true);

            int returnValue = AOI(ErrorMessages.IS_AOI_IMAGE_SET_AOI, Values, (uint)(size));
            // Freed only after AOI returns, since the driver reads the rectangle during the call.
            Marshal.FreeHGlobal(Values);
            return returnValue;
        }

        public int set_Flash(int FlashDelay, UInt32 FlashDuration)
        {
            int returnValue;
            // Only delay and duration are set; any other fields keep their default from new.
            uEye.IO_FLASH_PARAMS flashParams = new uEye.IO_FLASH_PARAMS();
            flashParams.u32Duration = FlashDuration;
            flashParams.s32Delay = FlashDelay;

            IntPtr buffer;
            buffer = Marshal.AllocHGlobal(Marshal.SizeOf(flashParams));
            Marshal.StructureToPtr(flashParams, buffer, true);
            // The size passed is a fixed 8, the width of the two 32-bit fields set above; in
            // simulation IO ignores the buffer.
            returnValue = IO(ErrorMessages.IS_IO_CMD_FLASH_SET_PARAMS, buffer, 8);
            Marshal.FreeHGlobal(buffer);
            return returnValue;
        }

        /// <summary>
        /// Wraps a single double so Marshal.StructureToPtr can copy it into unmanaged memory.
        /// </summary>
        private struct Exposure_Struc
        {
            public double Exposure_value;
        }

        public int set_Exposure(double val)
        {
            int returnValue;
            Exposure_Struc exp;
            exp.Exposure_value = val;
            IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(exp));
            Marshal.StructureToPtr(exp, buffer, true);

            // 8 is the byte size of the double; in simulation Exposure ignores it and returns
            // success.
            returnValue = Exposure(ErrorMessages.IS_EXPOSURE_CMD_SET_EXPOSURE, buffer, 8);
            Marshal.FreeHGlobal(buffer);
            return returnValue;
        }

        unsafe public void InitializeImageMemory()
        {
            int returnValue;

            Int32 noOfImageBuffers = 0;
            Int32 imageWidth = 0;
            Int32 imageHeight = 0;
            // Stripe mode uses a fixed height of 200 lines; traversing mode takes width and height
            // from production data. Any other CameraMode value leaves zero buffers of size 0.
            switch (this.CameraMode)
            {
                case CameraModes.Stripe:
                    noOfImageBuffers = GD.Settings.NoOfStripeBuffers;
                    imageWidth = GD.Settings.StripeWidthPerCamera;
                    imageHeight = 200;
                    break;
                case CameraModes.Traversing:
                    noOfImageBuffers = GD.Settings.NumberOfCameraDriverImageBuffersForTraversingCamera;
                    imageWidth = GD.TCProduction.TraversingCameraImageWidth;
                    imageHeight = GD.TCProduction.TraversingCameraImageHeight;
                    break;
            }

            // Replaces any earlier array without freeing it; call FreeImageMem() first if buffers
            // already exist.
            ImageBuffers = new UEYEIMAGE[noOfImageBuffers];
            for (int i = 0; i < this.ImageBuffers.Length; i++)
            {
                // Each buffer gets an 8-byte unmanaged cell that AllocImageMem will fill; it is
                // preset to a fixed 64-bit pattern before the driver writes to it.
                ImageBuffers[i].pMemory = Marshal.AllocCoTaskMem(8);
                ulong* pData = (ulong*)ImageBuffers[i].pMemory.ToPointer();
                *pData = 0xAABBCCDDAABBCCDD;
            }

            // The driver sequence is emptied before the loop adds each new buffer.
            returnValue = ClearSequence();
            uEyeThreadClass.CheckUEyeReturnCode(returnValue);

            for (int i = 0; i < this.ImageBuffers.Length; i++)
            {
                // 32 bits per pixel. Any failing step goes to uEyeThreadClass.CheckUEyeReturnCode
                // before the next buffer is tried.
                returnValue = AllocImageMem(imageWidth, imageHeight, 32, ref ImageBuffers[i].pMemory, ref ImageBuffers[i].MemID);
                uEyeThreadClass.CheckUEyeReturnCode(returnValue);
                IntPtr mem;
                // The image address is read back out of the cell, and that address rather than the
                // cell pointer is queued with the buffer's MemID.
                var pMem = (ulong*)ImageBuffers[i].pMemory.ToPointer();
                mem = new IntPtr((long)(*pMem));
                returnValue = AddToSequence(mem, ImageBuffers[i].MemID);
                uEyeThreadClass.CheckUEyeReturnCode(returnValue);
            }
        }

        public int set_UpDownMirror(bool activate)
        {
            // The flag becomes param 1 or 0, with reserved 0 as the driver note above requires.
            return SetRopEffect(ErrorMessages.IS_SET_ROP_MIRROR_UPDOWN, activate ? 1 : 0, 0);
        }

        public int set_LeftRightMirror(bool activate)
        {
            // Same pattern as set_UpDownMirror, for the horizontal axis.
            return SetRopEffect(ErrorMessages.IS_SET_ROP_MIRROR_LEFTRIGHT, activate ? 1 : 0, 0);
        }

        public int UnlockAllImageBuffers()
        {
            int numberOfUnlockedBuffers = 0;
            int returnValue;

            int i = 0;
            // Every buffer is unlocked in turn; any return code other than IS_NO_SUCCESS counts as
            // unlocked, so a run where all calls succeed on three buffers returns 3.
            for (i = 0; i < this.ImageBuffers.Length; i++)
            {
                // The real driver needs the image address stored in the cell, read with
                // Marshal.ReadInt64; the simulator gets the cell pointer itself.
                returnValue = UnlockSeqBuf(IS.IGNORE_PARAMETER, mEye != null ? new IntPtr(Marshal.ReadInt64(ImageBuffers[i].pMemory)) : ImageBuffers[i].pMemory);
                if (returnValue != ErrorMessages.IS_NO_SUCCESS)
                    numberOfUnlockedBuffers++;
            }
            return numberOfUnlockedBuffers;
        }

        public void CalculateColorCorr(int cameraIDMinus1)
        {
            //Nr shutter modus bestimmen
            uint shutter;
            // The shutter mode selects which white-balance file is used: index 0 for the classic
            // strobe mode, 1 for expert.
            int returnValue = GetShutterMode(out shutter);
            int index = -1;
            bool hasShutterModeFailed = false;
            // Any exception from the return-code check is swallowed and index 0 is used, so a
            // failed read falls back to the classic file.
            try
            {
                uEyeThreadClass.CheckUEyeReturnCode(returnValue);
            }
            catch
            {
                hasShutterModeFailed = true;
                index = 0;
            }

            if (!hasShutterModeFailed)
            {
                // Rolling==2 Global==64
                if (shutter == nqStrobeMode.Classic.ShutterMode)
                {
                    index = 0;
                }
                else if (shutter == nqStrobeMode.Expert.ShutterMode)
                {
                    index = 1;
                }

                // index is still -1 here only when the reported mode matched neither strobe mode,
                // which is treated as fatal.
                if (index < 0 || index > 1)
                {
                    throw new Exception(string.Format("Camera reported unknown shutter mode with value {0:X}", shutter));
                }
            }

            // forceWithSerialNumber false lets the lookup fall back to the default file with a
            // message box when the serial-numbered file is missing.
            var whiteBalanceFilename = GetWhiteBalanceFilename(index, false);

            // The flag picks the buffer to fill: when UseWhiteBalanceShadowBuffer is true the main
            // buffer is written, otherwise the shadow buffer.
            Native.ExclusiveNativeBuffer currentWhiteBalanceBuffer = (GD.Production.UseWhiteBalanceShadowBuffer[cameraIDMinus1]) ? GD.Memory.WhiteBalanceBuffer[cameraIDMinus1] : GD.Memory.WhiteBalanceShadowBuffer[cameraIDMinus1];
            nqCalc.CalculateWhtBalLUT(currentWhiteBalanceBuffer, nqDirectory.pathNycamConfig, whiteBalanceFilename,
                                                GD.Settings.WhiteBalBlueAverage,
                                                GD.Settings.WhiteBalGreenAverage,
                                                GD.Settings.WhiteBalRedAverage,
                                                GD.Settings.MirrorUpDown,
                                                GD.Settings.MirrorLeftRight);
            // The debug copy of the table is saved under a name that includes the camera serial
            // number.
            if (GD.Settings.GenerateDebugImages)
            {
                string lutFilename = AppendSerialNumberToFilename("WhiteBalanceLut.bmp", '_');
                nqUtilities.SaveWhtBalLUT(currentWhiteBalanceBuffer,
                                            nqDirectory.pathDebug,
                                            lutFilename);
            }
            // Flipping the flag alternates the target buffer: a call with the flag false writes
            // the shadow buffer and sets it true, so the next call writes the main buffer.
            GD.Production.UseWhiteBalanceShadowBuffer[cameraIDMinus1] = !GD.Production.UseWhiteBalanceShadowBuffer[cameraIDMinus1];
        }

        public string GetSerialNumber()
        {
            #region logging
            nqLog.LogInfo("nqEye.GetSerialNumber: Getting the serial number of the current camera.");
            #endregion

            // Each call queries the camera again; the serial number is not cached.
            uEye.CAMINFO camInfo = new uEye.CAMINFO();
            int returnValue = GetCameraInfo(ref camInfo);
            uEyeThreadClass.CheckUEyeReturnCode(returnValue);

            // Keeps only the first 10 characters of SerNo; Substring throws
            // ArgumentOutOfRangeException if SerNo is shorter than that.
            string serialNumber = returnValue == ErrorMessages.IS_SUCCESS ? camInfo.SerNo.Substring(0, 10) : null;

            #region logging
            nqLog.LogInfo("nqEye.GetSerialNumbe: Serial number of the current camera: {0}.", serialNumber);
            #endregion

            return serialNumber;
        }

        public void GetResolution(out int Width, out int Height)
        {
            uEye.SENSORINFO sensorInfo = new uEye.SENSORINFO();
            int returnValue = GetSensorInfo(ref sensorInfo);
            uEyeThreadClass.CheckUEyeReturnCode(returnValue);

            // These are the sensor's maximum dimensions, not the current AOI.
            Width = sensorInfo.nMaxWidth;
            Height = sensorInfo.nMaxHeight;
        }

        /// <summary>
        /// Immutable width and height pair; the private parameterless constructor leaves only the
        /// two-argument one usable from outside.
        /// </summary>
        public class Resolution
        {
            public readonly int X;
            public readonly int Y;

            private Resolution()
            {
            }

            public Resolution(int aX, int aY)
            {
                this.X = aX;
                this.Y = aY;
            }
        }

        public Resolution GetResolution()
        {
            uEye.SENSORINFO sensorInfo = new uEye.SENSORINFO();
            int returnValue = GetSensorInfo(ref sensorInfo);
            uEyeThreadClass.CheckUEyeReturnCode(returnValue);

            // Same sensor query as the out-parameter overload, returned as one object.
            return new Resolution(sensorInfo.nMaxWidth, sensorInfo.nMaxHeight);
        }

        public string GetCameraModel()
        {
            uEye.SENSORINFO sensorInfo = new uEye.SENSORINFO();
            int returnValue = GetSensorInfo(ref sensorInfo);
            uEyeThreadClass.CheckUEyeReturnCode(returnValue);

            // The sensor name field is padded with NUL characters, which are trimmed from the end.
            return sensorInfo.strSensorName.TrimEnd('\0');
        }

        public void LoadIniFile(UInt32 maxPixelClock, out UInt32 pixelClock)
        {
            // With prefix P, camera model M and Stripe mode the default file is "P_M_Stripe.ini",
            // and the per-camera file below becomes "P_M_Stripe_S.ini" for serial number S.
            string filenamePrefix = AppendCameraModelAndCameraModeToFilenamePrefix(nqFile.DefaultCameraIniFilenamePrefix, '_');
            string namedIniFile = filenamePrefix + ".ini";
            string defaultFilePath = Path.Combine(nqDirectory.pathNycamConfig, namedIniFile);

            //NEW for version 3.2 - If target does not exist, but the old default file exists: Rename it into the new format
            string namedIniFileWithSerialNumber = AppendSerialNumberToFilename(namedIniFile, '_');
            string namedIniFileWithSerialNumberPath = Path.Combine(nqDirectory.pathNycamConfig, namedIniFileWithSerialNumber);

            // The older per-camera name puts the serial after a space, for example "ueye S.ini",
            // and such a file is moved to the new name when present.
            string oldDefaultFileName = AppendSerialNumberToFilename("ueye.ini", ' ');
            string oldDefaultFilePath = Path.Combine(nqDirectory.pathNycamConfig, oldDefaultFileName);

            if (File.Exists(oldDefaultFilePath))
                File.Move(oldDefaultFilePath, namedIniFileWithSerialNumberPath);

            //if default ini file does not exist, create it from dist
            if (File.Exists(namedIniFileWithSerialNumberPath) == false)
            {
                nqMessageBox.Show(string.Format("Could not find camera initialization file \"{0}\". Creating it from default \"{1}\".", namedIniFileWithSerialNumber, namedIniFile), nqMessageBox.nqMessageBoxButtons.OK);
                // Copies the generic default after a blocking message box, so the parameters below
                // always load from the serial-numbered file.
                File.Copy(defaultFilePath, namedIniFileWithSerialNumberPath);
            }

            // The full path is sent as ASCII bytes; in simulation the load is a no-op.
            var returnValue = LoadParameters(Encoding.ASCII.GetBytes(namedIniFileWithSerialNumberPath));
            uEyeThreadClass.CheckUEyeReturnCode(returnValue);

            //read back clock setting
            returnValue = GetPixelClock(out pixelClock);
            // The out parameter pixelClock hides the field of the same name inside this method.
            uEyeThreadClass.CheckUEyeReturnCode(returnValue);

            //download important because if clock not setup right could damage
            //camera physically... (eg. cannot do line scan)
            if (maxPixelClock < pixelClock)
            {
                // Clamps an over-limit clock, then reads the value back because the camera may
                // settle on a value other than the one requested. For example, a max of 40 and a
                // loaded 86 set 40, and whatever is read back is reported and returned.
                returnValue = SetPixelClock(maxPixelClock);
                uEyeThreadClass.CheckUEyeReturnCode(returnValue);

                //read back clock setting
                UInt32 newPixelClock;
                returnValue = GetPixelClock(out newPixelClock);
                uEyeThreadClass.CheckUEyeReturnCode(returnValue);

                nqMessageBox.Show(string.Format("Your camera pixel clock {0} MHz is too high. Please check your license. Camera pixel clock is now set to {1} MHz.", pixelClock, newPixelClock), nqMessageBox.nqMessageBoxButtons.OK);
                pixelClock = newPixelClock;
            }
        }

        public string GetWhiteBalanceFilename(int StrobeModeIndex, bool forceWithSerialNumber = false)
        {
            // The prefix comes from nqFile.DefaultWhiteBalanceFilenamePrefix, giving for example
            // "whtbal_M_Stripe.bmp" as the default name.
            var filenamePrefix = AppendCameraModelAndCameraModeToFilenamePrefix(nqFile.DefaultWhiteBalanceFilenamePrefix, '_'); // "whtbal"
            var whiteBalanceFilenameDist = filenamePrefix + ".bmp";

            //full name with location
            string defaultFilePath = Path.Combine(nqDirectory.pathNycamConfig, whiteBalanceFilenameDist);

            string filename = AppendSerialNumberToFilename(whiteBalanceFilenameDist, '_');
            // For serial number S the result is "whtbal_M_Stripe_S.bmp", or
            // "whtbal_M_Stripe_S_Expert.bmp" for strobe index 1.
            filename = AppendStrobeModeToFilename(filename, StrobeModeIndex, '_');
            string filenamePath = Path.Combine(nqDirectory.pathNycamConfig, filename);

            //NEW for version 3.2 - If target does not exist, but the old default file exists: Rename it into the new format
            string oldDefaultWhtBalFileName = AppendSerialNumberToFilename("whtbal.bmp", ' ');
            string oldDefaultWhtBalFilePath = Path.Combine(nqDirectory.pathNycamConfig, oldDefaultWhtBalFileName);

            if (File.Exists(oldDefaultWhtBalFilePath))
                File.Move(oldDefaultWhtBalFilePath, filenamePath);

            // Falls back to the default name only when forceWithSerialNumber is false; with true
            // the serial-numbered name is returned even if the file does not exist.
            if (File.Exists(filenamePath) == false && forceWithSerialNumber == false)
            {
                nqMessageBox.Show(string.Format("Could not find white balance file \"{0}\". Using default \"{1}\" instead.", filename, whiteBalanceFilenameDist), nqMessageBox.nqMessageBoxButtons.OK);
                filename = whiteBalanceFilenameDist;
            }

            // Returns a bare file name; callers combine it with the config directory themselves.
            return filename;
        }

        private string AppendCameraModelAndCameraModeToFilenamePrefix(string filenamePrefix, char separator)
        {
            // Reads the sensor name from the camera on every call.
            string cameraModel = GetCameraModel();
            string cameraMode = "";
            switch (this.CameraMode)
            {
                case CameraModes.Stripe:
                    cameraMode = "Stripe";
                    break;
                case CameraModes.Traversing:
                    cameraMode = "Traversing";
                    break;
            }

            // A CameraMode outside the two cases leaves the mode part empty, giving a name such as
            // "P_M_".
            return filenamePrefix + separator + cameraModel + separator + cameraMode;
        }

        private string AppendSerialNumberToFilename(string filename, char separator)
        {
            // Queries and logs the camera serial number on every call.
            string serialNumber = GetSerialNumber();

            // Inserts before the last '.', so "a.b.bmp" becomes "a.b_S.bmp"; a name without a dot
            // makes LastIndexOf return -1 and Insert throw.
            return filename.Insert(filename.LastIndexOf('.'), separator + serialNumber);
        }

        private string AppendStrobeModeToFilename(string filename, int StrobeModeIndex, char separator)
        {
            // Only index 1 adds the "Expert" suffix; every other index returns the name unchanged.
            if (StrobeModeIndex == 1)
            {
                return filename.Insert(filename.LastIndexOf('.'), separator + "Expert");
            }
            return filename;
        }

        public static int NumberOfLinesToSkipFromTopDuringCopyStripe(bool leftRightMirror, bool upDownMirror, int sensorHeight, int requestedStripeHeight, int stripeOffset)
        {
            int modifiedStripeStartX;
            int desiredStripeStartY;
            int modifiedStripeStartY;
            int modifiedStripeHeight;
            // Runs the same computation as set_stripeAOI, so it gives how many leading rows of the
            // rounded AOI lie above the requested stripe.
            ComputeStripeStartAndStripeHeight(leftRightMirror, GD.SystemSettings.StripeCameraConfiguration.CameraHShift, upDownMirror, GD.SystemSettings.StripeCameraConfiguration.CameraVShift, GD.SystemSettings.StripeCameraConfiguration.HiddenCameraAoiExtensionBottom, sensorHeight, requestedStripeHeight, stripeOffset, out modifiedStripeStartX, out desiredStripeStartY, out modifiedStripeStartY, out modifiedStripeHeight);

            int numberOfLinesToSkipFromTopDuringCopyStripe;
            // Mirrored case: sensorHeight 1000, requested 100, offset 0, VShift 3 and extension 4
            // give a desired start of 453 and an AOI of 448 to 554 against a desired end of 553,
            // so 1 line is skipped.
            if (upDownMirror)
            {
                var desiredStripeEndY = desiredStripeStartY + requestedStripeHeight;
                var modifiedStripeEndY = modifiedStripeStartY + modifiedStripeHeight;
                numberOfLinesToSkipFromTopDuringCopyStripe = modifiedStripeEndY - desiredStripeEndY;
            }
            else
            {
                // Unmirrored, only the even rounding moves the start, so the result is 0 or 1; for
                // example a desired start of 457 gives an AOI start of 456 and a skip of 1.
                numberOfLinesToSkipFromTopDuringCopyStripe = desiredStripeStartY - modifiedStripeStartY;
            }
            
            return numberOfLinesToSkipFromTopDuringCopyStripe;
        }

        private static bool IsUseRealCameras()
        {
            // Real cameras are used only when simulation is off and no input stream pattern is
            // given; either one forces the simulator.
            return !GD.StartParams.UseSimulation && string.IsNullOrWhiteSpace(GD.StartParams.InputSimulationStreamFileNamePattern);
        }

        // leftRightMirror:              Fetched by the caller from GD.Production.bLeftRightMirror - GD.SystemSettings.StripeCameraConfiguration.InvertCameraLocationDuringCopySripe
        // aConstCameraHShift:           Fetched by the caller from GD.SystemSettings.StripeCameraConfiguration.CameraHShift
        // upDownMirror:                 GD.Production.bUpDownMirror - GD.SystemSettings.StripeCameraConfiguration.InvertCameraLocationDuringCopySripe
        // aConstCameraVShift:           GD.SystemSettings.StripeCameraConfiguration.CameraVShift
        // modifiedStripeStartX:         Output parameter
        //                               Where to start copying the stripe horizontally: If at all a mirror, the stripe effectively starts at the right, not the left
        // aConstHiddenCameraAoiExtensionBottom: GD.SystemSettings.StripeCameraConfiguration.HiddenCameraAoiExtensionBottom
        // desiredStripeStartY:          Vertical start of the stripe with respect to the AOI/image before mirror effect
        // sensorHeight:                 Size of image before AOI
        // requestedStripeHeight:        Number of stripe pixels to copy,
        // stripeOffset:                 used for the performance tuning Excel sheet in the product
        private static void ComputeStripeStartAndStripeHeight(bool leftRightMirror, int aConstCameraHShift, bool upDownMirror, int aConstCameraVShift, int aConstHiddenCameraAoiExtensionBottom, int sensorHeight, int requestedStripeHeight, int stripeOffset, out int modifiedStripeStartX, out int desiredStripeStartY, out int modifiedStripeStartY, out int modifiedStripeHeight)
        {
            // With a horizontal mirror the copy starts at the configured shift instead of column
            // 0.
            modifiedStripeStartX = (leftRightMirror ? aConstCameraHShift : 0);   //1
            // Centres the stripe with integer division, then adds the offset; sensorHeight 1001
            // with requested 100 gives 450 before the offset.
            desiredStripeStartY = ((sensorHeight - requestedStripeHeight) / 2) + stripeOffset; // 2
            if (upDownMirror == true)
            {
                // The vertical shift is applied only when the image is mirrored up-down.
                desiredStripeStartY = desiredStripeStartY + aConstCameraVShift; // move opposite direction , 3
            }

            // Add the current AOI offset to the desired stripe start offset when compensating for HW mirroring
            var unroundedStripeStartY = upDownMirror ? desiredStripeStartY - aConstHiddenCameraAoiExtensionBottom : desiredStripeStartY;
            // Shifting right then left clears the low bit, rounding down to an even row, so 449
            // becomes 448; a negative value rounds toward minus infinity, so -3 becomes -4.
            modifiedStripeStartY = unroundedStripeStartY >> 1 << 1;                           //4 rounding down to even
            // The bottom extension grows by the row lost in rounding, so the AOI still reaches the
            // requested bottom.
            var extensionBottom = aConstHiddenCameraAoiExtensionBottom + (unroundedStripeStartY - modifiedStripeStartY);

            // Example: requested 100 with an extension of 5 gives 105.
            modifiedStripeHeight = requestedStripeHeight + extensionBottom; //5
            // An odd height is raised by one, so 105 becomes 106, keeping the AOI height even.
            modifiedStripeHeight = (modifiedStripeHeight % 2 == 0) ? modifiedStripeHeight : modifiedStripeHeight + 1; //6  rounding to an even height
        }
        #endregion
    }
}
