// Stand-in for the maker's TubeContracts assembly: InqEye, the camera contract (the digital outputs it switches over its I2C bus).
namespace TubeContracts.Hardware
{
    public interface InqEye
    {
        InqEyeI2C I2C { get; }
    }
}
