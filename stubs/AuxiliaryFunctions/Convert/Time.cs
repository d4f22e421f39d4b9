// Stand-in for the maker's AuxiliaryFunctions assembly: Convert.Time, Stopwatch ticks to microseconds.
using System.Diagnostics;

namespace AuxiliaryFunctions.Convert
{
    public static class Time
    {
        public static double FromTicksToMicroseconds(long aTicks)
        {
            return aTicks * 1000000.0 / Stopwatch.Frequency;
        }
    }
}
