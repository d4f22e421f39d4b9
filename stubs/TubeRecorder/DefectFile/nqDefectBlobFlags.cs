// Stand-in for the maker's TubeRecorder assembly: nqDefectBlobFlags, the flags stored with each defect blob of a defect file.
using System;

namespace TubeRecorder.DefectFile
{
    /// <summary>Flags of a stored defect blob (the first ushort of its 22-byte header).</summary>
    [Flags]
    public enum nqDefectBlobFlags : ushort
    {
        NQ_DBFLAGS_NONE = 0,
        NQ_DBFLAGS_IS_HEAD_DEFECT = 1,
        NQ_DBFLAGS_IS_TAIL_DEFECT = 2,
    }
}
