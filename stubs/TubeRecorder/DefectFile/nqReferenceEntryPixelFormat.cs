// Stand-in for the maker's TubeRecorder assembly: nqReferenceEntryPixelFormat, how the reference entries of a defect file are kept.
namespace TubeRecorder.DefectFile
{
    /// <summary>Pixel format recorded in a defect file's header for its reference entries.</summary>
    public enum nqReferenceEntryPixelFormat : uint
    {
        /// <summary>32-bit reference cells whose lanes are counted per entry (the format production writes).</summary>
        LANE_COUNTER = 1,
    }
}
