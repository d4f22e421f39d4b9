using System;

namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// Square kernel of size x size whose element storage has type A.
    /// </summary>
    public abstract class KernelBase<A, S>
    {
        /// <summary>
        /// Size is both width and height, and Radius is size / 2.
        /// </summary>
        protected int size;
        protected A data;


		#region Loading
        public unsafe void FillFromImage(IntPtr centerPixel, int stride, int byteOffset)
        {
            int radius = Radius;

            byte* ptr = (byte*)centerPixel;
            for (int y = 0, yOffset = -radius; y < size; y++, yOffset++)
            {
                for (int x = 0, xOffset = -radius; x < size; x++, xOffset++)
                {
                }
            }
        }
		#endregion

		#region Properties

		/// <summary>
		/// Returns the raw data of the structuring element
		/// Typically the 0 values express the structure and the 255 (extended) values are ignored.
		/// </summary>
		public A Data
		{
			get { return this.data; }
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
		#endregion
    }
}
