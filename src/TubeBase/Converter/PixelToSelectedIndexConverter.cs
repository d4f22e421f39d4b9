/*
 * Maps odd pixel sizes 3, 5, 7, … to list indexes 1, 2, 3, …, with 0 mapping to 0 in both
 * directions.
 */
using System;

namespace TubeBase.Converter
{
    public class PixelToSelectedIndexConverter : Converter<PixelToSelectedIndexConverter, int, int>
    {
        public override int Convert(int pixel)
        {
            // For example, 7 pixels gives (7-3)/2+1 = 3, and an even 6 truncates to the same index
            // as 5.
            if (pixel == 0) return 0;
            else return (pixel - 3) / 2 + 1;
        }

        public override int ConvertBack(int index)
        {
            // Inverse mapping: index 3 gives (3-1)*2+3 = 7 pixels.
            if (index == 0) return 0;
            else return (index - 1) * 2 + 3;
        }
    }
}
