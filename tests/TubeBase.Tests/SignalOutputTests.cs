/*
 * Checks how defect and final-stop signals reach the camera outputs. Each test installs new
 * settings and a new vision object, then reads four output flags from the master camera's I2C
 * object. Those flags are driven either through the production signal queues or directly through
 * the strategies that a context selects. The constructor replaces shared GD members, and Dispose
 * puts back the earlier vision object before disposing the snapshot. Queue inserts an entry at a
 * line position, and Process is then called with rising camera lines to see when an output sets
 * and resets.
 */
using System;
using TubeBase.SignalOutput;
using TubeBase.SystemQueues;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeHardware;
using Xunit;

namespace TubeBase.Tests
{
    public class SignalOutputTests : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so the snapshot is taken before any
        /// GD member is replaced.
        /// </summary>
        private readonly GlobalDataSnapshot globalData = new GlobalDataSnapshot();
        /// <summary>
        /// Read in the initialiser, so it holds the vision object from before this test; Dispose
        /// assigns it back.
        /// </summary>
        private readonly IuEyeThreadClass vision = GD.Vision;
        private readonly uEyeCameraI2C outputs;

        public SignalOutputTests()
        {
            GD.SystemSettings = new nqSystemSettings();
            GD.Production = null;
            GD.Vision = new uEyeThreadClass(GD.SystemSettings.TraversingCameraExpected);
            // The cast gives access to the output flags that the tests read through Outputs.
            outputs = (uEyeCameraI2C)GD.Vision.MasterCamera.I2C;
        }

        public void Dispose()
        {
            GD.Vision = vision;
            globalData.Dispose();
        }

        /// <summary>
        /// The method stays settable after the context is built, and the first test expects the
        /// context to follow each change on every CurrentStrategy access.
        /// </summary>
        private class Config : ISignalQueueConfiguration
        {
            public int CameraStripeHeightInLines { get; set; }
            public DefectSignalOutputMethod CurrentDefectSignalOutputMethod { get; set; }
        }

        /// The defect, slow-down, final stop and inspection active outputs, in this order.
        private bool[] Outputs()
        {
            return new[] { outputs.DefectIO, outputs.SlowDownIO, outputs.FinalStopIO, outputs.InspectionActiveIO };
        }

        private static void Queue(nqSignalQueue aQueue, long aLine)
        {
            var entry = new nqSignalEntry { SignalPosition = aLine };
            aQueue.OrderedInsertWithTolerance(ref entry, 1);
        }

        [Fact]
        public void DefectContextPicksTheStrategyOfTheConfiguredMethod()
        {
            var config = new Config { CurrentDefectSignalOutputMethod = DefectSignalOutputMethod.DefectSignalRegular };
            var context = new DefectFoundContext(config);
            Assert.Same(DefectFoundRegularIOStrategy.Instance, context.CurrentStrategy);
            // With the regular method a duration of 3 stripes stays 3, while six lanes doubles it
            // to 6 below.
            Assert.Equal(3, context.GetActualSignalDurationInStripes(3));
            config.CurrentDefectSignalOutputMethod = DefectSignalOutputMethod.DefectSignalFourLanes;
            Assert.Same(DefectFound4LanesIOStrategy.Instance, context.CurrentStrategy);
            config.CurrentDefectSignalOutputMethod = DefectSignalOutputMethod.DefectSignalSixLanes;
            Assert.Same(DefectFound6LanesIOStrategy.Instance, context.CurrentStrategy);
            Assert.Equal(6, context.GetActualSignalDurationInStripes(3));
            // Defect contexts are expected to have no preset strategy, unlike the final stop
            // context used in the next test.
            Assert.Null(context.CurrentPresetStrategy);
        }

        [Fact]
        public void QueuedDefectAndFinalStopSwitchTheCameraOutputsAtTheirLines()
        {
            var production = GD.Production;
            Queue(production.qDefects, 1000);
            production.qDefects.Process(out _, 1000, 2, true);
            Assert.False(outputs.DefectIO);
            production.qDefects.Process(out _, 1001, 2, true);
            Assert.True(outputs.DefectIO);
            production.qDefects.Process(out _, 1100, 2, true);
            Assert.True(outputs.DefectIO);
            production.qDefects.Process(out _, 1200, 2, true);
            Assert.False(outputs.DefectIO);

            // a final stop sets slow-down too; slow-down is not reset while another final stop is queued
            Queue(production.qFinalStop, 2000);
            production.qFinalStop.Process(out _, 2001, 1, true);
            // Defect off, slow-down and final stop on, inspection active off.
            Assert.Equal(new[] { false, true, true, false }, Outputs());
            Queue(production.qFinalStop, 9000);
            production.qFinalStop.Process(out _, 2100, 1, true);
            Assert.False(outputs.FinalStopIO);
            // ResetIO on the final stop preset strategy returns true but keeps slow-down on while
            // qFinalStop holds an entry; once the queue is cleared the same call turns it off.
            var slowDown = new FinalStopContext().CurrentPresetStrategy;
            Assert.True(slowDown.ResetIO(true));
            Assert.True(outputs.SlowDownIO);
            production.qFinalStop.Clear();
            slowDown.ResetIO(true);
            Assert.False(outputs.SlowDownIO);
        }

        [Fact]
        public void FourAndSixLaneStrategiesSwitchTheOutputsOfTheirLanes()
        {
            // The test expects this context to take its method from GD.SystemSettings, so changing
            // the placement configuration afterwards switches the strategy.
            var context = new DefectFoundContext(new SignalQueueConfiguration());
            GD.SystemSettings.PlacementConfiguration.DefectSignalOutputMethod = DefectSignalOutputMethod.DefectSignalFourLanes;
            // Bits 0 and 2 of 0b0101 land on the first and third outputs, defect and final stop.
            context.CurrentStrategy.SetIO(0b0101);
            Assert.Equal(new[] { true, false, true, false }, Outputs());
            Assert.True(context.CurrentStrategy.ResetIO(true));
            Assert.Equal(new[] { false, false, false, false }, Outputs());

            // six lanes: lanes 0-2 with inspection active set, then on the switch lanes 3-5 with it reset
            GD.SystemSettings.PlacementConfiguration.DefectSignalOutputMethod = DefectSignalOutputMethod.DefectSignalSixLanes;
            context.CurrentStrategy.SetIO(0b101010);
            // Bits 0 to 2 of 0b101010 are 0, 1, 0, so only slow-down is on, with inspection active
            // set.
            Assert.Equal(new[] { false, true, false, true }, Outputs());
            context.CurrentStrategy.SwitchIO(0b101010);
            // Bits 3 to 5 are 1, 0, 1, which gives defect and final stop, with inspection active
            // now reset.
            Assert.Equal(new[] { true, false, true, false }, Outputs());
        }
    }
}
