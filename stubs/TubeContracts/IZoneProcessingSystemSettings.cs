// Stand-in for the maker's TubeContracts assembly: IZoneProcessingSystemSettings, the zone editor's system settings (no member is read through it).
namespace TubeContracts.Configuration
{
    public interface IZoneProcessingSystemSettings
    {
    }
}
