// Stand-in for the maker's TubeInterop assembly: Kernel32, the Win32 file calls done with this machine's C library.
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TubeInterop
{
    /// <summary>
    /// The kernel32 file calls the library makes. Under Mono a file handle is the operating system's file descriptor
    /// (also the value of a FileStream's SafeFileHandle), so the calls go to the C library's open/read/write/lseek/close.
    /// </summary>
    public static class Kernel32
    {
        #region defect-file and raw buffer file I/O

        /// <summary>uStyle flags of <see cref="OpenFile"/> (the Win32 OF_* values).</summary>
        [Flags]
        public enum OpenFileStyle : uint
        {
            Read = 0x0000,
            Write = 0x0001,
            ReadWrite = 0x0002,
            ShareDenyNone = 0x0040,
            Create = 0x1000,
        }

        /// <summary>Win32 OFSTRUCT: filled by <see cref="OpenFile"/>.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct OFSTRUCT
        {
            public byte cBytes;
            public byte fFixedDisk;
            public ushort nErrCode;
            public ushort Reserved1;
            public ushort Reserved2;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szPathName;
        }

        /// <summary>The value OpenFile returns on failure (HFILE_ERROR).</summary>
        public const int HFILE_ERROR = -1;

        private const int O_RDONLY = 0x0000;
        private const int O_WRONLY = 0x0001;
        private const int O_RDWR = 0x0002;
        private const int O_CREAT = 0x0040;
        private const int O_TRUNC = 0x0200;
        private const int SEEK_SET = 0;
        private const int SEEK_CUR = 1;
        private const int SEEK_END = 2;

        [DllImport("libc", EntryPoint = "open", SetLastError = true)]
        private static extern int LibcOpen(string path, int flags, int mode);

        [DllImport("libc", EntryPoint = "read", SetLastError = true)]
        private static extern IntPtr LibcRead(int fd, IntPtr buffer, UIntPtr count);

        [DllImport("libc", EntryPoint = "write", SetLastError = true)]
        private static extern IntPtr LibcWrite(int fd, IntPtr buffer, UIntPtr count);

        [DllImport("libc", EntryPoint = "lseek", SetLastError = true)]
        private static extern long LibcSeek(int fd, long offset, int whence);

        [DllImport("libc", EntryPoint = "close", SetLastError = true)]
        private static extern int LibcClose(int fd);

        [DllImport("libc", EntryPoint = "strerror")]
        private static extern IntPtr LibcStrError(int errno);

        [ThreadStatic]
        private static int mLastError;

        /// <summary>Opens (with <see cref="OpenFileStyle.Create"/>: creates or truncates) a file; returns its handle or <see cref="HFILE_ERROR"/>.</summary>
        public static int OpenFile(string lpFileName, out OFSTRUCT lpReOpenBuff, OpenFileStyle uStyle)
        {
            int flags = (uStyle & OpenFileStyle.ReadWrite) != 0 ? O_RDWR : (uStyle & OpenFileStyle.Write) != 0 ? O_WRONLY : O_RDONLY;
            if ((uStyle & OpenFileStyle.Create) != 0)
            {
                flags |= O_CREAT | O_TRUNC;
            }
            int fd = LibcOpen(lpFileName, flags, Convert.ToInt32("644", 8));
            int error = fd < 0 ? SaveLastError() : 0;
            // nErrCode gets the C library's errno, not a Win32 error code, and fFixedDisk stays 0,
            // where Win32 sets it for a file on a fixed disk.
            lpReOpenBuff = new OFSTRUCT
            {
                cBytes = (byte)Marshal.SizeOf(typeof(OFSTRUCT)),
                nErrCode = (ushort)error,
                szPathName = lpFileName,
            };
            return fd < 0 ? HFILE_ERROR : fd;
        }

        public static bool ReadFile(int hFile, IntPtr lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped)
        {
            return ReadFile(new IntPtr(hFile), lpBuffer, nNumberOfBytesToRead, out lpNumberOfBytesRead, lpOverlapped);
        }

        /// <summary>Reads up to the requested count (less only at the end of the file).</summary>
        public static bool ReadFile(IntPtr hFile, IntPtr lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped)
        {
            lpNumberOfBytesRead = 0;
            // lpOverlapped is ignored, unlike Win32, where it gives a file offset or an
            // asynchronous read.
            while (lpNumberOfBytesRead < nNumberOfBytesToRead)
            {
                long n = (long)LibcRead(hFile.ToInt32(), lpBuffer + (int)lpNumberOfBytesRead, (UIntPtr)(nNumberOfBytesToRead - lpNumberOfBytesRead));
                if (n < 0)
                {
                    SaveLastError();
                    return false;
                }
                if (n == 0)
                {
                    break;
                }
                lpNumberOfBytesRead += (uint)n;
            }
            return true;
        }

        public static bool ReadFile(SafeFileHandle hFile, IntPtr lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped)
        {
            return ReadFile(hFile.DangerousGetHandle(), lpBuffer, nNumberOfBytesToRead, out lpNumberOfBytesRead, lpOverlapped);
        }

        /// <summary>Writes the whole count unless the system refuses.</summary>
        public static bool WriteFile(IntPtr hFile, IntPtr lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr lpOverlapped)
        {
            lpNumberOfBytesWritten = 0;
            while (lpNumberOfBytesWritten < nNumberOfBytesToWrite)
            {
                long n = (long)LibcWrite(hFile.ToInt32(), lpBuffer + (int)lpNumberOfBytesWritten, (UIntPtr)(nNumberOfBytesToWrite - lpNumberOfBytesWritten));
                // A write that returns 0 bytes counts as a failure; lpOverlapped is ignored here
                // as well.
                if (n <= 0)
                {
                    SaveLastError();
                    return false;
                }
                lpNumberOfBytesWritten += (uint)n;
            }
            return true;
        }

        /// <summary>dwMoveMethod of SetFilePointerEx (the Win32 values).</summary>
        public enum MoveMethod : uint
        {
            FILE_BEGIN = 0,
            FILE_CURRENT = 1,
            FILE_END = 2,
        }

        public static bool SetFilePointerEx(IntPtr hFile, long liDistanceToMove, out long lpNewFilePointer, MoveMethod dwMoveMethod)
        {
            lpNewFilePointer = LibcSeek(hFile.ToInt32(), liDistanceToMove, dwMoveMethod == MoveMethod.FILE_BEGIN ? SEEK_SET : dwMoveMethod == MoveMethod.FILE_CURRENT ? SEEK_CUR : SEEK_END);
            if (lpNewFilePointer < 0)
            {
                SaveLastError();
                return false;
            }
            return true;
        }

        public static bool SetFilePointerEx(SafeFileHandle hFile, long liDistanceToMove, out long lpNewFilePointer, MoveMethod dwMoveMethod)
        {
            return SetFilePointerEx(hFile.DangerousGetHandle(), liDistanceToMove, out lpNewFilePointer, dwMoveMethod);
        }

        /// <summary>The size of the file in bytes; the file pointer is left where it was.</summary>
        public static bool GetFileSizeEx(int hFile, out long lpFileSize)
        {
            // Takes an int descriptor, where Win32 takes a HANDLE; the size is found by seeking to
            // the end and back.
            long current = LibcSeek(hFile, 0, SEEK_CUR);
            lpFileSize = current < 0 ? -1 : LibcSeek(hFile, 0, SEEK_END);
            if (lpFileSize < 0)
            {
                SaveLastError();
                lpFileSize = 0;
                return false;
            }
            LibcSeek(hFile, current, SEEK_SET);
            return true;
        }

        public static bool CloseHandle(IntPtr hObject)
        {
            if (LibcClose(hObject.ToInt32()) != 0)
            {
                SaveLastError();
                return false;
            }
            return true;
        }

        /// <summary>The system's text for the last failed call of this class on the calling thread.</summary>
        public static string GetWinIoErrorMessage()
        {
            string text = Marshal.PtrToStringAnsi(LibcStrError(mLastError));
            return $"{text} (error {mLastError})";
        }

        private static int SaveLastError()
        {
            // The saved code is the C library's errno, read after a call marked SetLastError, not
            // a Win32 error code.
            mLastError = Marshal.GetLastWin32Error();
            return mLastError;
        }

        #endregion defect-file and raw buffer file I/O
    }
}
