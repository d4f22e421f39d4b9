namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// This interface is for RGB images. Object which implements these interface help us to extract a particulat channel information from an RGB image
    /// </summary>
    public interface IColorChannelCompressor 
    {
        /// <summary>
        /// This method extracts a particual channel of rgb image
        /// </summary>
        /// <param name="sourceValue0">Byte B</param>
        /// <param name="sourceValue1">Byte G</param>
        /// <param name="sourceValue2">Byte of R</param>
        /// <param name="sourceValue3">Byte of A</param>
        unsafe void Compress(uint sourceValue0, uint sourceValue1, uint sourceValue2, uint sourceValue3, uint* targetImagePointer);
        /// <summary>
        /// This method extracts a particular channel of an rgb image
        /// </summary>
        unsafe void Compress( uint* sourceImagePointer , uint* targetImagePointer );
        /// <summary>
        /// Some rgb images are stored in Byte order of "B","G","R","A", whereas others are stored in 
        /// byte order of "R","G","B","A"
        /// </summary>
        bool ByteOrderInverse  { get; set; }
    }
}
