/*
 * Six-lane defect signalling over three time-shared outputs (defect, slow-down, final stop). Lanes
 * 0 to 2 are written together with setting the inspection-active output, and lanes 3 to 5 together
 * with resetting it. SetIO and SwitchIO both set or clear each of the three outputs, so each call
 * fully replaces the state left by the other lane group. One shared instance comes from
 * SingletonFactory.
 */
namespace TubeBase.SignalOutput
{
    using TubeContracts.Hardware;
    using TubeSystem;

    public class DefectFound6LanesIOStrategy : ISignalOutputStrategy
    {
        public static ISignalOutputStrategy Instance
        {
            get { return SingletonFactory<DefectFound6LanesIOStrategy>.Instance; }
        }

        private DefectFound6LanesIOStrategy()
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
            // Writes lanes 0 to 2 first, then sets inspection-active to mark that group.
            this.SetIO(laneMask, 0);
            GD.Production.I2C_SetInspectionActiveIO(false);
        }

        public void SwitchIO(uint laneMask)
        {
            // Writes lanes 3 to 5, then resets inspection-active to mark the second group.
            this.SetIO(laneMask, 3);
            GD.Production.I2C_ResetInspectionActiveIO();
        }

        /// <summary>
        /// startLaneID is post-incremented, so a start of 3 checks lane 3 for defect, lane 4 for
        /// slow-down and lane 5 for final stop.
        /// </summary>
        protected void SetIO(uint laneMask, int startLaneID)
        {
            // Set Defect On Lane
            if (LaneMask.HasLaneDefect(laneMask, startLaneID++))
            {
                GD.Production.I2C_SetDefectIO();
            }
            else
            {
                GD.Production.I2C_ResetDefectIO();
            }
            // Set SlowDown On Lane
            if (LaneMask.HasLaneDefect(laneMask, startLaneID++))
            {
                GD.Production.I2C_SetSlowDownIO();
            }
            else
            {
                GD.Production.I2C_ResetSlowDownIO();
            }
            // Send Stop On Lane
            if (LaneMask.HasLaneDefect(laneMask, startLaneID))
            {
                GD.Production.I2C_SetFinalStopIOForMultipleLaneOutput();
            }
            else
            {
                GD.Production.I2C_ResetFinalStopIO();
            }
        }
    }
}
