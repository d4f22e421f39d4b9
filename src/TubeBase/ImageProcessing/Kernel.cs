/*
 * Holds a square mask of size×size bytes in one row-major array and fills it from the pixels
 * around a center pointer in image memory. The fill can read the pixels directly, mirror offsets
 * that leave the image, or put a fixed color in cells that fall outside the image or a region.
 * Other methods combine two kernels cell by cell, build a disc shape, compute centroids or export
 * to CSV. CurrentData exposes either an external memory window or a pointer to the kernel's own
 * array. For the own array, the kernel pins it on first use and frees the pin in the finalizer.
 * Static helpers turn sizes into odd values and compute which kernel indices lie inside an image
 * edge.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace TubeBase.ImageProcessing
{
	/// <summary>
	/// Represents a structural element for image processing operations.
	/// The elements are typically two-dimensional shaped mask
	/// </summary>
	public class Kernel
    {
        /// <summary>
        /// Describes a memory window outside the kernel's own array. StartPointer and Stride give
        /// the first byte and the row step. StartX/EndX and StartY/EndY bound the scanned
        /// rectangle, with the end values exclusive, as CheckColorConsideringBoundary uses them.
        /// </summary>
        public struct DataInfo
        {
            public int ImageWidth;
            public int ImageHeight;
            public int Stride;
            public IntPtr StartPointer;
            public int StartX;
            public int StartY;
            public int EndX;
            public int EndY;
        }

        /// <summary>
        /// Edge length in cells. Every index below is x + y * size, so data must hold at least
        /// size*size entries.
        /// </summary>
        private int size;
        private byte[] data;
        /// <summary>
        /// Pins data so CurrentData can return a raw pointer. It is created at most once, lazily,
        /// and released only by the finalizer, so once created the array stays pinned for the
        /// kernel's lifetime.
        /// </summary>
        private GCHandle dataHandle;

        /// <summary>
        /// Frees the pin if CurrentData ever created one; otherwise the array would stay pinned and
        /// could not be moved or collected.
        /// </summary>
        ~Kernel()
        {
            if (dataHandle.IsAllocated)
                dataHandle.Free();
        }

        /// <summary>
        /// Creates a new instance of the <see cref="Kernel"> class,
        /// using the specified size for both width and height.
        /// </summary>
		public Kernel(int size)
		{
			this.size = size;
            // A new kernel starts with every cell at 0.
            this.data = new byte[size * size];
		}

        public Kernel(byte[] data)
        {
            // Size is the truncated square root of the length: a 10-element array gives size 3,
            // and only its first 9 entries are addressed. The caller's array is kept by reference,
            // so writes through the kernel change it.
            this.size = (int)Math.Sqrt(data.Length);
            this.data = data;
        }


        /// <summary>
        /// Returns the raw data of the structuring element
        /// Typically the 0 values express the structure and the 255 (extended) values are ignored.
        /// </summary>
        public byte[] Data
		{
			// Returns the live array, not a copy. The sort-based processors reorder it in place.
			get { return this.data; }
		}

        /// <summary>
        /// When its StartPointer is non-zero, CurrentData returns it instead of the own array.
        /// CheckColorConsideringBoundary(byte) and GetHistogram read only this window.
        /// </summary>
        public DataInfo ExternalData { get; set; }

        public DataInfo CurrentData
        {
            get
            {
                unsafe
                {
                    // Pins only when no external window is set and no pin exists yet, so repeated
                    // reads reuse one handle.
                    if (ExternalData.StartPointer == IntPtr.Zero && !dataHandle.IsAllocated)
                        dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
                    // For the own array only StartPointer and Stride (= size) are filled in; all
                    // other fields stay zero.
                    return ExternalData.StartPointer == IntPtr.Zero
                        ? new DataInfo { StartPointer = dataHandle.AddrOfPinnedObject(), Stride = size }
                        : ExternalData;
                }
            }
        }

        /// <summary>
        /// Returns the size (width and height) of the data.
        /// </summary>
        public int Size
		{
			get
			{
				return this.size;
			}
		}

        /// <summary>
        /// Returns the offset of the radius from the center (== Size / 2).
        /// </summary>
        public int Radius => Size / 2;


        /// <summary>
        /// Returns the value at position x,y.
        /// </summary>
        /// <param name="x">The x position.</param>
        /// <param name="y">The y position.</param>
        /// <returns>The value at the specified position.</returns>
        public byte GetAt(int x, int y)
        {
            // Row-major lookup with no per-axis check: with size 3, (2,1) reads index 5, and (3,0)
            // silently reads cell (0,1).
            return this.data[x + y * this.size];
        }

        /// <summary>
        /// Sets the value at position x,y.
        /// </summary>
        /// <param name="x">The x position.</param>
        /// <param name="y">The y position.</param>
        /// <param name="value">The value to set.</param>
        public void SetAt(int x, int y, byte value)
        {
            this.data[x + y * this.size] = value;
        }

        /// <summary>
        /// Increments the value at position x,y.
        /// If the value is already at it's maximum,
		/// the overflow behavior applies.
        /// </summary>
        /// <param name="x">The x position.</param>
        /// <param name="y">The y position.</param>
        public void IncrementAt(int x, int y)
        {
            // In an unchecked context a byte at 255 wraps to 0.
            this.data[x + y * this.size]++;
        }

        /// <summary>
        /// Decrements the value at position x,y.
        /// If the value is already at it's minimum,
		/// the underflow behavior applies.
        /// </summary>
        /// <param name="x">The x position.</param>
        /// <param name="y">The y position.</param>
        public void DecrementAt(int x, int y)
        {
            // In an unchecked context a byte at 0 wraps to 255.
            this.data[x + y * this.size]--;
        }

        /// <summary>
		/// Fills the kernel with the specified value.
        /// </summary>
        /// <param name="value">The value to fill the kernel with.</param>
        public void Fill(byte value)
        {
            for (int i = 0; i < data.Length; i++)
                data[i] = value;
        }

        #region Loading
        /// <summary>
        /// Copies the window centred on centerPixel. Each cell reads the byte at stride*yOffset +
        /// byteOffset*xOffset, with both offsets running from -Radius to +Radius. byteOffset is the
        /// step between horizontal neighbours: 1 for 8-bit gray, 4 to stay on one channel of 32-bit
        /// pixels. Nothing is bounds-checked, so the whole window must lie inside the image.
        /// Example: size 3, stride 100, byteOffset 4, so the top-left cell reads centerPixel - 104.
        /// </summary>
        public unsafe void FillFromImage(IntPtr centerPixel, int stride, int byteOffset)
        {
            byte[] data = Data;
            int pixelPosition;
            int radius = Radius;
            byte* ptr = (byte*)centerPixel;

            for (int y = 0, yOffset = -radius; y < size; y++, yOffset++)
            {
                for (int x = 0, xOffset = -radius; x < size; x++, xOffset++)
                {
 					pixelPosition = stride * yOffset + byteOffset * xOffset;
                    data[y * size + x] = *(ptr + pixelPosition);
                }
            }
        }

        /// <summary>
        /// Same walk as FillFromImage, but any offset that would land outside the image is negated,
        /// reflecting it through the center. Example: centerY 0 and radius 1, so the row above is
        /// taken from row +1. Each axis is tested on its own, so a corner cell may be reflected in
        /// one or both axes. The reflected offset is not rechecked, so the opposite edge must be at
        /// least Radius away.
        /// </summary>
        public unsafe void FillFromImageMirroredOnBoundary(IntPtr centerPixel, int stride, int byteOffset,
            int centerX, int centerY, int imageWidth, int imageHeight)
        {
            byte[] data = Data;
            int pixelPosition;
            int radius = Radius;
            byte* ptr = (byte*)centerPixel;
            int y_, x_;

            for (int y = 0, yOffset = -radius; y < size; y++, yOffset++)
            {
                y_ = yOffset;
                if (yOffset + centerY < 0 || yOffset + centerY >= imageHeight)
                    y_ = -y_;

                for (int x = 0,  xOffset = -radius; x < size; x++, xOffset++)
                {
                    x_ = xOffset;
                    if (xOffset + centerX < 0 || xOffset + centerX >= imageWidth)
                        x_ = -x_;

                    pixelPosition = stride * y_ + byteOffset * x_;

                    data[y * size + x] = *(ptr + pixelPosition);
                }
            }
        }

        /// <summary>
        /// The Background and Foreground wrappers only choose Constants.Background or
        /// Constants.Foreground as the value for cells outside the image or ROI.
        /// </summary>
        public void FillBackgroundOnBoundary(IntPtr imageCenter, int byteOffset, int centerX, int centerY, int stride,
            int imageWidth, int imageHeight)
        {
            FillColorOnBoundary(imageCenter, byteOffset, centerX, centerY, stride, imageWidth, imageHeight, Constants.Background);
        }

        public void FillBackgroundOnBoundary(IntPtr imageCenter, int byteOffset, int centerX, int centerY, int stride,
            Rectangle roi)
        {
            FillColorOnBoundary(imageCenter, byteOffset, centerX, centerY, stride, roi, Constants.Background);
        }

        public void FillForegroundOnBoundary(IntPtr imageCenter, int byteOffset, int centerX, int centerY, int stride,
            int imageWidth, int imageHeight)
        {
            FillColorOnBoundary(imageCenter, byteOffset, centerX, centerY, stride, imageWidth, imageHeight, Constants.Foreground);
        }

        /// <summary>
        /// Scans the ExternalData window row by row. It reads EndX - StartX consecutive bytes from
        /// the row start, then moves Stride bytes to the next row, and returns true at the first
        /// byte equal to color. An empty window (End not above Start) returns false. StartX and
        /// StartY only set how many steps are taken; the pointer itself is not shifted by them.
        /// </summary>
        public unsafe bool CheckColorConsideringBoundary(byte color)
        {
            int radius = Radius;
            var criteria = ExternalData;
            byte* ptr = (byte*)criteria.StartPointer;

            for (int y = criteria.StartY; y < criteria.EndY; y++)
            {
                var p = ptr;
                for (int x = criteria.StartX; x < criteria.EndX; x++)
                {
                    if (*p == color)
                        return true;
                    ++p;
                }
                ptr += criteria.Stride;
            }
            return false;
        }

        /// <summary>
        /// Searches the image neighbourhood of (centerX, centerY) for color and stops at the first
        /// match. Positions outside 0..imageWidth-1 or 0..imageHeight-1 are skipped. The kernel's
        /// own data is neither read nor changed.
        /// </summary>
        public unsafe bool CheckColorConsideringBoundary(IntPtr imageCenter, int byteOffset, int centerX, int centerY,
            int stride, int imageWidth, int imageHeight, byte color)
        {
            int pixelPosition;
            int radius = Radius;
            byte* ptr = (byte*)imageCenter;
            int x_, y_;

            for (int y = 0, yOffset = -radius; y < size; y++, yOffset++)
            {
                y_ = yOffset;

                for (int x = 0, xOffset = -radius; x < size; x++, xOffset++)
                {
                    x_ = xOffset;

                    // Math.Min tests both lower bounds at once: if either coordinate is negative,
                    // the position is skipped.
                    if (Math.Min(y_ + centerY, x_ + centerX) >= 0 &&
                        y_ + centerY < imageHeight && x_ + centerX < imageWidth)
                    {
                        pixelPosition = stride * y_ + byteOffset * x_;
                        if (ptr[pixelPosition] == color)
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Like FillFromImage, but a cell whose image position falls outside the image gets color
        /// instead of a read, so no memory beyond the image edges is touched. Example: centerX 0
        /// and radius 2, so the two left columns become color.
        /// </summary>
        public unsafe void FillColorOnBoundary(IntPtr imageCenter, int byteOffset, int centerX, int centerY, int stride,
            int imageWidth, int imageHeight, byte color)
        {
            int pixelPosition;
            int radius = Radius;
            byte* ptr = (byte*)imageCenter;
            int y_, x_;

            for (int y = 0, yOffset = -radius; y < size; y++, yOffset++)
            {
                y_ = yOffset;

                for (int x = 0, xOffset = -radius; x < size; x++, xOffset++)
                {
                    x_ = xOffset;

                    if (y_ + centerY < 0 || y_ + centerY >= imageHeight || x_ + centerX < 0 || x_ + centerX >= imageWidth)
                    {
                        data[y * size + x] = color;
                        continue;
                    }

                    pixelPosition = stride * y_ + byteOffset * x_;

                    data[y * size + x] = *(ptr + pixelPosition);
                }
            }
        }

        /// <summary>
        /// ROI variant. A row outside roi.Top..roi.Bottom-1 is set to color in one pass with no
        /// column tests. Within the other rows, columns outside roi.Left..roi.Right-1 get color.
        /// Positions inside the ROI are read directly, so the ROI must lie within the image memory.
        /// </summary>
        public unsafe void FillColorOnBoundary(IntPtr imageCenter, int byteOffset, int centerX, int centerY, int stride,
            Rectangle roi, byte color)
        {
            int pixelPosition;
            int radius = Radius;
            byte* ptr = (byte*)imageCenter;
            int y_, x_;

            for (int y = 0, yOffset = -radius; y < size; y++, yOffset++)
            {
                y_ = yOffset;

                if (y_ + centerY >= roi.Top && y_ + centerY < roi.Bottom)
                {
                    for (int x = 0, xOffset = -radius; x < size; x++, xOffset++)
                    {
                        x_ = xOffset;

                        if (x_ + centerX < roi.Left || x_ + centerX >= roi.Right)
                        {
                            data[y * size + x] = color;
                            continue;
                        }
                        pixelPosition = stride * y_ + byteOffset * x_;

                        data[y * size + x] = *(ptr + pixelPosition);
                    }
                }
                else
                {
                    for (int x = 0; x < size; x++)
                        data[y * size + x] = color;
                }
            }
        }

        /// <summary>
        /// Same body as FillFromImageMirroredOnBoundary; only the parameter order differs
        /// (byteOffset before the center coordinates, stride after them).
        /// </summary>
        public unsafe void FillMirroredOnBoundary(IntPtr imageCenter, int byteOffset, int centerX, int centerY,
            int stride, int imageWidth, int imageHeight)
        {
            int pixelPosition;
            int radius = Radius;
            byte* ptr = (byte*)imageCenter;
            int y_, x_;

            for (int y = 0, yOffset = -radius; y < size; y++, yOffset++)
            {
                y_ = yOffset;

                if (yOffset + centerY < 0 || yOffset + centerY >= imageHeight)
                    y_ = -y_;

                for (int x = 0, xOffset = -radius; x < size; x++, xOffset++)
                {
                    x_ = xOffset;

                    if (xOffset + centerX < 0 || xOffset + centerX >= imageWidth)
                        x_ = -x_;

                    pixelPosition = stride * y_ + byteOffset * x_;

                    data[y * size + x] = *(ptr + pixelPosition);
                }
            }
        }
        #endregion

        /// <summary>
        /// Sets a cell to 255 wherever the other kernel holds 0 and leaves all other cells as they
        /// are. The other kernel's array must be at least as long as this one.
        /// </summary>
        public void Intersect(Kernel intersectionKernel)
		{
			byte[] intersectionData = intersectionKernel.data;

			int j = 0;

            for (int num = data.Length; j < num; j++)
            {
                if (intersectionData[j] == 0)
                {
                    data[j] = 255;
                }
            }
		}

		/// <summary>
		/// Augments the kernel with the specified dilation.
		/// </summary>
		/// <param name="structuringElement">The structuring element to augment with.</param>
		public void Dilate(Kernel structuringElement)
		{
			byte[] structuringElementData = structuringElement.data;

			int j = 0;

            for (int num = data.Length; j < num; j++)
            {
                // Bitwise AND per cell. With 0/255 values a cell ends at 0 when either kernel has
                // 0 there, so the result is the union of their 0 regions. Lengths must match as in
                // Intersect.
                data[j] &= structuringElementData[j];
            }
		}

		/// <summary>
		/// Returns grayValue as soon as a cell holds grayValue where the structuring element is 0,
		/// and inverse if no cell does. Example: data [0,255,255], element [255,0,255], grayValue
		/// 255, so index 1 matches and 255 is returned.
		/// </summary>
		public byte ErodeDilate(Kernel structuringElement, byte grayValue, byte inverse)
		{
            byte[] structuringElementData = structuringElement.Data;

            for (int i = 0; i < data.Length; i++)
            {
                if ((data[i] == grayValue) && (structuringElementData[i] == 0))
                    return grayValue;
            }
			return inverse;
		}

		/// <summary>
		/// Diminishes the kernel with the specified structuring element.
		/// The structuring element strings the kernel and
		/// a shape stays remaining.
        /// Because of the negative shaping effect it
		/// is called erosion.
		/// </summary>
		/// <param name="structuringElement">The structuring element to erode with.</param>
		public void Erode(Kernel structuringElement)
		{
			byte[] structuringElementData = structuringElement.data;

			int j = 0;

            for (int num2 = data.Length; j < num2; j++)
            {
                // Bitwise OR per cell. With 0/255 values a cell stays 0 only where both kernels
                // hold 0, which leaves the overlap of their 0 regions.
                data[j] |= structuringElementData[j];
            }
		}

		/// <summary>
		/// Sets cells within Radius of cell (Radius, Radius) to 0 and all others to 255. Example:
		/// size 5, so corner (0,0) is at √8 ≈ 2.83 &gt; 2 and becomes 255, while (0,2) is exactly 2
		/// away and becomes 0. For even sizes that center cell is not the middle, so the disc is
		/// off-centre.
		/// </summary>
		public void FillCircular()
		{
            double r = Radius;
            double c = r;
            int size = Size;

            byte[] data = Data;

            for (int row = 0; row < size; row++)
            {
                for (int col = 0; col < size; col++)
                {
                    double distance = Math.Sqrt(Math.Pow(c - col, 2) + Math.Pow(c - row, 2));
                    int pos = row * size + col;
                    data[pos] = (byte)(distance > r ? 255 : 0);
                }
            }
		}

        /// <summary>
        /// Writes one line per kernel row, with cells joined by separator. With doFormatNumbers
        /// each value is zero-padded to three digits (7 becomes 007).
        /// </summary>
        public void ToCsvFile(string filename, bool doFormatNumbers = true, string separator = ";")
        {
            var stream = System.IO.File.CreateText(filename);

            int pos;
            for (int i = 0; i < size; ++i)
            {
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                for (int j = 0; j < size; ++j)
                {
                    pos = i * size + j;
                    builder.Append(
                        doFormatNumbers ? string.Format("{0:D3}", data[pos]) : string.Format("{0}", data[pos].ToString()));
                    if (j < size - 1)
                        builder.Append(separator);
                }
                stream.WriteLine(builder);
            }
            stream.Close();
        }

        /// <summary>
        /// Counts the 0 cells and averages their column and row indices. Example: size 3 with zeros
        /// at positions 0 and 8 gives count 2 and averages (1, 1). With no 0 cell, both averages
        /// and the return value are 0.
        /// </summary>
        public int GetCoordinateInfo(out double averageX, out double averageY)
        {
            int sumX, sumY, count;
            sumX = sumY = count = 0;
            for (int pos = 0; pos < data.Length; ++pos)
            {
                if (data[pos] == 0)
                {
                    int x = pos % size;
                    int y = pos / size;
                    sumX += x;
                    sumY += y;
                    ++count;
                }
            }
            averageX = averageY = 0;
            if (count == 0)
                return 0;
            averageX = sumX / (double)count;
            averageY = sumY / (double)count;
            return count;
        }

		/// <summary>
		/// Passes ExternalData's pointer and stride with size×size extents, so ExternalData must be
		/// set; the own array is not used.
		/// </summary>
		public Histogram GetHistogram()
		{
			var h = new Histogram();
            h.Calculate(ExternalData.StartPointer, ExternalData.Stride, size, size);
			return h;
		}

        /// <summary>
        /// Raises the result of ToOddOrZero to at least 1, or to at least 0 when allowZero is set.
        /// Example: -4 gives 1 (or 0 with allowZero), and 6 gives 7.
        /// </summary>
        public static int ToPositiveOddOrMinimum(int number, bool allowZero = false)
        {
            return Math.Max(allowZero ? 0 : 1, ToOddOrZero(number));
        }

        /// <summary>
        /// Clearing the lowest bit and adding 1 keeps odd numbers and moves even numbers one step
        /// away from zero. Negative numbers are handled through their absolute value. Examples: 4
        /// gives 5, 5 gives 5, 0 gives 1, -4 gives -5.
        /// </summary>
        public static int ToOddOrZero(int number)
        {
            return number >= 0
                ? ((number >> 1) << 1) + 1
                : -(((-number >> 1) << 1) + 1);
        }

        /// <summary>
        /// Number of leading kernel cells that fall before image index 0 when the kernel is centred
        /// at center, which is the first usable kernel index. Example: center 1, Radius 3, so
        /// min(0, -2) is -2 and the result is 2.
        /// </summary>
        public int ValidFirstExternalIndex(int center)
        {
            return Math.Abs(Math.Min(0, center - Radius));
        }

        /// <summary>
        /// Exclusive end of the usable kernel range along an axis of length extent. Example: extent
        /// 10, center 8, Radius 3, size 7, so 10 - 1 - 8 - 3 = -2 and the result is 7 - 2 = 5.
        /// </summary>
        public int ValidLastExternalIndex(int center, int extent)
        {
            return size - Math.Abs(Math.Min(0, extent - 1 - center - Radius));
        }
    }
}
