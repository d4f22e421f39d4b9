/*
 * Final-stop signalling with a single output: SetIO raises it regardless of the lane mask, ResetIO
 * clears it with the given refresh flag and returns that result, and SwitchIO does nothing.
 */
namespace TubeBase.SignalOutput
{
    using TubeContracts.Hardware;
    using TubeSystem;

    public class FinalStopIOStrategy : ISignalOutputStrategy
    {
        public static ISignalOutputStrategy Instance
        {
            get { return SingletonFactory<FinalStopIOStrategy>.Instance; }
        }

        private FinalStopIOStrategy()
        {
        }

        public bool ResetIO(bool doRefresh)
        {
            return GD.Production.I2C_ResetFinalStopIO(doRefresh);
        }

        public void SetIO(uint laneMask)
        {
            GD.Production.I2C_SetFinalStopIO(false);
        }

        public void SwitchIO(uint laneMask)
        {
            //not needed
        }
    }
}
