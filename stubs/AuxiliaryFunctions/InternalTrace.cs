// Stand-in for the maker's AuxiliaryFunctions assembly: InternalTrace, trace lines for timing and debug output.
using System.Diagnostics;

namespace AuxiliaryFunctions
{
    public static class InternalTrace
    {
        public static void WriteLine(string aText)
        {
            Trace.WriteLine(aText);
        }

        public static void WriteLine(string aFormat, params object[] aArgs)
        {
            Trace.WriteLine(string.Format(aFormat, aArgs));
        }
    }
}
