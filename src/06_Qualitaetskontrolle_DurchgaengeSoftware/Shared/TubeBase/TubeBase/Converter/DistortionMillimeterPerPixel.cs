namespace TubeBase.Converter
{
    public class DistortionMillimeterPerPixel : IResolution
    {
    }
}
