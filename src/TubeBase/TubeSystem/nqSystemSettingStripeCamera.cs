namespace TubeBase
{
    /// <summary>
    /// Stripe camera settings kept as public fields. No value is checked when it is set.
    /// </summary>
    public class nqSystemSettingStripeCamera
    {
        #region Stripe camera

        /// <summary>
        /// Returns or sets the camera H-shift (adjust position to image center) in pixels.
        /// </summary>
        public int CameraHShift = 8;

        /// <summary>
        /// Returns or sets the camera V-shift in lines.
        /// </summary>
        public int CameraVShift = 6;

        /// <summary>
        /// Returns or sets the number of lines to include on the bottom of the visible area when
        /// calculating the AOI. Uneven values will be increased to even values by adding one line.
        /// </summary>
        public int HiddenCameraAoiExtensionBottom = 1;

        /// <summary>
        /// Returns or sets the timeout for retrying connecting to the camera, in milliseconds.
        /// </summary>
        public int ReconnectTimeout_ms = 20000;
        #endregion
    }
}
