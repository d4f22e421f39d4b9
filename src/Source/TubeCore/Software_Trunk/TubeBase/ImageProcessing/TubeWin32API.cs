#pragma warning disable 1591

using System;
using System.Runtime.InteropServices;

namespace TubeBase.ImageProcessing
{

	#region Helper

	/// <summary>
	/// Win32 Memory Function Wrapper used short version API, easier to use from C#
	/// </summary>
	public static class WinApi
	{
        /// <summary>
        /// CopyMemory
        /// </summary>
        /// <param name="dst"></param>
        /// <param name="src"></param>
        /// <param name="count"></param>
        /// <returns></returns>
		[DllImport("ntdll.dll", EntryPoint="memcpy")]
        public static extern IntPtr memcpy(IntPtr dst, IntPtr src, int count);

        /// <summary>
        /// FillMemory
        /// </summary>
        /// <param name="dst"></param>
        /// <param name="filler"></param>
        /// <param name="count"></param>
        /// <returns></returns>
		[DllImport("ntdll.dll", EntryPoint="memset")]
		public static extern IntPtr memset(IntPtr dst, int filler, int count);
	}
	#endregion
}
#pragma warning restore 1591
