/*
 * Inverts a binary image over the ROI. Bytes equal to FOREGROUND (0) become BACKGROUND (255), and
 * every other value becomes 0, so gray values end up as foreground. A zero target pointer makes it
 * invert the source in place.
 */
using System;
 
namespace TubeBase.ImageProcessing
 {
    public class BinaryInvert : BinaryImageTask
    {
      unsafe public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer,
                                          int stride, int width, int height)
        {
          ExecutionInfo executionInfo = GetExecutionInfo(stride, width, height, true);

          var roi = executionInfo.Roi;
          byte* lineSourcePointer = executionInfo.GetLinePointer((byte*)sourceImagePointer, stride);
          byte* lineTargetPointer = (targetImagePointer==IntPtr.Zero)
                                                       ? lineSourcePointer
                                                       : executionInfo.GetLinePointer((byte*)targetImagePointer, stride);

          for (int y = roi.Top; y<roi.Bottom; y++)
            {
              // Rows are indexed with absolute x, so GetLinePointer is expected to return the
              // start of row roi.Top, not its ROI column.
              for (int x = roi.Left; x<roi.Right; x++)
                lineTargetPointer[x] = (lineSourcePointer[x]==FOREGROUND) ? BACKGROUND : FOREGROUND;
              lineSourcePointer+=stride;
              lineTargetPointer+=stride;
            }
        }
    }
}
