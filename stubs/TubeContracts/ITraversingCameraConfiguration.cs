// Stand-in for the maker's TubeContracts assembly: ITraversingCameraConfiguration, the resolutions and orientation the traversing-camera calibration converts with.
namespace TubeContracts.Configuration
{
    public interface ITraversingCameraConfiguration
    {
        /// <summary>Millimetres per stepper-motor step.</summary>
        double StepperMotorResolution { get; }

        /// <summary>Millimetres per stripe-camera pixel.</summary>
        double StripeCameraResolution { get; }

        /// <summary>The image X axis runs against the stepper axis.</summary>
        bool SwapXPosition { get; }

        /// <summary>Width of the reference image in pixels.</summary>
        int ReferenceImageWidth { get; }
    }
}
