using System;
using System.Windows;
using Drawing = System.Drawing;
using Window = System.Windows.Window;

namespace TubeBase
{
    /// <summary>
    /// A class that allocates three image buffers at construction (see <see cref="TubeBase.DefectImageBuffers"/>).
    /// The mask (processed) image, the defect image and the reference image all have the width given at construction
    /// and the height given at construction plus the grid buffer height.
    /// </summary>
    public class RewinderImageBuffer : DefectImageBuffers, IDisposable
    {
        public RewinderImageBuffer(int width, int height, int number = 0)
        {
            AllocateBuffers(width, height, number);
        }

        /// <summary>
        /// Frees the currently allocated buffers and allocates buffers with given size.
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public void UpdateSize(int width, int height)
        {
            // The old buffers are disposed before the new ones exist, so the properties are null
            // in between and stay null if allocation throws. The new buffers always get number 0,
            // not the number passed to the constructor.
            FreeBuffers();
            AllocateBuffers(width, height);
        }

     
        /// <summary>
        /// Extra rows added below every image. A height of 1000 gives buffers of 1102 rows.
        /// </summary>
        private const int GridBufferHeight = 102;

        /// <summary>
        /// Allocates buffers in pinned memory with given width and the given height plus the grid buffer height.
        /// </summary>
        /// <param name="aWidth">width of the image buffer</param>
        /// <param name="aHeight">height of the image buffer</param>
        /// <param name="number"></param>
        private void AllocateBuffers(int aWidth, int aHeight, int number = 0)
        {
            int width = aWidth;
            int height = aHeight + GridBufferHeight; //imageBuffer = height of image plus the two grid lines plus the two up/down arrows 
            DefectMaskImageBuffer = AllocateBuffer(width, height, number);
            DefectImageBuffer = AllocateBuffer(width, height, number);
            ReferenceImageBuffer = AllocateBuffer(width, height, number);
        }

        private Native.ExclusiveNativeBuffer AllocateBuffer(int width, int height, int number = 0)
        {
            // The whole allocation, grid rows included, is marked as in use.
            return new Native.ExclusiveNativeBuffer(number, width, height, false)
            {
                ColumnsInUse = width,
                RowsInUse = height
            }; 
        }

        private void FreeBuffers()
        {
            // The null checks let Dispose run twice, or after a failed allocation, without
            // throwing. Resetting to null afterwards makes a second call do nothing.
            DefectMaskImageBuffer?.Dispose();
            DefectImageBuffer?.Dispose();
            ReferenceImageBuffer?.Dispose();
            DefectImageBuffer = null;
            DefectMaskImageBuffer = null;
            ReferenceImageBuffer = null;
        }

        // Implement IDisposable.
        public void Dispose()
        {
            FreeBuffers();
        }
    }
}
