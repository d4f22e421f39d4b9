// Stand-in for the maker's Native buffer assembly: ExclusiveNativeSnapshootBuffer, a circular line buffer that camera stripes are written into.
namespace Native
{
    /// <summary>
    /// A circular <see cref="ExclusiveNativeBuffer"/> (Height a power of two): row numbers wrap with <see cref="ExclusiveNativeBuffer.CircularRowsMask"/>.
    /// <see cref="ExclusiveNativeBuffer.TopLine"/> is where the current image starts, <see cref="NextLine"/> where the next stripe goes.
    /// </summary>
    public class ExclusiveNativeSnapshootBuffer : ExclusiveNativeBuffer
    {
        public ExclusiveNativeSnapshootBuffer(int aNumber, int aWidth, int aHeight)
            : base(aNumber, aWidth, aHeight, true)
        {
            if (aHeight <= 0 || (aHeight & (aHeight - 1)) != 0)
            {
                throw new System.ArgumentException("The height of a circular buffer must be a power of two.", nameof(aHeight));
            }
        }

        /// <summary>Line (counted without wrapping) where the next stripe is written.</summary>
        public long NextLine { get; set; }

        /// <summary>The row aOffset lines from aLine, wrapped into the buffer.</summary>
        public long ApplyOffset(long aLine, int aOffset)
        {
            return (aLine + aOffset) & CircularRowsMask;
        }

        /// <summary>Moves the top line by aLines (negative: up), wrapping round the buffer.</summary>
        public void Shift(int aLines)
        {
            TopLine = (int)ApplyOffset(TopLine, aLines);
        }
    }
}
