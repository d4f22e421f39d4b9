// Stand-in for the maker's TubeInterop assembly: User32.DISPLAY_DEVICE and EnumDisplayDevices; off Windows there is no Windows display device, so the call answers false and leaves the record empty.
using System;
using System.Runtime.InteropServices;

namespace TubeInterop
{
    public static class User32
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DISPLAY_DEVICE
        {
            [MarshalAs(UnmanagedType.U4)]
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceString;
            [MarshalAs(UnmanagedType.U4)]
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceKey;
        }

        public static bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags)
        {
            // Off Windows, a loop over iDevNum stops at 0, as Win32 answers false only past the
            // last device.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return false;
            }
            return NativeEnumDisplayDevices(lpDevice, iDevNum, ref lpDisplayDevice, dwFlags);
        }

        [DllImport("user32.dll", EntryPoint = "EnumDisplayDevices", CharSet = CharSet.Auto)]
        private static extern bool NativeEnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);
    }
}
