/*
 * Defines the contract shared by the hardware stepper motor and its simulator. It covers setup and
 * teardown, calibration of the travel range, stall thresholds, positioning in millimetres with
 * optional cancellation, and stopping.
 */
using System.Threading;

namespace TubeBase
{
    public interface nqIStepperMotor
    {
        nqEye CameraProvidingI2C { get; set; }
        short FullDistanceInSteps { get; set; }
        double FullDistanceInMM { get; }
        double ResolutionInMM { get; set; }
        bool ReversedDirection { get; set; }
        void Initialize();
        void Uninitialize();
        void SetStallDetectionThresholds(bool reversedDirection, byte thresholdsByte);
        void Calibrate();
        void SetTargetPositionInMM(double targetPositionInMM, CancellationToken cancellationToken = default(CancellationToken));
        void Stop(bool hardStop = false);
    }
}
