/*
 * Base for tasks that read the region of interest of a source image and write it to a target at
 * another place. The target position is the Roi corner shifted by TargetImageOffset, and the line
 * and pixel counts are cut so that writing stays inside TargetImageSize. Every helper here reads
 * Roi.Value, which throws on a null Roi, so Execute has to set Roi and call CheckTargetImageSize
 * before using them. Gray pointers step in bytes and color pointers step in uint pixels, so the
 * stride arguments of the color helpers are counted in pixels.
 */
using System;
using System.Drawing;

namespace TubeBase.ImageProcessing
{
    public abstract class ImageTranslateTask : ImageTask
    {
        #region Properties

        public Point TargetImageOffset { get; set; }

        /// <summary>
        /// With Roi at (5, 5) and an offset of (30, 10), the target starts at (35, 15).
        /// </summary>
        protected virtual Point TargetStartLocation { get { return new Point(Roi.Value.Left + TargetImageOffset.X, Roi.Value.Top + TargetImageOffset.Y); } }

        public Size TargetImageSize { get; set; }

        /// <summary>
        /// With Roi (0, 0, 100, 80), offset (30, 10) and a 120 by 60 target, 50 lines are
        /// processed, and by the next property 90 pixels per line.
        /// </summary>
        protected int NumberOfLinesToProcess { get { return Math.Min(Roi.Value.Height, TargetImageSize.Height - TargetStartLocation.Y); } }

        protected int NumberOfPixelToProcessPerLine { get { return Math.Min(Roi.Value.Width, TargetImageSize.Width - TargetStartLocation.X); } }

        #endregion

        /// <summary>
        /// Color pixels take 4 bytes each, so 90 pixels are 360 bytes.
        /// </summary>
        protected int GetNumberOfBytesToProcessPerLine(bool isGray)
        {
            if (isGray)
            {
                return NumberOfPixelToProcessPerLine;
            }
            return NumberOfPixelToProcessPerLine * 4;
        }

        /// <summary>
        /// Only dimensions that are zero or negative are taken from the source; a target size of
        /// (0, 300) with a 640 by 480 source becomes 640 by 300 and stays stored in
        /// TargetImageSize.
        /// </summary>
        protected void CheckTargetImageSize(int width, int height)
        {
            Size rect = new Size(width, height);

            if (TargetImageSize.Width > 0)
            {
                rect.Width = TargetImageSize.Width;
            }
            if (TargetImageSize.Height > 0)
            {
                rect.Height = TargetImageSize.Height;
            }

            TargetImageSize = rect;
        }

        #region Protected Methods

        protected unsafe void GetStartPointersGray(IntPtr sourceImagePointer, IntPtr targetImagePointer, int strideSrc, int strideDst, out byte* ptrSrc, out byte* ptrDst)
        {
            Rectangle roi = this.Roi.Value;
            // The source start uses the Roi corner alone; the offset applies only to the target.
            ptrSrc = (byte*)sourceImagePointer + roi.X + roi.Y * strideSrc;
            ptrDst = (byte*)targetImagePointer + TargetStartLocation.X + TargetStartLocation.Y * strideDst;
        }

        protected unsafe void GetStartPointersColorToColor(IntPtr sourceImagePointer, IntPtr targetImagePointer, int strideSrc, int strideDst, out uint* ptrSrc, out uint* ptrDst)
        {
            Rectangle roi = this.Roi.Value;
            // Pointer arithmetic on uint* scales by 4 bytes, so both strides here are in pixels.
            ptrSrc = (uint*)sourceImagePointer + roi.X + roi.Y * strideSrc;
            ptrDst = (uint*)targetImagePointer + TargetStartLocation.X + TargetStartLocation.Y * strideDst;
        }

        protected unsafe void GetStartPointersColorToGrayscale(IntPtr sourceImagePointer, IntPtr targetImagePointer, int strideSrc, int strideDst, out uint* ptrSrc, out byte* ptrDst)
        {
            Rectangle roi = this.Roi.Value;
            // The source steps in 4-byte pixels while the target steps in bytes, so strideSrc is
            // in pixels and strideDst in bytes.
            ptrSrc = (uint*)sourceImagePointer + roi.X + roi.Y * strideSrc;
            ptrDst = (byte*)targetImagePointer + TargetStartLocation.X + TargetStartLocation.Y * strideDst;
        }

        protected unsafe void GetStartPointersGrayscaleToColor(IntPtr sourceImagePointer, IntPtr targetImagePointer, int strideSrc, int strideDst, out byte* ptrSrc, out uint* ptrDst)
        {
            Rectangle roi = this.Roi.Value;
            // The source steps in bytes and the target in 4-byte pixels, so strideSrc is in bytes
            // and strideDst in pixels.
            ptrSrc = (byte*)sourceImagePointer + roi.X + roi.Y * strideSrc;
            ptrDst = (uint*)targetImagePointer + TargetStartLocation.X + TargetStartLocation.Y * strideDst;
        }

        protected unsafe byte* GetSourcePointerGray(IntPtr sourceImagePointer, int stride)
        {
            Rectangle roi = this.Roi.Value;
            return (byte*)sourceImagePointer + roi.X + roi.Y * stride;
        }

        protected unsafe byte* GetTargetPointerGray(IntPtr targetImagePointer, int stride)
        {
            return (byte*)targetImagePointer + TargetStartLocation.X + TargetStartLocation.Y * stride;
        }

        protected unsafe uint* GetSourcePointerColor(IntPtr sourceImagePointer, int width)
        {
            Rectangle roi = this.Roi.Value;
            return (uint*)sourceImagePointer + roi.X + roi.Y * width;
        }

        protected unsafe uint* GetTargetPointerColor(IntPtr targetImagePointer, int width)
        {
            return (uint*)targetImagePointer + TargetStartLocation.X + TargetStartLocation.Y * width;
        }

        #endregion
    }
}
