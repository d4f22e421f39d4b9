// Stand-in for the maker's TubeInterop assembly: Gdi32, the device-context calls CreateDC/GetDeviceCaps/DeleteDC; off Windows they answer from the X display (size in pixels and millimetres).
using System;
using System.Runtime.InteropServices;

namespace TubeInterop
{
    public static class Gdi32
    {
        public enum DeviceCap
        {
            HORZSIZE = 4,
            VERTSIZE = 6,
            HORZRES = 8,
            VERTRES = 10
        }

        private static bool IsWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

        public static IntPtr CreateDC(string lpszDriver, string lpszDevice, string lpszOutput, IntPtr lpInitData)
        {
            // Off Windows this stub ignores every argument and opens the default X display, so the
            // handle it returns is an X display pointer rather than a device context.
            return IsWindows ? NativeCreateDC(lpszDriver, lpszDevice, lpszOutput, lpInitData) : XOpenDisplay(IntPtr.Zero);
        }

        public static int GetDeviceCaps(IntPtr hdc, DeviceCap nIndex)
        {
            if (IsWindows)
            {
                return NativeGetDeviceCaps(hdc, (int)nIndex);
            }
            if (hdc == IntPtr.Zero)
            {
                return 0;
            }
            // Off Windows the sizes come from the default screen of that display, whatever device
            // was named.
            int screen = XDefaultScreen(hdc);
            switch (nIndex)
            {
                case DeviceCap.HORZSIZE: return XDisplayWidthMM(hdc, screen);
                case DeviceCap.VERTSIZE: return XDisplayHeightMM(hdc, screen);
                case DeviceCap.HORZRES: return XDisplayWidth(hdc, screen);
                case DeviceCap.VERTRES: return XDisplayHeight(hdc, screen);
                default: return 0;
            }
        }

        public static bool DeleteDC(IntPtr hdc)
        {
            if (IsWindows)
            {
                return NativeDeleteDC(hdc);
            }
            if (hdc != IntPtr.Zero)
            {
                XCloseDisplay(hdc);
            }
            return hdc != IntPtr.Zero;
        }

        [DllImport("gdi32.dll", EntryPoint = "CreateDC", CharSet = CharSet.Auto)]
        private static extern IntPtr NativeCreateDC(string lpszDriver, string lpszDevice, string lpszOutput, IntPtr lpInitData);

        [DllImport("gdi32.dll", EntryPoint = "GetDeviceCaps")]
        private static extern int NativeGetDeviceCaps(IntPtr hdc, int nIndex);

        [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
        private static extern bool NativeDeleteDC(IntPtr hdc);

        [DllImport("libX11")]
        private static extern IntPtr XOpenDisplay(IntPtr displayName);

        [DllImport("libX11")]
        private static extern int XCloseDisplay(IntPtr display);

        [DllImport("libX11")]
        private static extern int XDefaultScreen(IntPtr display);

        [DllImport("libX11")]
        private static extern int XDisplayWidth(IntPtr display, int screen);

        [DllImport("libX11")]
        private static extern int XDisplayHeight(IntPtr display, int screen);

        [DllImport("libX11")]
        private static extern int XDisplayWidthMM(IntPtr display, int screen);

        [DllImport("libX11")]
        private static extern int XDisplayHeightMM(IntPtr display, int screen);
    }
}
