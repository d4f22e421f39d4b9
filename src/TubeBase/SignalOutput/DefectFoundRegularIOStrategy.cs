/*
 * Single-output defect signalling that ignores the lane mask: any SetIO call raises the defect
 * output, and ResetIO clears it and returns the result of that reset. One instance is shared
 * through SingletonFactory.
 */
namespace TubeBase.SignalOutput
{
    using TubeContracts.Hardware;
    using TubeSystem;

    public class DefectFoundRegularIOStrategy : ISignalOutputStrategy
    {
        public static ISignalOutputStrategy Instance
        {
            get { return SingletonFactory<DefectFoundRegularIOStrategy>.Instance; }
        }

        private DefectFoundRegularIOStrategy()
        {
        }

        public bool ResetIO(bool doRefresh)
        {
            return GD.Production.I2C_ResetDefectIO(doRefresh);
        }

        public void SetIO(uint laneMask)
        {
            GD.Production.I2C_SetDefectIO();
        }

        public void SwitchIO(uint laneMask)
        {
            //not needed
        }
    }
}
