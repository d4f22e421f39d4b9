// Stand-in for the maker's TubeSystem assembly: RepeatConfig, the repeat size and lane layout of a job in mm.
namespace TubeSystem.Objects.Orders
{
    public class RepeatConfig
    {
        public RepeatConfig(double repeatHeight, double repeatWidth, double heightFactor, int laneCount, int imagesPerLane, bool rotate, LaneSize[] lanes)
        {
            this.RepeatHeight = repeatHeight;
            this.RepeatWidth = repeatWidth;
            this.HeightFactor = heightFactor;
            this.LaneCount = laneCount;
            this.ImagesPerLane = imagesPerLane;
            this.Rotate = rotate;
            this.Lanes = lanes;
        }

        public double RepeatHeight { get; private set; }

        public double RepeatWidth { get; private set; }

        public double HeightFactor { get; private set; }

        public int LaneCount { get; private set; }

        public int ImagesPerLane { get; private set; }

        public bool Rotate { get; private set; }

        public LaneSize[] Lanes { get; private set; }
    }
}
