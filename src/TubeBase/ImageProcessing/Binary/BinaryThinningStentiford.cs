/*
 * Thins foreground regions by repeatedly removing boundary pixels until a whole pass leaves the
 * kept count unchanged. Each pass runs four sub-passes, each with its own scan direction and
 * template choice. A foreground pixel is removed when three sampled neighbourhood values match the
 * template, IsEndPoint is false and GetConnectivityNumber gives Edge. Within a sub-pass all
 * decisions read the source, and afterwards the target is copied back, so both buffers hold the
 * thinned image at the end.
 */
using System;

namespace TubeBase.ImageProcessing
 {
    public class BinaryThinningStentiford : BinaryImageTask
    {
      /// <summary>
      /// Row chosen by iLoop/2; MatchStentiford compares the three sampled kernel values against
      /// it.
      /// </summary>
      private int[][] kernelsStentiford = new int[][]
                                      {
                                          new[] { 255, 0, 0 },
                                          new[] { 0, 0, 255 }
                                      };

      /// <summary>
      /// Row chosen by iLoop &amp; 1; each row names the three kernel positions sampled for the
      /// template test.
      /// </summary>
      protected int[][] indicesStentiford = new int[][]
                                      {
                                          new[] { 1, 4, 7 },
                                          new[] { 3, 4, 5 }
                                      };

      protected Kernel kernel = new Kernel(3);

      public override bool ChangesSourceImage { get { return true; } }

      unsafe public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer,
                                          int stride, int width, int height)
      {
          //wird im loop unten auf 0 gesetzt
          int remainingPixels = int.MaxValue;
          // Starting one below remainingPixels makes the two differ, so the first pass always
          // runs.
          int previousValue = remainingPixels-1;

          CopyImageData(sourceImagePointer, targetImagePointer, stride*height);
          // Stops once two consecutive passes keep the same total; for example, totals of 120, 100
          // and 100 end the loop after the third pass.
          while (remainingPixels!=previousValue)
            {
              previousValue = remainingPixels;
              remainingPixels = 0;
              // Sub-passes by iLoop: 0 scans x and y forward with sample row 0 and template 0; 1
              // scans y backward with sample row 1 and template 0; 2 scans both backward with
              // sample row 0 and template 1; 3 scans x backward with sample row 1 and template 1.
              for (int iLoop = 0; iLoop<4; iLoop++)
                {
                  byte* continueSourcePointer = (byte*)sourceImagePointer;
                  byte* continueTargetPointer = (byte*)targetImagePointer;
                  int lastX = width-1;
                  int lastY = height-1;
                  int firstX = 0;
                  int firstY = 0;
                  int stepX = 1;
                  int stepY = 1;

                  if (iLoop==2 || iLoop == 3)
                    {
                      firstX = lastX; 
                      stepX = -1; 
                    }
                  if (iLoop==1||iLoop==2)
                    {
                      firstY = lastY; 
                      stepY = -1;
                    }

                  int yOffset = 0;
                  // Counting rows with yOffset makes every direction visit exactly height rows;
                  // for example, with height 3 and stepY -1, y runs 2, 1, 0.
                  for (int y = firstY; yOffset < height; y += stepY)
                    {
                      int yLineIncrement = stride*y;
                      int xOffset = 0;
                      for (int x = firstX; xOffset < width; x += stepX)
                        {
                          int lineFullIncrement = yLineIncrement+x;
                          byte* sourcePointer = continueSourcePointer+lineFullIncrement;
                          byte* targetPointer = continueTargetPointer+lineFullIncrement;
                          // Only the source is read, so a removal in this sub-pass does not affect
                          // other pixels until the copy below.
                          if (*sourcePointer==FOREGROUND)
                            {
                              kernel.FillBackgroundOnBoundary((IntPtr)sourcePointer, 1, x, y,
                                                              stride, width, height);
                              if (ThinningStentiford(kernel, (iLoop & 1), iLoop/2) )
                                {
                                  *targetPointer=BACKGROUND;
                                }
                              else
                                {
                                  // Kept pixels are summed over all four sub-passes, and the outer
                                  // loop compares these sums between passes.
                                  remainingPixels++;
                                }
                            }
                          xOffset++;
                        }
                      yOffset++;
                    }
                  // Brings the removals into the source, so the next sub-pass sees them.
                  CopyImageData(targetImagePointer, sourceImagePointer, stride*height);
                }
            }
        }

      /// <summary>
      /// Connectivity Edge means exactly two ring changes around the pixel, so removing it does not
      /// split the neighbours it touches.
      /// </summary>
      private bool ThinningStentiford(Kernel kernel, int dataIndex, int kernelIndex)
        {
          byte[] kernelData = kernel.Data;
          int[] indices = indicesStentiford[dataIndex];
          return (MatchStentiford(kernelData[indices[0]], kernelData[indices[1]], kernelData[indices[2]],
                                  kernelIndex) && !IsEndPoint(kernel)
                  && GetConnectivityNumber(kernel)==ConnectivityNumber.Edge);
        }

      /// <summary>
      /// Requires all three values to equal the template exactly, so any value other than 0 or 255
      /// never matches.
      /// </summary>
      private bool MatchStentiford(byte a, byte b, byte c, int kernelIndex)
        {
          int[] kernel = kernelsStentiford[kernelIndex];
          return (a==kernel[0]&&b==kernel[1]&&c==kernel[2]);
        }
    }
}
