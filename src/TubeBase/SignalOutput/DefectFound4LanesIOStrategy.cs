/*
 * Four-lane defect signalling that maps lanes 0 to 3 onto four separate outputs: defect,
 * slow-down, final stop and inspection-active. SetIO only raises the outputs for lanes whose bit
 * is set. Clearing is left to ResetIO, which resets all four and reports only the result of the
 * inspection-active reset. One instance is shared through SingletonFactory.
 */
namespace TubeBase.SignalOutput
{
    using TubeContracts.Hardware;
    using TubeSystem;

    public class DefectFound4LanesIOStrategy : ISignalOutputStrategy
    {
        public static ISignalOutputStrategy Instance
        {
            get { return SingletonFactory<DefectFound4LanesIOStrategy>.Instance; }
        }

        private DefectFound4LanesIOStrategy()
        {
        }

        public bool ResetIO(bool doRefresh)
        {
            GD.Production.I2C_ResetDefectIO();
            GD.Production.I2C_ResetSlowDownIO();
            GD.Production.I2C_ResetFinalStopIO();

            if (!GD.Production.I2C_ResetInspectionActiveIO(doRefresh))
            {
                return false;
            }

            return true;
        }

        public void SetIO(uint laneMask)
        {
            // Each setter gets false; lanes without a defect leave their output unchanged until
            // the next ResetIO.
            if (LaneMask.HasLaneDefect(laneMask, 0)) { GD.Production.I2C_SetDefectIO(false); }
            if (LaneMask.HasLaneDefect(laneMask, 1)) { GD.Production.I2C_SetSlowDownIO(false); }
            if (LaneMask.HasLaneDefect(laneMask, 2)) { GD.Production.I2C_SetFinalStopIOForMultipleLaneOutput(false); }
            if (LaneMask.HasLaneDefect(laneMask, 3)) { GD.Production.I2C_SetInspectionActiveIO(false); }
        }

        public void SwitchIO(uint laneMask)
        {
            //not needed
        }
    }
}
