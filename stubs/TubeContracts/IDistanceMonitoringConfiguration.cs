// Stand-in for the maker's TubeContracts assembly: IDistanceMonitoringConfiguration, the gray-value-profile distance-monitoring settings.
using TubeContracts.Enums;

namespace TubeContracts.Configuration
{
    public interface IDistanceMonitoringConfiguration
    {
        int MaximumNumberOfZonesAllowed { get; set; }
        int MaximumNumberOfPixelsPerProcessingLine { get; set; }
        int InitialNumberOfPixelsPerProcessingLine { get; set; }
        int MaximumNumberOfProcessingLinesPerMeasurement { get; set; }
        int InitialNumberOfProcessingLinesPerMeasurement { get; set; }
        int EdgeThreshold { get; set; }
        int MinimumGradientPerEdgePixel { get; set; }
        GrayValueProfileEvaluationMode EvaluationModeLastUsed { get; set; }
        GrayValueProfileChannelIndex ColorChannel { get; set; }
        GrayValueProfileFilterType FilterType { get; set; }
        GrayValueProfilePreciseEdgeDetectionMethod EdgeDetectionMethod { get; set; }
        string ProcessingAreaColorName { get; set; }
        int ProcessingAreaTransparency { get; set; }
        DistanceMonitoringProtocolEntryFrequency ProtocolEntryFrequency { get; set; }
        int SkipMeasurements { get; set; }
    }
}
