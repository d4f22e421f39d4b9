/*
 * Supplies a settable millimeter-per-pixel value through the IResolution interface.
 */
namespace TubeBase.Converter
{
    public class DistortionMillimeterPerPixel : IResolution
    {
        public double Value { get; set; }
    }
}
