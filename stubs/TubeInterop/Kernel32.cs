// Stand-in for the maker's TubeInterop assembly: Kernel32, raw file open/read/seek/size/close (kernel32 on Windows, libc on Linux/Mono).
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TubeInterop
{
    /// <summary>
    /// The kernel32 file calls with their Win32 signatures. On Windows they go to kernel32.dll; elsewhere (Mono) a file handle is a
    /// POSIX file descriptor and the same work is done by libc open/read/lseek/close.
    /// </summary>
    public static class Kernel32
    {
        public enum MoveMethod : uint
        {
            FILE_BEGIN = 0,
            FILE_CURRENT = 1,
            FILE_END = 2
        }

        [Flags]
        public enum OpenFileStyle : uint
        {
            Read = 0x00000000
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct OFSTRUCT
        {
            public byte cBytes;
            public byte fFixedDisc;
            public ushort nErrCode;
            public ushort Reserved1;
            public ushort Reserved2;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szPathName;
        }

        private const int HFILE_ERROR = -1;

        private static bool IsUnix { get { return Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX; } }

        /// <summary>Opens a file; answers its handle, or HFILE_ERROR (-1).</summary>
        public static int OpenFile(string lpFileName, out OFSTRUCT lpReOpenBuff, OpenFileStyle uStyle)
        {
            lpReOpenBuff = new OFSTRUCT { szPathName = lpFileName };
            if (!IsUnix)
            {
                return WinOpenFile(lpFileName, out lpReOpenBuff, uStyle);
            }
            int fd = open(lpFileName, O_RDONLY);
            if (fd < 0)
            {
                lpReOpenBuff.nErrCode = (ushort)Marshal.GetLastWin32Error();
                return HFILE_ERROR;
            }
            return fd;
        }

        public static bool GetFileSizeEx(int hFile, out long lpFileSize)
        {
            if (!IsUnix)
            {
                return WinGetFileSizeEx(new IntPtr(hFile), out lpFileSize);
            }
            long current = lseek(hFile, 0, (int)MoveMethod.FILE_CURRENT);
            lpFileSize = lseek(hFile, 0, (int)MoveMethod.FILE_END);
            lseek(hFile, current, (int)MoveMethod.FILE_BEGIN);
            return current >= 0 && lpFileSize >= 0;
        }

        public static bool ReadFile(SafeFileHandle hFile, IntPtr lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped)
        {
            if (!IsUnix)
            {
                return WinReadFile(hFile.DangerousGetHandle(), lpBuffer, nNumberOfBytesToRead, out lpNumberOfBytesRead, lpOverlapped);
            }
            return UnixRead((int)hFile.DangerousGetHandle(), lpBuffer, nNumberOfBytesToRead, out lpNumberOfBytesRead);
        }

        public static bool ReadFile(int hFile, IntPtr lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped)
        {
            if (!IsUnix)
            {
                return WinReadFile(new IntPtr(hFile), lpBuffer, nNumberOfBytesToRead, out lpNumberOfBytesRead, lpOverlapped);
            }
            return UnixRead(hFile, lpBuffer, nNumberOfBytesToRead, out lpNumberOfBytesRead);
        }

        public static bool SetFilePointerEx(SafeFileHandle hFile, long liDistanceToMove, out long lpNewFilePointer, MoveMethod dwMoveMethod)
        {
            if (!IsUnix)
            {
                return WinSetFilePointerEx(hFile.DangerousGetHandle(), liDistanceToMove, out lpNewFilePointer, dwMoveMethod);
            }
            lpNewFilePointer = lseek((int)hFile.DangerousGetHandle(), liDistanceToMove, (int)dwMoveMethod);
            return lpNewFilePointer >= 0;
        }

        public static bool CloseHandle(IntPtr hObject)
        {
            if (!IsUnix)
            {
                return WinCloseHandle(hObject);
            }
            return close(hObject.ToInt32()) == 0;
        }

        // Like ReadFile on a disk file: reads until the count is reached or the end of the file.
        private static bool UnixRead(int fd, IntPtr buffer, uint count, out uint bytesRead)
        {
            bytesRead = 0;
            while (bytesRead < count)
            {
                long n = read(fd, buffer + (int)bytesRead, new IntPtr(count - bytesRead)).ToInt64();
                if (n < 0)
                {
                    return false;
                }
                if (n == 0)
                {
                    break;
                }
                bytesRead += (uint)n;
            }
            return true;
        }

        private const int O_RDONLY = 0;

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string pathname, int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(int fd, IntPtr buf, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        private static extern long lseek(int fd, long offset, int whence);

        [DllImport("libc", SetLastError = true)]
        private static extern int close(int fd);

        [DllImport("kernel32.dll", EntryPoint = "OpenFile", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int WinOpenFile(string lpFileName, out OFSTRUCT lpReOpenBuff, OpenFileStyle uStyle);

        [DllImport("kernel32.dll", EntryPoint = "GetFileSizeEx", SetLastError = true)]
        private static extern bool WinGetFileSizeEx(IntPtr hFile, out long lpFileSize);

        [DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
        private static extern bool WinReadFile(IntPtr hFile, IntPtr lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", EntryPoint = "SetFilePointerEx", SetLastError = true)]
        private static extern bool WinSetFilePointerEx(IntPtr hFile, long liDistanceToMove, out long lpNewFilePointer, MoveMethod dwMoveMethod);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern bool WinCloseHandle(IntPtr hObject);
    }
}
