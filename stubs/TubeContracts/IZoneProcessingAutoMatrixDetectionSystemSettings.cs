// Stand-in for the maker's TubeContracts assembly: IZoneProcessingAutoMatrixDetectionSystemSettings, the automatic matrix detection settings (no member is read through it).
namespace TubeContracts.Configuration
{
    public interface IZoneProcessingAutoMatrixDetectionSystemSettings
    {
    }
}
