/*
 * Slow-down signalling with a single output: SetIO raises it regardless of the lane mask, ResetIO
 * clears it with the given refresh flag and returns that result, and SwitchIO does nothing.
 */
namespace TubeBase.SignalOutput
{
    using TubeContracts.Hardware;
    using TubeSystem;

    public class SlowDownIOStrategy : ISignalOutputStrategy
    {
        public static ISignalOutputStrategy Instance
        {
            get { return SingletonFactory<SlowDownIOStrategy>.Instance; }
        }

        private SlowDownIOStrategy()
        {
        }

        public bool ResetIO(bool doRefresh)
        {
            return GD.Production.I2C_ResetSlowDownIO(doRefresh);
        }

        public void SetIO(uint laneMask)
        {
            GD.Production.I2C_SetSlowDownIO(false);
        }

        public void SwitchIO(uint laneMask)
        {
            //not needed
        }
    }
}
