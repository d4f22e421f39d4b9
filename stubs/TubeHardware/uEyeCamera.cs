// Stand-in for the maker's TubeHardware assembly: uEyeCamera, a camera of the camera threads (GD.Vision) with the digital outputs it switches over its I2C bus.
using TubeContracts.Hardware;

namespace TubeHardware
{
    public class uEyeCamera : InqEye
    {
        public InqEyeI2C I2C { get; } = new uEyeCameraI2C();
    }
}
