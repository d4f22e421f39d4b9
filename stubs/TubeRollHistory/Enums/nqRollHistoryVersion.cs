// Stand-in for the maker's TubeRollHistory assembly: nqRollHistoryVersion, which of the roll defect histories is meant.
namespace TubeRollHistory.Enums
{
    public enum nqRollHistoryVersion
    {
        ACTIVE_HISTORY,
        INACTIVE_HISTORY,
        NORMAL_COPY_HISTORY
    }
}
