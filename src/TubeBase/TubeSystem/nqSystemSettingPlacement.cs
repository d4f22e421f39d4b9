using TubeContracts.Enums;

namespace TubeBase
{
    /// <summary>
    /// Settings of the defect placement: how defects are signalled at the outputs (one output, or one per lane).
    /// </summary>
    public class nqSystemSettingPlacement
    {
        public DefectSignalOutputMethod DefectSignalOutputMethod { get; set; } = DefectSignalOutputMethod.DefectSignalRegular;
    }
}
