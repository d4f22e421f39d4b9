
namespace TubeBase
{
    public class nqSystemSettingSnapshotRecording
    {
        #region Snapshot recording


        /// <summary>
        /// This field initializer reads nqDirectory.pathSnapshot each time an instance is created.
        /// SnapshotImageFileFormat has no initializer and starts as null.
        /// </summary>
        public string SnapshotDestination = nqDirectory.pathSnapshot;

        /// <summary>
        /// Returns or sets the image format used for saving the snapshot.
        /// The string should be one of the ImageFormat format constants of class System.Drawing.Imaging::ImageFormat.
        /// </summary>
        public string SnapshotImageFileFormat;

        /// <summary>
        /// Returns or sets a value indicating whether taking snapshots during inspection is
        /// turned on ({@code true}) or off ({@code false}).
        /// </summary>
        public bool SnapshotRecordingActivated;

        /// <summary>
        /// Returns or sets the gap between the last taken image and the next snapshot in millimeters.
        /// </summary>
        public double SnapshotMinimumDistance = 100000;
        #endregion

    }
}
