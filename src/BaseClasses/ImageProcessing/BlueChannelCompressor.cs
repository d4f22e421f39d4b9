/*
 * Packs the lowest byte, the blue byte of a 32-bit ARGB pixel, from four consecutive pixels into
 * one uint. The first value goes into the lowest byte, so four 8-bit output pixels are written at
 * once.
 */
namespace TubeBase.ImageProcessing
{
    /// <summary>Task-объект для компресии синего канала цвета у RGB-32 изображения</summary>
    public class BlueChannelCompressor : BaseChannelCompressor
    {
        /// <inheritdoc />
        public override unsafe void Compress(uint sourceValue0, uint sourceValue1, uint sourceValue2, uint sourceValue3, uint* targetImagePointer)
        {
            uint rVal = ((sourceValue3 & 0xFFu) << 24);
            rVal |= ((sourceValue2 & 0xFFu) << 16);
            rVal |= ((sourceValue1 & 0xFFu) << 8);
            rVal |= (sourceValue0 & 0xFFu);

            *targetImagePointer = rVal;
        }
    }
}
