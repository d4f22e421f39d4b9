// Stand-in for Windows' WMI (System.Management) on hosts without it: answers Win32_Processor.ProcessorId (one instance per physical processor, from /proc/cpuinfo) and Win32_BaseBoard.SerialNumber (from /sys/class/dmi/id/board_serial where readable, else empty).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    /// <summary>A WMI class by name; its instances are read from this machine when asked for</summary>
    public class ManagementClass
    {
        private readonly string m_ClassName;

        public ManagementClass(string aPath)
        {
            m_ClassName = aPath;
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(m_ClassName);
        }
    }

    /// <summary>A WQL query "SELECT ... FROM class": the class named after FROM is answered</summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string m_ClassName;

        public ManagementObjectSearcher(string aQueryString)
        {
            string[] words = aQueryString.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            m_ClassName = words[Array.FindIndex(words, w => w.Equals("FROM", StringComparison.OrdinalIgnoreCase)) + 1];
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(m_ClassName);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>The instances of one class</summary>
    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        /// <summary>Linux names of the CPUID leaf 1 EDX feature bits, bit 0 first (bits 10 and 20 are reserved)</summary>
        private static readonly string[] EdxFlags =
        {
            "fpu", "vme", "de", "pse", "tsc", "msr", "pae", "mce", "cx8", "apic", null, "sep", "mtrr", "pge", "mca", "cmov",
            "pat", "pse36", "pn", "clflush", null, "dts", "acpi", "mmx", "fxsr", "sse", "sse2", "ss", "ht", "tm", "ia64", "pbe"
        };

        private readonly List<ManagementObject> m_Objects;

        internal ManagementObjectCollection(string aClassName)
        {
            if (aClassName.Equals("Win32_Processor", StringComparison.OrdinalIgnoreCase))
            {
                m_Objects = ReadProcessors();
            }
            else if (aClassName.Equals("Win32_BaseBoard", StringComparison.OrdinalIgnoreCase))
            {
                m_Objects = new List<ManagementObject> { new ManagementObject("SerialNumber", ReadBoardSerial()) };
            }
            else
            {
                throw new NotSupportedException("WMI class " + aClassName + " is not answered on this host");
            }
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return m_Objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>/proc/cpuinfo holds one block per logical processor; those of one physical processor share its "physical id"</summary>
        private static List<ManagementObject> ReadProcessors()
        {
            var blocks = new List<Dictionary<string, string>>();
            foreach (string block in File.ReadAllText("/proc/cpuinfo").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var fields = new Dictionary<string, string>();
                foreach (string line in block.Split('\n'))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                    {
                        fields[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                }
                if (fields.ContainsKey("processor"))
                {
                    blocks.Add(fields);
                }
            }
            return blocks.GroupBy(b => b.ContainsKey("physical id") ? b["physical id"] : String.Empty)
                         .Select(g => new ManagementObject("ProcessorId", ProcessorId(g.First())))
                         .ToList();
        }

        /// <summary>
        /// x86: CPUID leaf 1 as Windows gives it, the EDX feature bits then the EAX signature (stepping, model, family and their extended parts).
        /// Arm: the MIDR (implementer, variant, architecture 0xF of the CPUID scheme, part, revision). Null for other processors.
        /// </summary>
        private static string ProcessorId(Dictionary<string, string> aFields)
        {
            if (aFields.ContainsKey("cpu family"))
            {
                uint family = uint.Parse(aFields["cpu family"]);
                uint model = uint.Parse(aFields["model"]);
                uint signature = uint.Parse(aFields["stepping"]) | (model & 0xF) << 4 | Math.Min(family, 0xF) << 8 | (model >> 4) << 16 | (family - Math.Min(family, 0xF)) << 20;
                string[] flags = aFields["flags"].Split(' ');
                uint features = 0;
                for (int bit = 0; bit < 32; bit++)
                {
                    if (EdxFlags[bit] != null && flags.Contains(EdxFlags[bit]))
                    {
                        features |= 1u << bit;
                    }
                }
                return features.ToString("X8") + signature.ToString("X8");
            }
            if (aFields.ContainsKey("CPU implementer"))
            {
                uint midr = Convert.ToUInt32(aFields["CPU implementer"], 16) << 24 | Convert.ToUInt32(aFields["CPU variant"], 16) << 20 | 0xFu << 16
                          | Convert.ToUInt32(aFields["CPU part"], 16) << 4 | uint.Parse(aFields["CPU revision"]);
                return midr.ToString("X8");
            }
            return null;
        }

        private static string ReadBoardSerial()
        {
            try
            {
                return File.ReadAllText("/sys/class/dmi/id/board_serial").Trim();
            }
            catch (IOException)
            {
                return String.Empty;
            }
            catch (UnauthorizedAccessException)
            {
                return String.Empty;
            }
        }
    }

    /// <summary>One instance of a WMI class with its properties</summary>
    public class ManagementObject
    {
        internal ManagementObject(string aName, object aValue)
        {
            Properties = new PropertyDataCollection(aName, aValue);
        }

        public PropertyDataCollection Properties { get; }

        public object this[string aPropertyName]
        {
            get { return Properties[aPropertyName].Value; }
        }
    }

    /// <summary>The properties of an instance, found by name</summary>
    public class PropertyDataCollection
    {
        private readonly Dictionary<string, PropertyData> m_Properties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        internal PropertyDataCollection(string aName, object aValue)
        {
            m_Properties.Add(aName, new PropertyData(aValue));
        }

        public PropertyData this[string aPropertyName]
        {
            get { return m_Properties[aPropertyName]; }
        }
    }

    /// <summary>The value of one property</summary>
    public class PropertyData
    {
        internal PropertyData(object aValue)
        {
            Value = aValue;
        }

        public object Value { get; }
    }
}
