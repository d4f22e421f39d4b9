/*
 * Stands in for the stepper motor when no hardware is present, exposing a simulated camera as its
 * I2C provider. SetTargetPositionInMM and Uninitialize return at once without doing anything.
 * Calibrate, Initialize, Stop and SetStallDetectionThresholds throw NotImplementedException, and
 * so does reading FullDistanceInMM.
 */
using System;
using System.Threading;

namespace TubeBase
{
    public class nqStepperMotorSimulator : nqIStepperMotor
    {
        private nqEye _eyeSim = nqEye.CreateCamera(-1, false, true);
        
        #region IStepperMotor Members
        public void Calibrate()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The setter discards the value, so the simulated camera is always returned.
        /// </summary>
        public nqEye CameraProvidingI2C { get { return _eyeSim; } set { } }
        
        public double FullDistanceInMM { get { throw new NotImplementedException(); } }

        /// <summary>
        /// These are stored only, and nothing in this class reads them back.
        /// </summary>
        public short FullDistanceInSteps { get; set; }

        public void Initialize()
        {
            throw new NotImplementedException();
        }

        public double ResolutionInMM { get; set; }
        
        public bool ReversedDirection { get; set; }
        
        public void SetStallDetectionThresholds(bool reversedDirection, byte thresholdsByte)
        {
            throw new NotImplementedException();
        }

        public void SetTargetPositionInMM(double targetPositionInMM, CancellationToken cancellationToken = default(CancellationToken))
        {
        }

        public void Stop(bool hardStop = false)
        {
            throw new NotImplementedException();
        }

        public void Uninitialize()
        {
        }

        #endregion IStepperMotor Members
    }
}
