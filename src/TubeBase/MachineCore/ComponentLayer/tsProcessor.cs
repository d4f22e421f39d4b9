/*
 * Reads the CPU brand, instruction-set support flags and core counts once through nqInstructionSet
 * while constructing an instance, and exposes them as read-only properties. It also drives the
 * nqAlgorithms.UseAvx2 switch: construction turns it off, and the useAVX2 setter can turn it on
 * only when AVX2 was detected.
 */
using System.Management;
using TubeAlgorithms;
using TubeSpeedAlgorithms;

namespace TubeBase
{
    public sealed class tsProcessor
    {
        /// <summary>
        /// Shared instance created when the type is initialised; the constructor is still public,
        /// and each further instance also resets nqAlgorithms.UseAvx2 to false.
        /// </summary>
        public static readonly tsProcessor Instance = new tsProcessor();

        private string _processorBrand = null;
        private bool _hasMMX = false;
        private bool _hasSSE = false;
        private bool _hasSSE_2 = false;
        private bool _hasSSE_3 = false;
        private bool _hasSSSE_3 = false;
        private bool _hasSSE_4_1 = false;
        private bool _hasSSE_4_2 = false;
        private bool _hasSSE_4_a = false;
        private bool _hasAVX = false;
        private bool _hasAVX2 = false;
        private bool _hasFMA = false;
        private bool _hasBMI1 = false;
        private bool _hasBMI2 = false;
        /// <summary>
        /// Stay at 1 only until the constructor replaces them with the detected counts.
        /// </summary>
        private int _CpuCores = 1;
        private int _LogicalCores = 1;

        public tsProcessor()
        {
            _processorBrand = nqInstructionSet.Brand();
            _hasMMX = nqInstructionSet.MMX();
            _hasSSE = nqInstructionSet.SSE();
            _hasSSE_2 = nqInstructionSet.SSE2();
            _hasSSE_3 = nqInstructionSet.SSE3();
            _hasSSSE_3 = nqInstructionSet.SSSE3();
            _hasSSE_4_1 = nqInstructionSet.SSE41();
            _hasSSE_4_2 = nqInstructionSet.SSE42();
            _hasSSE_4_a = nqInstructionSet.SSE4a();
            _hasAVX = nqInstructionSet.AVX();
            _hasAVX2 = nqInstructionSet.AVX2();
            _hasFMA = nqInstructionSet.FMA();
            _hasBMI1 = nqInstructionSet.BMI1();
            _hasBMI2 = nqInstructionSet.BMI2();

            _CpuCores = nqInstructionSet.CpuCores();
            _LogicalCores = nqInstructionSet.LogicalCores();

            // AVX2 paths start disabled even when the CPU reports AVX2, and are switched on only
            // through useAVX2.
            nqAlgorithms.UseAvx2 = false;
        }

        public string ProcessorBrand
        {
            get { return _processorBrand; }
        }

        public bool hasMMX
        {
            get { return _hasMMX; }
        }
        public bool hasSSE
        {
            get { return _hasSSE; }
        }

        public bool hasSSE_2
        {
            get { return _hasSSE_2; }
        }

        public bool hasSSE_3
        {
            get { return _hasSSE_3; }
        }

        public bool hasSSSE_3
        {
            get { return _hasSSSE_3; }
        }

        public bool hasSSE_4_1
        {
            get { return _hasSSE_4_1; }
        }

        public bool hasSSE_4_2
        {
            get { return _hasSSE_4_2; }
        }

        public bool hasSSE_4_a
        {
            get { return _hasSSE_4_a; }
        }

        public bool hasAVX
        {
            get { return _hasAVX; }
        }

        public bool hasAVX2
        {
            get { return _hasAVX2; }
        }

        /// <summary>
        /// Returns the value from nqInstructionSet.FMA().
        /// </summary>
        public bool hasFMA3
        {
            get { return _hasFMA; }
        }

        public bool hasBMI1
        {
            get { return _hasBMI1; }
        }

        public bool hasBMI2
        {
            get { return _hasBMI2; }
        }

        public int CpuCores
        {
            get { return _CpuCores; }
        }

        public int LogicalCores
        {
            get { return _LogicalCores; }
        }

        /// <summary>
        /// Reads and writes the nqAlgorithms setting itself, so the value is shared with any other
        /// code that sets nqAlgorithms.UseAvx2.
        /// </summary>
        public bool useAVX2
        {
            get
            {
                return nqAlgorithms.UseAvx2;
            }
            set
            {
                // The bitwise AND keeps the setting false when AVX2 was not detected: true
                // combined with a false _hasAVX2 stores false.
                nqAlgorithms.UseAvx2 = (_hasAVX2 & value);
            }
        }
    }
}
