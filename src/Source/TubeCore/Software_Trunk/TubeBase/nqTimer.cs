using System;
using System.Threading;

namespace TubeBase
{
    /// <summary>
    /// Interval timer with the interface of the multimedia timer (one-shot or periodic ticks),
    /// run on a managed System.Threading.Timer. Tick is raised on a thread-pool thread.
    /// </summary>
    public class nqTimer : IDisposable
    {
        private readonly object mSync = new object();
        private Timer mTimer;
        private long mGeneration;
        private volatile bool mIsRunning;

        public event EventHandler Tick;

        public TimerMode Mode { get; set; } = TimerMode.Periodic;

        /// <summary>
        /// Requested timer resolution in ms (the managed timer runs at the system tick).
        /// </summary>
        public int Resolution { get; set; } = 1;

        public bool IsRunning
        {
            get { return mIsRunning; }
        }

        /// <summary>
        /// Stops the timer and starts it again: after aIntervalMs it ticks once (OneShot) or every aIntervalMs (Periodic).
        /// </summary>
        public void ReStartInterval(uint aIntervalMs)
        {
            lock (mSync)
            {
                Stop();
                var interval = (long)Math.Max(1u, aIntervalMs);
                mIsRunning = true;
                mTimer = new Timer(OnTimer, Interlocked.Read(ref mGeneration), interval, Mode == TimerMode.Periodic ? interval : Timeout.Infinite);
            }
        }

        public void Stop()
        {
            lock (mSync)
            {
                Interlocked.Increment(ref mGeneration);
                mIsRunning = false;
                if (mTimer != null)
                {
                    mTimer.Dispose();
                    mTimer = null;
                }
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void OnTimer(object aGeneration)
        {
            lock (mSync)
            {
                if ((long)aGeneration != Interlocked.Read(ref mGeneration))
                {
                    return;
                }

                if (Mode == TimerMode.OneShot)
                {
                    mIsRunning = false;
                }
            }

            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
