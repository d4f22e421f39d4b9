// Stand-in for the maker's TubeSystem assembly: LaneMask, a bit mask with one bit per lane that has a defect.
namespace TubeSystem
{
    public static class LaneMask
    {
        public static bool HasLaneDefect(uint laneMask, int laneIndex)
        {
            return laneIndex >= 0 && laneIndex < 32 && (laneMask & (1u << laneIndex)) != 0;
        }
    }
}
