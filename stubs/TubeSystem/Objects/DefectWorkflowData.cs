// Stand-in for the maker's TubeSystem assembly: DefectWorkflowData, the lanes of repeats already handled in the waste workflow.
using System.Collections.Generic;

namespace TubeSystem.Objects
{
    /// <summary>The (lane, repeat) pairs the waste workflow has already handled; lanes are counted from 0.</summary>
    public class DefectWorkflowData
    {
        private readonly HashSet<long> mHandled = new HashSet<long>();

        public void Add(int aLane, int aRepeat)
        {
            mHandled.Add(Key(aLane, aRepeat));
        }

        public bool Contains(int aLane, int aRepeat)
        {
            return mHandled.Contains(Key(aLane, aRepeat));
        }

        private static long Key(int aLane, int aRepeat)
        {
            return ((long)aRepeat << 32) | (uint)aLane;
        }
    }
}
