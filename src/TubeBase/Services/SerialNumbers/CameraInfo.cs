/*
 * A packed sequential layout that mirrors a native camera-list entry so it can be marshaled from
 * unmanaged memory; the fixed-size text fields and reserved arrays must keep their declared sizes
 * to preserve the field offsets.
 */
namespace TubeBase.Services.SerialNumbers
{
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CameraInfo
    {
        public uint dwCameraID;
        public uint dwDeviceID;
        public uint dwSensorID;
        public uint dwInUse;

        /// <summary>
        /// Read as text here; the serial number service later parses it as a number.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string SerNo;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Model;

        public uint dwStatus;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public uint[] dwReserved;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string FullModelName;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public uint[] dwReserved2;
    }
}
