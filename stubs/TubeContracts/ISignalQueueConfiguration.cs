// Stand-in for the maker's TubeContracts assembly: ISignalQueueConfiguration, the settings a signal queue reads.
using TubeContracts.Enums;

namespace TubeContracts.Configuration
{
    public interface ISignalQueueConfiguration
    {
        int CameraStripeHeightInLines { get; }

        DefectSignalOutputMethod CurrentDefectSignalOutputMethod { get; }
    }
}
