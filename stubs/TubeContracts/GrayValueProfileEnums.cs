// Stand-in for the maker's TubeContracts assembly: the gray-value-profile enums (evaluation mode, colour channel, filter, precise edge method).
namespace TubeContracts.Enums
{
    public enum GrayValueProfileEvaluationMode
    {
        SinglePixel,
        MeanValue,
        MeanValueFullRoi,
        MeanValueRobust,
        Average = MeanValue
    }

    public enum GrayValueProfileChannelIndex
    {
        RED,
        GREEN,
        BLUE,
        Gray,
        Red = RED,
        Green = GREEN,
        Blue = BLUE
    }

    public enum GrayValueProfileFilterType
    {
        NoFilter,
        GaussianFilter,
        AverageFilter
    }

    public enum GrayValueProfilePreciseEdgeDetectionMethod
    {
        Centroid,
        Inflection
    }
}
