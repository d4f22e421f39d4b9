// Stand-in for the maker's AuxiliaryFunctions assembly: Termination, disposing objects and ending threads safely.
using System;
using System.Threading;

namespace AuxiliaryFunctions
{
    public static class Termination
    {
        public static void SafeDispose<T>(ref T aObject) where T : class, IDisposable
        {
            Interlocked.Exchange(ref aObject, null)?.Dispose();
        }

        /// Waits up to aTimeout ms for the thread to end, aborts it otherwise; returns true if it ended by itself.
        public static bool TerminateThread(ref Thread aThread, int aTimeout)
        {
            Thread thread = Interlocked.Exchange(ref aThread, null);
            if (thread == null || !thread.IsAlive)
            {
                return true;
            }
            if (thread.Join(aTimeout))
            {
                return true;
            }
            thread.Abort();
            return false;
        }
    }
}
