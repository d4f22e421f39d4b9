/*
 * Converts pixel counts to millimetres by multiplying by the resolution value, and back by
 * dividing, with optional rounding to an odd pixel count.
 */
using System;

namespace TubeBase.Converter
{
    public abstract class PixelToMillimeterConverter<I> : LinearConverter<I, int, double> where I : new()
    {
        public override IResolution Resolution { get; set; }

        public override double Convert(int pixel)
        {
            // With a resolution of 0.05, 20 pixels gives 1.0 mm.
            return pixel * Resolution.Value;
        }

        /// <summary>
        /// Math.Round rounds halves to the even neighbour, so 2.5 pixels becomes 2 and 3.5 becomes
        /// 4.
        /// </summary>
        public override int ConvertBack(double millimeter)
        {
            return (int)Math.Round(millimeter / Resolution.Value);
        }

        /// <summary>
        /// The quotient is truncated, not rounded, before being made odd: 0.22 mm at 0.05 gives
        /// 4.4, then 4, then 5.
        /// </summary>
        public int ConvertBackNearestOdd(double millimeter)
        {
            return NearestOdd(millimeter / Resolution.Value);
        }
    }
}
