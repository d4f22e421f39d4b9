namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// This provides a collection of useful constants for Connected component labeling algorithm
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Forground color of an image
        /// </summary>
        public const int Foreground = 0;

        /// <summary>
        /// Background value of an image
        /// </summary>
        public const int Background = 255;

        /// <summary>
        /// Either ignore this image or its background color is undefined
        /// </summary>
        public const int Ignore = 2;

        /// <summary>
        /// Last class is background if you want to use this constant
        /// (old, has a different background/foreground meaning) </summary>
        public const uint BackgroundMask = 0xffffffff;
    }
}
