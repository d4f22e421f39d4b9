// Stand-in for the maker's TubeHardware assembly: uEyeCameraI2C, the four digital outputs of a camera (defect, slow-down, final stop, inspection active) with their states; each call switches its line and succeeds (true, or 0 = IS_SUCCESS).
using TubeContracts.Hardware;

namespace TubeHardware
{
    public class uEyeCameraI2C : InqEyeI2C
    {
        public bool DefectIO { get; private set; }

        public bool SlowDownIO { get; private set; }

        public bool FinalStopIO { get; private set; }

        public bool InspectionActiveIO { get; private set; }

        public bool SetDefectIO(bool aRefresh)
        {
            DefectIO = true;
            return true;
        }

        public bool ResetDefectIO(bool aRefresh)
        {
            DefectIO = false;
            return true;
        }

        public int SetSlowDownIO(bool aRefresh)
        {
            SlowDownIO = true;
            return ErrorMessages.IS_SUCCESS;
        }

        public int ResetSlowDownIO(bool aRefresh)
        {
            SlowDownIO = false;
            return ErrorMessages.IS_SUCCESS;
        }

        /// Sets the final stop line and, with aAlsoSlowDown, the slow-down line.
        public int SetFinalStopIO(bool aRefresh, bool aAlsoSlowDown)
        {
            FinalStopIO = true;
            if (aAlsoSlowDown)
            {
                SlowDownIO = true;
            }
            return ErrorMessages.IS_SUCCESS;
        }

        public int ResetFinalStopIO(bool aRefresh)
        {
            FinalStopIO = false;
            return ErrorMessages.IS_SUCCESS;
        }

        public int SetInspectionActiveIO(bool aRefresh)
        {
            InspectionActiveIO = true;
            return ErrorMessages.IS_SUCCESS;
        }

        public int ResetInspectionActiveIO(bool aRefresh)
        {
            InspectionActiveIO = false;
            return ErrorMessages.IS_SUCCESS;
        }
    }
}
