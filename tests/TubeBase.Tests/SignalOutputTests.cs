using TubeBase.SignalOutput;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using Xunit;

namespace TubeBase.Tests
{
    public class SignalOutputTests
    {
        private class Config : ISignalQueueConfiguration
        {
            public int CameraStripeHeightInLines { get; set; }
            public DefectSignalOutputMethod CurrentDefectSignalOutputMethod { get; set; }
        }

        [Fact]
        public void DefectContextPicksTheStrategyOfTheConfiguredMethod()
        {
            var config = new Config { CurrentDefectSignalOutputMethod = DefectSignalOutputMethod.DefectSignalRegular };
            var context = new DefectFoundContext(config);
            Assert.Same(DefectFoundRegularIOStrategy.Instance, context.CurrentStrategy);
            Assert.Equal(3, context.GetActualSignalDurationInStripes(3));
            config.CurrentDefectSignalOutputMethod = DefectSignalOutputMethod.DefectSignalFourLanes;
            Assert.Same(DefectFound4LanesIOStrategy.Instance, context.CurrentStrategy);
            config.CurrentDefectSignalOutputMethod = DefectSignalOutputMethod.DefectSignalSixLanes;
            Assert.Same(DefectFound6LanesIOStrategy.Instance, context.CurrentStrategy);
            Assert.Equal(6, context.GetActualSignalDurationInStripes(3));
            Assert.Null(context.CurrentPresetStrategy);
        }
    }
}
