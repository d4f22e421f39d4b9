/*
 * Tests the simulated stepper motor and the real one over camera I2C with no hardware attached.
 * GD.StartParams is replaced for each test, and the snapshot restores shared state in Dispose. The
 * simulator accepts moves but throws for travel, calibration and stop. The real motor converts
 * steps to millimetres, rejects targets outside its travel and turns a failed I2C write into an
 * exception.
 */
using System;
using Xunit;

namespace TubeBase.Tests
{
    public class StepperMotorTests : IDisposable
    {
        private readonly GlobalDataSnapshot globalData = new GlobalDataSnapshot();

        public StepperMotorTests()
        {
            GD.StartParams = new tsStartParams();
        }

        public void Dispose()
        {
            globalData.Dispose();
        }

        /// <summary>A camera opened on the uEye stand-in without initialising it (no camera is attached).</summary>
        private sealed class CameraWithoutDevice : nqEye
        {
            /// <summary>
            /// Passes 0 and true to the nqEye base; the second test uses it as a camera whose I2C
            /// writes fail.
            /// </summary>
            public CameraWithoutDevice() : base(0, true)
            {
            }
        }

        [Fact]
        public void StepperMotorSimulatorTakesMovesOverASimulatedCameraAndHasNoCalibrationOrTravel()
        {
            // 1000 steps at 0.1 mm would give 100 mm, yet the simulator throws for
            // FullDistanceInMM below.
            var simulator = new nqStepperMotorSimulator { FullDistanceInSteps = 1000, ResolutionInMM = 0.1 };

            Assert.True(simulator.CameraProvidingI2C.IsOpen());
            simulator.SetTargetPositionInMM(12.5);
            simulator.Uninitialize();
            Assert.Equal(1000, simulator.FullDistanceInSteps);
            Assert.Throws<NotImplementedException>(() => simulator.FullDistanceInMM);
            Assert.Throws<NotImplementedException>(() => simulator.Calibrate());
            Assert.Throws<NotImplementedException>(() => simulator.Stop());
        }

        [Fact]
        public void StepperMotorMovesWithinItsTravelOverTheCameraI2CAndReportsTheTravelInMillimetres()
        {
            var motor = new nqStepperMotor { CameraProvidingI2C = new nqStepperMotorSimulator().CameraProvidingI2C, FullDistanceInSteps = 1000, ResolutionInMM = 0.1 };

            // 1000 steps times 0.1 mm gives 100 mm, compared to 9 decimal places to allow for
            // floating-point rounding.
            Assert.Equal(100.0, motor.FullDistanceInMM, 9);
            motor.Initialize();
            motor.SetTargetPositionInMM(50.0); // the simulated camera's status reads position = target: reached at the first poll
            // 100.5 mm lies past the 100 mm travel, and the message gives the valid range in
            // millimetres.
            var outside = Assert.Throws<ArgumentOutOfRangeException>(() => motor.SetTargetPositionInMM(100.5));
            Assert.Contains("Valid Range = [0, 100]", outside.Message);

            // a camera whose I2C bus does not answer: the motor reports the failed write
            var unanswered = new nqStepperMotor { CameraProvidingI2C = new CameraWithoutDevice() };
            // Assert.Throws matches the exact type, so the failed write must surface as a plain
            // Exception and not a subclass.
            var error = Assert.Throws<Exception>(() => unanswered.ReversedDirection = true);
            Assert.Equal("StepperMotor.SendReceive: I2C.Write failed.", error.Message);
        }
    }
}
