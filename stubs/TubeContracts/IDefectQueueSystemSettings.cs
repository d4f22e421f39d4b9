// Stand-in for the maker's TubeContracts assembly: IDefectQueueSystemSettings, the colours, sizes and window options of the defect (placement) queue.
namespace TubeContracts.Configuration
{
    public interface IDefectQueueSystemSettings
    {
        string RepeatColor { get; set; }
        string DefectColorOutsideTargetDistance { get; set; }
        string DefectColorWithinTargetDistance { get; set; }
        string TargetPositionColor { get; set; }
        string BackgroundColor { get; set; }
        string SelectedColor { get; set; }
        string DirectionArrowColor { get; set; }
        double RepeatLength { get; }
        double VisibleWebRange { get; set; }
        double CurrentCameraToTarget { get; }
        int OrientationIndex { get; set; }
        int ControlLengthInWebDirection { get; set; }
        int ControlLengthInLateralDirection { get; set; }
        int IntervalInMs { get; set; }
        int LastWindowPosLeft { get; set; }
        int LastWindowPosTop { get; set; }
        int FineMovementThreshold { get; set; }
        int MaxRepeats { get; set; }
        bool UsePlacementQueue { get; set; }
    }
}
