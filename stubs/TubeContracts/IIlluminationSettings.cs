// Stand-in for the maker's TubeContracts assembly: IIlluminationSettings, the strobe timings a camera thread reads.
namespace TubeContracts.Hardware
{
    public interface IIlluminationSettings
    {
        bool FrontLightEnabled { get; }
        int FrontLightFlashDelayInMicrons { get; }
        double FrontLightFlashDurationInMicrons { get; }

        bool UVLightEnabled { get; }
        int UVLightFlashDelayInMicrons { get; }
        double UVLightFlashDurationInMicrons { get; }

        bool BackLight1Enabled { get; }
        int BackLight1FlashDelayInMicrons { get; }
        double BackLight1FlashDurationInMicrons { get; }

        bool BackLight2Enabled { get; }
        int BackLight2FlashDelayInMicrons { get; }
        double BackLight2FlashDurationInMicrons { get; }

        int ExposureTimeOffsetInMicrons { get; }
    }
}
