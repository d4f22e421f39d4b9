namespace TubeBase.Converter
{
   
    /// <summary>
    /// Defines the stripe camera resolution
    /// </summary>
    public class StripeCameraMillimeterPerPixel : IResolution
    {
        /// <summary>
        /// The Millimeter per pixel from global datastore
        /// </summary>
        public double Value
        {
            // Read from the settings on every access, so a changed setting applies without
            // recreating this object.
            get { return GD.Settings.CameraResolution_mm; }
        }
    }
}
