// Stand-in for the maker's TubeContracts assembly: DefectSignalOutputMethod, one defect output or one output per lane (4 or 6 lanes).
namespace TubeContracts.Enums
{
    public enum DefectSignalOutputMethod
    {
        DefectSignalRegular,
        DefectSignalFourLanes,
        DefectSignalSixLanes
    }
}
