// Stand-in for the maker's TubeContracts assembly: MeasurementFailure, the outcome codes of a distance measurement (higher code, higher priority).
namespace TubeContracts.Enums
{
    public enum MeasurementFailure
    {
        Unknown,
        NoError,
        PositionOutOfThreshold,
        EdgeSearchInImageFailed,
        EdgeSearchInPartnerImageFailed
    }
}
