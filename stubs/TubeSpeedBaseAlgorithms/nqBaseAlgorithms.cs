// Stand-in for the maker's TubeSpeedBaseAlgorithms assembly: nqBaseAlgorithms.SafeDeleteUnmanagedArray, freeing an unmanaged array (global heap) once and clearing the pointer.
using System;
using System.Runtime.InteropServices;

namespace TubeSpeedBaseAlgorithms
{
    public static class nqBaseAlgorithms
    {
        public static void SafeDeleteUnmanagedArray(ref IntPtr aArray)
        {
            if (aArray != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(aArray);
                aArray = IntPtr.Zero;
            }
        }
    }
}
