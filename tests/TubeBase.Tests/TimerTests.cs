/*
 * Tests nqTimer in both modes. A one-shot timer that is restarted before it fires ticks once and
 * then stops. A periodic timer keeps ticking until Stop and adds no ticks afterwards. The tick
 * counts use Interlocked and Volatile because the test blocks on events that the handler sets.
 */
using System.Threading;
using Xunit;

namespace TubeBase.Tests
{
    public class TimerTests
    {
        [Fact]
        public void OneShotTimerTicksOnceAfterTheLastRestart()
        {
            using (var timer = new nqTimer { Mode = TimerMode.OneShot })
            using (var ticked = new ManualResetEventSlim())
            {
                var ticks = 0;
                timer.Tick += (s, e) => { Interlocked.Increment(ref ticks); ticked.Set(); };

                timer.ReStartInterval(5000);
                // The second restart replaces the 5000 ms interval, so a single tick is expected
                // after about 1000 ms.
                timer.ReStartInterval(1000);
                Assert.True(timer.IsRunning);
                Assert.True(ticked.Wait(10000));
                // Gives a late second tick time to show up before the count is checked.
                Thread.Sleep(100);

                Assert.Equal(1, ticks);
                Assert.False(timer.IsRunning);
            }
        }

        [Fact]
        public void PeriodicTimerTicksUntilStopped()
        {
            using (var timer = new nqTimer { Mode = TimerMode.Periodic })
            using (var threeTicks = new CountdownEvent(3))
            {
                var ticks = 0;
                // The guard keeps Signal from throwing once the countdown has reached zero.
                timer.Tick += (s, e) => { Interlocked.Increment(ref ticks); if (!threeTicks.IsSet) threeTicks.Signal(); };

                timer.ReStartInterval(10);
                Assert.True(threeTicks.Wait(2000));
                timer.Stop();
                Assert.False(timer.IsRunning);
                // Lets a tick already under way finish before taking the count that must then stay
                // fixed.
                Thread.Sleep(50);
                var afterStop = Volatile.Read(ref ticks);
                Thread.Sleep(100);

                Assert.Equal(afterStop, Volatile.Read(ref ticks));
            }
        }
    }
}
