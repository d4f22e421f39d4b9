/*
 * Pixel-to-millimetre converter for the stripe camera, whose resolution is read from
 * CameraResolution_mm in GD.Settings on every conversion.
 */
using TubeContracts.Configuration;

namespace TubeBase.Converter
{
    public class StripeCameraPixelToMillimeterConverter : PixelToMillimeterConverter<StripeCameraPixelToMillimeterConverter>
    {
        public StripeCameraPixelToMillimeterConverter()
        {
            Resolution = new StripeCameraPixelPerMillimeter();
        }
    }

    public class StripeCameraPixelPerMillimeter : IResolution
    {
        /// <summary>
        /// Read on each access rather than cached, so a changed setting takes effect without
        /// rebuilding the converter.
        /// </summary>
        public double Value => GD.Settings.CameraResolution_mm;
    }
}
