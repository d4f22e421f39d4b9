// Stand-in for the maker's TubeAlgorithms assembly: nqInstructionSet, the CPU brand, instruction-set flags and core counts this machine reports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace TubeAlgorithms
{
    /// <summary>
    /// On Linux the answers come from /proc/cpuinfo (x86 "flags" line; other architectures list no x86 sets).
    /// On Windows they come from kernel32 IsProcessorFeaturePresent for the sets it knows.
    /// </summary>
    public static class nqInstructionSet
    {
        private static readonly Lazy<CpuInfo> mInfo = new Lazy<CpuInfo>(CpuInfo.Read);

        public static string Brand() { return mInfo.Value.Brand; }
        public static bool MMX() { return mInfo.Value.Has("mmx", 3); }
        public static bool SSE() { return mInfo.Value.Has("sse", 6); }
        public static bool SSE2() { return mInfo.Value.Has("sse2", 10); }
        public static bool SSE3() { return mInfo.Value.Has("pni", 13); }
        public static bool SSSE3() { return mInfo.Value.Has("ssse3", 36); }
        public static bool SSE41() { return mInfo.Value.Has("sse4_1", 37); }
        public static bool SSE42() { return mInfo.Value.Has("sse4_2", 38); }
        public static bool SSE4a() { return mInfo.Value.Has("sse4a", -1); }
        public static bool AVX() { return mInfo.Value.Has("avx", 39); }
        public static bool AVX2() { return mInfo.Value.Has("avx2", 40); }
        public static bool FMA() { return mInfo.Value.Has("fma", -1); }
        public static bool BMI1() { return mInfo.Value.Has("bmi1", -1); }
        public static bool BMI2() { return mInfo.Value.Has("bmi2", -1); }
        public static int CpuCores() { return mInfo.Value.Cores; }
        public static int LogicalCores() { return Environment.ProcessorCount; }

        private sealed class CpuInfo
        {
            public string Brand;
            public int Cores;
            private HashSet<string> mFlags;

            public bool Has(string aFlag, int aWindowsFeature)
            {
                if (mFlags != null)
                {
                    return mFlags.Contains(aFlag);
                }
                return aWindowsFeature >= 0 && IsProcessorFeaturePresent(aWindowsFeature);
            }

            public static CpuInfo Read()
            {
                CpuInfo info = new CpuInfo { Brand = RuntimeInformation.ProcessArchitecture.ToString(), Cores = Environment.ProcessorCount };
                if (!File.Exists("/proc/cpuinfo"))
                {
                    return info;
                }
                info.mFlags = new HashSet<string>();
                HashSet<string> cores = new HashSet<string>();
                string physical = "0";
                foreach (string line in File.ReadAllLines("/proc/cpuinfo"))
                {
                    int colon = line.IndexOf(':');
                    if (colon < 0) continue;
                    string key = line.Substring(0, colon).Trim();
                    string value = line.Substring(colon + 1).Trim();
                    if (key == "model name") info.Brand = value;
                    else if (key == "flags") info.mFlags.UnionWith(value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                    else if (key == "physical id") physical = value;
                    else if (key == "core id") cores.Add(physical + "/" + value);
                }
                if (cores.Count > 0)
                {
                    info.Cores = cores.Count;
                }
                return info;
            }

            [DllImport("kernel32.dll")]
            private static extern bool IsProcessorFeaturePresent(int aProcessorFeature);
        }
    }
}
