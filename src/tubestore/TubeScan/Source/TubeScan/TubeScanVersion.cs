/*
 * Exposes the product version and the assembly version of the entry assembly, using the assembly
 * that declares this class when there is no entry assembly.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.CompilerServices;



namespace TubeBase
{
    public static class nqTubeScanVersion
    {
        private static string GetVersion()
        {            
            // Get software version from assembly.
            Assembly thisAssembly = Assembly.GetEntryAssembly() ?? typeof(nqTubeScanVersion).Assembly;
            return FileVersionInfo.GetVersionInfo(thisAssembly.Location).ProductVersion;
        }

        /// <summary>
        /// Read once at type initialization; TubeScanVersion returns this cached value.
        /// </summary>
        public static readonly string Version = GetVersion();

        public static string TubeScanVersion => Version;

        public static string TubeScanAssemblyVersion => (Assembly.GetEntryAssembly() ?? typeof(nqTubeScanVersion).Assembly).GetName().Version.ToString();
    }
}
