// Stand-in for the maker's TubeContracts assembly: InqEyeI2C, the digital outputs a camera switches over its I2C bus (defect, slow-down, final stop, inspection active); the int calls answer 0 on success.
namespace TubeContracts.Hardware
{
    public interface InqEyeI2C
    {
        bool SetDefectIO(bool aRefresh);
        bool ResetDefectIO(bool aRefresh);
        int SetSlowDownIO(bool aRefresh);
        int ResetSlowDownIO(bool aRefresh);
        int SetFinalStopIO(bool aRefresh, bool aAlsoSlowDown);
        int ResetFinalStopIO(bool aRefresh);
        int SetInspectionActiveIO(bool aRefresh);
        int ResetInspectionActiveIO(bool aRefresh);
    }
}
