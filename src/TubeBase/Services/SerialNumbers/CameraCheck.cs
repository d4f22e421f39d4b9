/*
 * Asks the native camera driver how many cameras are attached, then fetches their details. The
 * count sizes a CameraInfo array. A native buffer is laid out from the count followed by that
 * array, and the count is written into it. After a successful driver call, the buffer is read back
 * into the template that holds the array. Any failure ends in an empty array.
 */
using System;
using System.Runtime.InteropServices;
using AuxiliaryFunctions.Interop;
using NLog;

namespace TubeBase.Services.SerialNumbers
{
    public class CameraCheck
    {
        private const string DRIVER_DLL_NAME = "ueye_api_64.dll";

        private const int IS_SUCCESS = 0;

        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Both imports bind the same driver entry point, once with a single int and once with a
        /// pointer to the full buffer.
        /// </summary>
        [DllImport(DRIVER_DLL_NAME, EntryPoint = "is_GetCameraList", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetCameraCount(ref int count);

        [DllImport(DRIVER_DLL_NAME, EntryPoint = "is_GetCameraList", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetCameraList(IntPtr list);

        private static int GetCameraCount()
        {
            int result = 0;
            if (GetCameraCount(ref result) == IS_SUCCESS)
            {
                return result;
            }

            return 0;
        }

        public static CameraInfo[] GetCameraInfos()
        {
            try
            {
                int cameraCount = GetCameraCount();
                CameraInfo[] cameraInfos = new CameraInfo[cameraCount];
                if (cameraCount == 0)
                {
                    return cameraInfos;
                }

                object template = new object[]
                {
                    cameraCount,
                    cameraInfos
                };

                IntPtr desc = DynamicMarshal.MarshalAlloc(template);
                try
                {
                    DynamicMarshal.MarshalToPointer(cameraCount, desc);

                    if (GetCameraList(desc) == IS_SUCCESS)
                    {
                        DynamicMarshal.UnMarshalFromPointer(desc, ref template);
                        return cameraInfos;
                    }
                }
                finally
                {
                    // The buffer is freed even when the driver call fails or unmarshalling throws.
                    DynamicMarshal.MarshalFree(desc);
                }
            }
            catch (Exception e)
            {
                logger.Warn(e, "Unable to get camera informations.");
            }

            return new CameraInfo[0];
        }
    }
}
