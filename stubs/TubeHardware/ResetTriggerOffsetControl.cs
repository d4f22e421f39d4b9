// Stand-in for the maker's TubeHardware assembly: ResetTriggerOffsetControl, whether sending a new distance between images also resets the trigger offset.
namespace TubeHardware
{
    public enum ResetTriggerOffsetControl
    {
        DoNotReset,
        Reset
    }
}
