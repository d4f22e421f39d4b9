/*
 * Drives a stepper motor controller over the I2C bus of a camera, turning millimetre targets into
 * signed 16-bit step positions. Every instruction goes through SendReceive, which serializes bus
 * access under a lock and throws on bus failure. Status reads return 8 bytes that the private
 * helpers decode. Calibrate runs the motor into each limit with stall detection, derives the
 * usable span and re-zeroes 256 steps in from one end. Motion calls block by polling status every
 * 500 ms until the target is reached or a stall is seen, or until 10 s pass.
 */
using System;
using System.Threading;

namespace TubeBase
{
    /// <summary>
    /// Summary description for StepperMotor.
    /// </summary>
    public class nqStepperMotor : nqIStepperMotor
    {
        #region Constants

        private const int I2C_ADDRESS_WRITE = 0xc0;
        private const int I2C_ADDRESS_READ = 0xc1;

        /// <summary>
        /// These instruction bytes are sent unchanged by SendReceive. Each motor-param and
        /// stall-param pair differs only at index 5, and ReversedDirection chooses between them.
        /// </summary>
        private static readonly byte[] INSTRUCTION_GET_FULL_STATUS_1 = new byte[] { 0x81 };
        private static readonly byte[] INSTRUCTION_GET_FULL_STATUS_2 = new byte[] { 0xFC };
        private static readonly byte[] INSTRUCTION_SOFT_STOP = new byte[] { 0x8F };
        private static readonly byte[] INSTRUCTION_HARD_STOP = new byte[] { 0x85 };
        private static readonly byte[] INSTRUCTION_SET_MOTOR_PARAM = new byte[] { 0x89, 0xFF, 0xFF, 0xF0, 0x81, 0x00, 0x00, 0xAE };
        private static readonly byte[] INSTRUCTION_SET_MOTOR_PARAM_REVERSED_DIRECTION = new byte[] { 0x89, 0xFF, 0xFF, 0xF0, 0x81, 0x10, 0x00, 0xAE };
        /// <summary>
        /// Not readonly because SetStallDetectionThresholds overwrites index 6. Being static, the
        /// change applies to every instance.
        /// </summary>
        private static byte[] INSTRUCTION_SET_STALL_PARAM = new byte[] { 0x96, 0xFF, 0xFF, 0xF0, 0x81, 0x02, 0x10, 0xEC };
        private static byte[] INSTRUCTION_SET_STALL_PARAM_REVERSED_DIRECTION = new byte[] { 0x96, 0xFF, 0xFF, 0xF0, 0x81, 0x12, 0x10, 0xEC };
        private static readonly byte[] INSTRUCTION_RESET_POSITION = new byte[] { 0x86 };
        private static readonly TimeSpan POLLING_TIMEOUT_TIMESPAN = new TimeSpan(0, 0, 10);
        /// <summary>
        /// WaitForPosition and WaitForStall sleep this long before each status read and give up
        /// after POLLING_TIMEOUT_TIMESPAN.
        /// </summary>
        private const int POLLING_INTERVAL = 500; // [ms]
        private const int POLLING_TIMEOUT = 10000; // [ms]
        /// <summary>
        /// This wait follows each successful write and each successful read, so one status read
        /// spends at least 50 ms asleep.
        /// </summary>
        private const int WAIT_TIME_AFTER_SENDING_INSTRUCTION = 25; // [ms]

        /// <summary>
        /// These bits are tested in status 1 byte 4 by GetStepLoss and in status 2 byte 7 by
        /// GetStalled.
        /// </summary>
        private const Byte STEP_LOSS_FLAG = 0x40;
        private const Byte ABS_STALL_FLAG = 0x80;
        /// <summary>
        /// Margin kept between the usable range and each limit found by Calibrate.
        /// </summary>
        private const short SAFETY_DISTANCE_IN_STEPS_FROM_LIMITS = 256;

        #endregion Constants

        #region Constructors

        #endregion Constructors

        #region Fields
        private object lockObject = new object();
        /// <summary>
        /// These point at the static arrays rather than at copies, so threshold changes made by
        /// SetStallDetectionThresholds are sent by the next FindLimit.
        /// </summary>
        private byte[] instructionSetMotorParam = INSTRUCTION_SET_MOTOR_PARAM;
        private byte[] instructionSetStallParam = INSTRUCTION_SET_STALL_PARAM;
        private bool reversedDirection = false;

        #endregion Fields

        #region Properties
        public nqEye CameraProvidingI2C { get; set; }
        public short FullDistanceInSteps { get; set; }
        public double ResolutionInMM { get; set; }
        /// <summary>
        /// Derived on each read. With ResolutionInMM 0.01 and 9488 steps it is 94.88 mm, and it
        /// stays 0 until both values are set.
        /// </summary>
        public double FullDistanceInMM { get { return FullDistanceInSteps * ResolutionInMM; } }
        public bool ReversedDirection
        {
            get { return reversedDirection; }
            set
            {
                reversedDirection = value;
                if (reversedDirection)
                {
                    instructionSetMotorParam = INSTRUCTION_SET_MOTOR_PARAM_REVERSED_DIRECTION;
                    instructionSetStallParam = INSTRUCTION_SET_STALL_PARAM_REVERSED_DIRECTION;
                }
                else
                {
                    instructionSetMotorParam = INSTRUCTION_SET_MOTOR_PARAM;
                    instructionSetStallParam = INSTRUCTION_SET_STALL_PARAM;
                }
                // The new direction is sent to the controller immediately, so this setter performs
                // bus I/O, needs CameraProvidingI2C set and can throw like SendReceive.
                SendReceive(instructionSetMotorParam);
            }
        }
        #endregion Properties

        public void Initialize()
        {
            // Both status blocks are read before configuring. Per the note in WaitForStall,
            // reading status 1 clears a latched stall bit.
            GetFullStatus(true);
            GetFullStatus(false);
            SendReceive(instructionSetMotorParam);
            // Makes the current location step 0, so initializing anywhere else shifts the whole
            // 0..FullDistanceInSteps range.
            SendReceive(INSTRUCTION_RESET_POSITION);
        }

        public void Uninitialize()
        {
            // Returns to step 0 and waits up to the 10 s polling limit. It returns without error
            // if the position is not reached.
            SetTargetPositionInSteps(0);
            WaitForPosition();
        }

        /// <summary>
        /// The parameter picks which array to patch, not the ReversedDirection property. Nothing is
        /// sent until FindLimit runs.
        /// </summary>
        public void SetStallDetectionThresholds(bool reversedDirection, byte thresholdsByte)
        {
            if (reversedDirection)
            {
                INSTRUCTION_SET_STALL_PARAM_REVERSED_DIRECTION[6] = thresholdsByte;
            }
            else
            {
                INSTRUCTION_SET_STALL_PARAM[6] = thresholdsByte;
            }
        }

        public void Calibrate()
        {
            // FindLimit(false) drives toward Int16.MaxValue until a stall. FindLimit(true) then
            // zeroes there and drives toward Int16.MinValue, so the actual position ends at minus
            // the span.
            FindLimit(false);
            FindLimit(true);
            // Example: a span of 10000 steps leaves the position at -10000, giving 10000 - 512 =
            // 9488 usable steps. Convert.ToInt16 throws OverflowException if the result leaves the
            // short range.
            FullDistanceInSteps = Convert.ToInt16(-GetActualPositionInSteps() - 2 * SAFETY_DISTANCE_IN_STEPS_FROM_LIMITS);
            SendReceive(INSTRUCTION_RESET_POSITION);
            // The position is zeroed at this limit, the motor moves 256 steps in, and Initialize
            // then resets that point to step 0. This leaves 256 steps of margin at both ends of
            // 0..FullDistanceInSteps.
            SetTargetPositionInSteps(SAFETY_DISTANCE_IN_STEPS_FROM_LIMITS);
            WaitForPosition();
            Initialize();
        }

        public void SetTargetPositionInMM(double targetPositionInMM, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The range is inclusive at both ends, and values outside it throw before any motion.
            if (targetPositionInMM < 0.0 || targetPositionInMM > FullDistanceInMM)
            {
                throw new ArgumentOutOfRangeException("targetPositionInMM", string.Format("StepperMotor.SetTargetPositionInMM: targetPositionInMM = {0}; Valid Range = [{1}, {2}]", targetPositionInMM, 0.0, FullDistanceInMM));
            }
            // The ratio equals dividing by ResolutionInMM. For example, 50 mm on a 94.88 mm span
            // of 9488 steps gives step 5000. The cast drops fractional steps toward zero.
            SetTargetPositionInSteps((short)((targetPositionInMM / FullDistanceInMM) * FullDistanceInSteps));
            // Cancellation or timeout only ends the wait; no stop instruction is sent.
            WaitForPosition(cancellationToken);
        }

        public void Stop(bool hardStop = false)
        {
            SendReceive(hardStop ? INSTRUCTION_HARD_STOP : INSTRUCTION_SOFT_STOP);
            WaitForPosition();
        }

        private byte[] GetFullStatus(bool status1)
        {
            // Always reads 8 bytes, and the decoders index into this array.
            return SendReceive(status1 ? INSTRUCTION_GET_FULL_STATUS_1 : INSTRUCTION_GET_FULL_STATUS_2, 8);
        }

        private bool GetStepLoss()
        {
            byte[] returnValues = GetFullStatus(true);
            return (returnValues[4] & STEP_LOSS_FLAG) == STEP_LOSS_FLAG;
        }

        private bool GetStalled()
        {
            byte[] returnValues = GetFullStatus(false);
            return (returnValues[7] & ABS_STALL_FLAG) == ABS_STALL_FLAG;
        }

        private void FindLimit(bool leftLimit)
        {
            SendReceive(INSTRUCTION_RESET_POSITION); // Set left limit to zero.
            SendReceive(instructionSetStallParam);
            // Targets the end of the short range in the chosen direction. WaitForStall returns on
            // the first stall or after 10 s, and a timeout is not reported.
            SetTargetPositionInSteps(leftLimit ? Int16.MinValue : Int16.MaxValue);
            WaitForStall();
            // Restores the normal motor parameters after the stall-detection settings used for the
            // search.
            SendReceive(instructionSetMotorParam);
        }
        private void GetPositionsInSteps(out short actualPosition, out short targetPosition)
        {
            byte[] returnValues = GetFullStatus(false);
            // The controller sends each position high byte first, and the swap puts it in
            // little-endian order for BitConverter. For example, 0x01 at [1] and 0x00 at [2] give
            // 0x0100 = 256.
            byte[] actualPositionBytes = new byte[] { returnValues[2], returnValues[1] };
            byte[] targetPositionBytes = new byte[] { returnValues[4], returnValues[3] };
            actualPosition = BitConverter.ToInt16(actualPositionBytes, 0);
            targetPosition = BitConverter.ToInt16(targetPositionBytes, 0);
        }
        private short GetActualPositionInSteps()
        {
            short actualPositionInSteps, targetPositionInSteps;
            GetPositionsInSteps(out actualPositionInSteps, out targetPositionInSteps);
            return actualPositionInSteps;
        }
        private void SetTargetPositionInSteps(short targetPositionInSteps)
        {
            byte[] targetPositionBytes = BitConverter.GetBytes(targetPositionInSteps);
            // The position goes high byte at index 3 and low byte at index 4. On a little-endian
            // machine, step 256 gives 0x01 then 0x00.
            byte[] instruction = new byte[] { 0x8B, 0xFF, 0xFF, 0x00, 0x00 };
            instruction[3] = targetPositionBytes[1];
            instruction[4] = targetPositionBytes[0];
            SendReceive(instruction);
        }

        private void WaitForStall()
        {
            bool stalled = false;
            DateTime startTime = DateTime.UtcNow;
            while (!stalled && (DateTime.UtcNow - startTime < POLLING_TIMEOUT_TIMESPAN))
            {
                Thread.Sleep(POLLING_INTERVAL);
                stalled = GetStalled();
            }
            // Need to clear the ABS_STALL status bit read from GetFullStatus1, reading it again will reset the ABS_STALL status bit.
            GetFullStatus(true);
        }

        private void WaitForPosition(CancellationToken cancellationToken = default(CancellationToken))
        {
            bool positionReached = false;
            DateTime startTime = DateTime.UtcNow;
            // The loop ends when actual equals target, on cancellation, or after 10 s, each
            // without an exception. Callers therefore cannot tell a reached target from a timeout.
            while (!positionReached && !cancellationToken.IsCancellationRequested && (DateTime.UtcNow - startTime < POLLING_TIMEOUT_TIMESPAN))
            {
                Thread.Sleep(POLLING_INTERVAL);
                short actualPosition;
                short targetPosition;
                GetPositionsInSteps(out actualPosition, out targetPosition);
                positionReached = actualPosition == targetPosition;
            }
        }
        private byte[] SendReceive(byte[] instruction, byte numberOfBytesToReceive = 0)
        {
            string error = null;
            byte[] values = null;
            // The lock keeps one write-read exchange per instance on the bus at a time.
            lock (lockObject)
            {
                int returnValue = CameraProvidingI2C.WriteI2C(I2C_ADDRESS_WRITE, 0x20000000, instruction);
                // Any return code other than ErrorMessages.IS_SUCCESS becomes an Exception, thrown
                // only after the lock is released.
                if (returnValue == ErrorMessages.IS_SUCCESS)
                {
                    Thread.Sleep(WAIT_TIME_AFTER_SENDING_INSTRUCTION);
                    // With the default 0 nothing is read and null is returned.
                    if (numberOfBytesToReceive > 0)
                    {
                        values = new byte[numberOfBytesToReceive];
                        returnValue = CameraProvidingI2C.ReadI2C(I2C_ADDRESS_READ, 0x20000000, ref values);
                        if (returnValue == ErrorMessages.IS_SUCCESS)
                        {
                            Thread.Sleep(WAIT_TIME_AFTER_SENDING_INSTRUCTION);
                        }
                        else
                        {
                            error = "StepperMotor.SendReceive: I2C.Read failed.";
                        }
                    }
                }
                else
                {
                    error = "StepperMotor.SendReceive: I2C.Write failed.";
                }
            }
            if (error != null)
            {
                throw new Exception(error);
            }
            return values;
        }
    }
}
