namespace TubeBase.ImageProcessing
{
    using System;
    using System.Drawing;

    public class MatchingSADGray : MatchingTask
    {
        public MatchingSADGray(int searchWidth, int searchHeight, Rectangle roi, Size targetImageSize, Point targetImageOffset = default(Point))
            : base(searchWidth, searchHeight, roi, targetImageSize, targetImageOffset)
        {
            //base not need to set
        }

        public MatchingSADGray(Rectangle searchArea, Rectangle roi, Size targetImageSize, Point targetImageOffset = default(Point))
            : base(searchArea, roi, targetImageSize, targetImageOffset)
        {
            //base not need to set
        }

        public unsafe override void Execute(IntPtr patternPointer, IntPtr searchPointer, int stride, int width, int height)
        {
            /*
                 - Input Bitmaps and Areas:
                   - f_x,y      pattern image (f_size_x, f_size_y)
                   - f_roi      size of computed patter roi inside of f_x,y
                   - g_x,y      search image (g_size_x, g_size_y)
                   - v_area     size of area where position fits (0, 0, g_size_x, g_size_y)
                   - offset     proposed offset of f in g

                 - Result: (x,y,SAD)
                   - x_y        new offset of f in g
                   - SAD       sum of difference
            */


            Rectangle f_roi = this.Roi.Value;
            Rectangle v_area = this.SearchArea;
            int g_size_x = stride;
            int f_size_x = ImageTask.GetStrideGrayFromWidth(this.TargetImageSize.Width);

            // Worst case: every ROI pixel differs by 255. A 32 x 32 ROI gives 32 * 32 * 255 =
            // 261120.
            long max_sad = f_roi.Width * f_roi.Height * 255;
            // Starting at the worst case means a search area too small for the ROI leaves bestX
            // and bestY at 0 and Quality at 0.
            var min_sad = max_sad;

            // fit f into g
            int x, y;
            int offset_x = 0, offset_y = 0;

            // set target - source pointer fix stuff
            int g_stride = g_size_x - f_roi.Width;
            // After a row of f_roi.Width bytes, these skips move both pointers to the same column
            // of the next row, e.g. stride 640 and width 32 skip 608.
            int f_stride = f_size_x - f_roi.Width;

            byte* g = this.GetSourcePointerGray(patternPointer, g_size_x);

            // Upper bounds are inclusive so the last window ends exactly at Bottom and Right,
            // which are exclusive.
            for (y = v_area.Top; y <= v_area.Bottom - f_roi.Height; ++y)
            {
                for (x = v_area.Left; x <= v_area.Right - f_roi.Width; ++x)
                {
                    // TargetStartLocation returns this field, so it is set for the candidate
                    // before the target pointer is fetched.
                    this.targetStartLocation = new Point(x, y);

                    byte* f = this.GetTargetPointerGray(searchPointer, f_size_x);

                    // from here no more multiplications needed
                    var g_temp = g;
                    var f_temp = f;

                    var sad = 0L;

                    for (int currentRow = 0, currentRowMax = f_roi.Height; currentRow < currentRowMax; ++currentRow)
                    {
                        for (int currentColumn = 0, currentColumnMax = f_roi.Width; currentColumn < currentColumnMax; ++currentColumn)
                        {
                            sad += Math.Abs(*g_temp - *f_temp);
                            ++g_temp;
                            ++f_temp;
                        }

                        g_temp += g_stride;
                        f_temp += f_stride;
                    }

                    // Strict comparison keeps the first minimum in scan order, top row first, then
                    // leftmost.
                    if (sad < min_sad)
                    {
                        offset_x = x;
                        offset_y = y;
                        min_sad = sad;
                    }
                }
            }

            //fill output struct
            this.FillResult(offset_x, offset_y, min_sad, max_sad);

        }
    }
}
