/*
 * Pixel-to-millimeter converter whose resolution is a settable DistortionMillimeterPerPixel
 * created in the constructor, with Value starting at 0.
 */
namespace TubeBase.Converter
{

    public class DistortionPixelToMillimeterConverter : PixelToMillimeterConverter<DistortionPixelToMillimeterConverter>
    {
        public DistortionPixelToMillimeterConverter()
        {
            this.Resolution = new DistortionMillimeterPerPixel();
        }
    }
}
