// Stand-in for the maker's TubeTraverse assembly: AbsLine_TopLine, an absolute line position of a traversing-camera trigger with the top line of its stripe.
namespace TubeTraverse
{
    public struct AbsLine_TopLine
    {
        public long AbsLine;
        public long TopLine;

        public AbsLine_TopLine(long aAbsLine, long aTopLine)
        {
            this.AbsLine = aAbsLine;
            this.TopLine = aTopLine;
        }
    }
}
