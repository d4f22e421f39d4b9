/*
 * Implements the signal queue configuration by reading the camera stripe height in lines and the
 * defect signal output method from GD's settings on every access.
 */
using TubeContracts.Configuration;
using TubeContracts.Enums;

namespace TubeBase.SystemQueues
{
    public class SignalQueueConfiguration : ISignalQueueConfiguration
    {
        /// <inheritdoc/>
        public int CameraStripeHeightInLines { get => GD.Settings.CameraStripeHeight_lines; }

        /// <inheritdoc/>
        public DefectSignalOutputMethod CurrentDefectSignalOutputMethod { get => GD.SystemSettings.PlacementConfiguration.DefectSignalOutputMethod; }
    }
}
