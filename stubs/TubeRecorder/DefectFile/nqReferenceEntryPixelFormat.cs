// Stand-in for the maker's TubeRecorder assembly: nqReferenceEntryPixelFormat, what a defect file's reference entries hold.
namespace TubeRecorder.DefectFile
{
    public enum nqReferenceEntryPixelFormat
    {
        BGRA,
        LANE_COUNTER
    }
}
