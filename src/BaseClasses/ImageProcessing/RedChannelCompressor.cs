/*
 * Packs bits 16 to 23, the red byte of a 32-bit ARGB pixel, from four consecutive pixels into one
 * uint. The first value goes into the lowest byte.
 */
namespace TubeBase.ImageProcessing
{
    /// <summary>Task-объект для компресии красного канала цвета у RGB-32 изображения</summary>
    public class RedChannelCompressor : BaseChannelCompressor
    {
        /// <inheritdoc />
        public override unsafe void Compress(uint sourceValue0, uint sourceValue1, uint sourceValue2, uint sourceValue3, uint* targetImagePointer)
        {
            uint rVal = ((sourceValue3 >> 16) & 0xFF) << 24;
            rVal|= ((sourceValue2 >> 16 )& 0xFF) << 16;
            rVal |= ((sourceValue1 >> 16) & 0xFF) << 8;
            rVal|=((sourceValue0>>16)&0xFF);

            *targetImagePointer = rVal;
        }
    }
}
