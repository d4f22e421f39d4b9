// Stand-in for the maker's TubeSystem assembly: LaneSize, the left edge and width of one lane in mm.
namespace TubeSystem.Objects.Orders
{
    public class LaneSize
    {
        public LaneSize(double left, double width)
        {
            this.Left = left;
            this.Width = width;
        }

        public double Left { get; private set; }

        public double Width { get; private set; }
    }
}
