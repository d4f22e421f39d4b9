/*
 * Compares the instruction sets and core counts detected by tsProcessor with the first flags line
 * of /proc/cpuinfo, so it needs a system that has that file. It also checks that AVX2 use cannot
 * be switched on without the hardware flag.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace TubeBase.Tests
{
    public class ProcessorTests
    {
        [Fact]
        public void ProcessorReportsTheInstructionSetsAndCoresThisMachineHas()
        {
            var cpu = tsProcessor.Instance;
            // Only the first flags line is used, and the text after its colon is split into single
            // flags.
            string[] flags = File.ReadAllLines("/proc/cpuinfo").Where(l => l.StartsWith("flags")).Take(1)
                .SelectMany(l => l.Substring(l.IndexOf(':') + 1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToArray();

            Assert.Equal(flags.Contains("sse2"), cpu.hasSSE_2);
            // The kernel lists SSE3 under the flag name "pni".
            Assert.Equal(flags.Contains("pni"), cpu.hasSSE_3);
            Assert.Equal(flags.Contains("sse4_2"), cpu.hasSSE_4_2);
            Assert.Equal(flags.Contains("avx2"), cpu.hasAVX2);
            Assert.Equal(Environment.ProcessorCount, cpu.LogicalCores);
            Assert.InRange(cpu.CpuCores, 1, cpu.LogicalCores);
            Assert.False(string.IsNullOrEmpty(cpu.ProcessorBrand));
        }

        [Fact]
        public void Avx2CanOnlyBeSwitchedOnWhenTheProcessorHasIt()
        {
            var cpu = tsProcessor.Instance;
            cpu.useAVX2 = true;
            // Asking for AVX2 leaves useAVX2 equal to hasAVX2, so it stays false on processors
            // without AVX2.
            Assert.Equal(cpu.hasAVX2, cpu.useAVX2);
            cpu.useAVX2 = false;
            Assert.False(cpu.useAVX2);
        }
    }
}
