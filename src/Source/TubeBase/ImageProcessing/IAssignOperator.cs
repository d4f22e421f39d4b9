/*
 * Ways of writing a computed pixel value into image memory through a raw pointer. The options are
 * a plain store, a bitwise OR with the existing value, a store that keeps the target's first byte,
 * and a blend with the existing pixel by a transparency factor.
 */
namespace TubeBase.ImageProcessing
{
    public class AssignEqualsByte : IAssignOperator<byte>
    {
        public unsafe void Assign(byte value, void* target)
        {
            *((byte*)target) = value;
        }
    }

    public class AssignOrByte : IAssignOperator<byte>
    {
        /// <summary>
        /// OR only sets bits, so repeated assignments to the same byte accumulate.
        /// </summary>
        public unsafe void Assign(byte value, void* target)
        {
            *((byte*)target) = (byte)(*((byte*)target) | value);
        }
    }

    public class AssignEqualsUint : IAssignOperator<uint>
    {
        public unsafe void Assign(uint value, void* target)
        {
            *((int*)target) = (int)value;
        }
    }

    public class AssignEqualsUintKeepBlue : IAssignOperator<uint>
    {
        public unsafe void Assign(uint value, void* target)
        {
            // Reads the first byte at the target, which on a little-endian machine is the lowest
            // byte of the 32-bit pixel. The result is the upper three bytes of value plus that
            // byte: target 0x11223344 and value 0xAABBCCDD give 0xAABBCC44.
            var t = *((byte*)target);

            *((int*)target) = ((int)(value >> 8) << 8) + t;
        }
    }

    public class AssignOrUint : IAssignOperator<uint>
    {
        public unsafe void Assign(uint value, void* target)
        {
            *((int*)target) = (int)(*((uint*)target) | value);
        }
    }

    public abstract class AssignWithTransparency<T> : IAssignOperator<T>
    {
        private double transparency = 0.5;
        /// <summary>
        /// The Transparency setter keeps this equal to 1 - Transparency; both start at 0.5.
        /// </summary>
        protected double Opaqueness { get; private set; } = 0.5;

        public double Transparency
        {
            get { return this.transparency; }
            set
            {
                this.transparency = value;
                this.Opaqueness = 1 - value;
            }
        }

        public abstract unsafe void Assign(T value, void* target);
    }

    public class AssignWithTransparencyUint : AssignWithTransparency<uint>
    {
        public override unsafe void Assign(uint value, void* target)
        {
            // Alpha is taken unchanged from the new value, while each of the three lower bytes is
            // blended with the matching byte of the old pixel through
            // ImageTask.CalculateOverlayPixel.
            var oldValue = *(uint*)target;

            byte oa = (byte)((value >> 24));
            byte ob = (byte)((value >> 16));
            byte og = (byte)((value >> 8));
            byte or = (byte)((value));

            byte nb = ImageTask.CalculateOverlayPixel(ob, (byte)(oldValue >> 16), this.Opaqueness, this.Transparency);
            byte ng = ImageTask.CalculateOverlayPixel(og, (byte)(oldValue >> 8), this.Opaqueness, this.Transparency);
            byte nr = ImageTask.CalculateOverlayPixel(or, (byte)(oldValue), this.Opaqueness, this.Transparency);

            *((uint*)target) = ((uint)((oa << 24) + (nb << 16) + (ng << 8) + nr));
        }
    }
}
