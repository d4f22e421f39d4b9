/*
 * An image task that overwrites each 32-bit pixel inside the region of interest with one ARGB
 * color, writing in place into the source buffer.
 */
namespace TubeBase.ImageProcessing
{
    using System.Drawing;

    public class ColorFill : ImageTask
    {
        public Color FillColor { get; set; } = Color.White;

        public unsafe override void Execute(System.IntPtr sourceImagePointer, System.IntPtr targetImagePointer, int stride, int width, int height)
        {
            var executionInfo = this.GetExecutionInfo(stride, width, height, false);
            var roi = executionInfo.Roi;
            // ToArgb packs alpha, red, green and blue from the high byte to the low byte, so White
            // becomes 0xFFFFFFFF.
            uint color = (uint)this.FillColor.ToArgb();
            {
                // Each row step advances by width 32-bit pixels, so rows are taken to be exactly
                // width pixels long.
                uint* offset = (uint*)executionInfo.GetStartPointer((int*)sourceImagePointer, width);
                {
                    uint* current;
                    for (int y = roi.Top; y < roi.Bottom; y++)
                    {
                        current = offset;

                        for (int x = roi.Left; x < roi.Right; x++)
                        {
                            *current = color;
                            ++current;
                        }

                        offset += width;
                    }
                }
            }
        }
    }
}
