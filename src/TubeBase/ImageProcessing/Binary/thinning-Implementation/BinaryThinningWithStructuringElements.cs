/*
 * Thins foreground regions with eight 3x3 templates until a whole pass leaves the kept count
 * unchanged. In each pass every template is applied in turn over the whole image, and a foreground
 * pixel whose neighbourhood matches the template is set to background. Decisions read only the
 * source, and the target is copied back after each template, so the next template sees the
 * removals and both buffers end up thinned.
 */
using System;

namespace TubeBase.ImageProcessing
 {
   public class BinaryThinningWithStructuringElements : BinaryImageTask
    {
      /// <summary>
      /// Eight templates in row-major order. An entry of 2 matches any value, and every other entry
      /// must equal the kernel byte exactly.
      /// </summary>
      protected int[][] structuringElements = new int[][]
                                      {
                                          new[] { 255, 255, 255, 2, 0, 2, 0, 0, 0 },
                                          new[] { 2, 255, 255, 0, 0, 255, 0, 0, 2 },
                                          new[] { 0, 2, 255, 0, 0, 255, 0, 2, 255 },
                                          new[] { 0, 0, 2, 0, 0, 255, 2, 255, 255 },
                                          new[] { 0, 0, 0, 2, 0, 2, 255, 255, 255 },
                                          new[] { 2, 0, 0, 255, 0, 0, 255, 255, 2 },
                                          new[] { 255, 2, 0, 255, 0, 0, 255, 2, 0 },
                                          new[] { 255, 255, 2, 255, 0, 0, 2, 0, 0 }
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
          // Stops once two consecutive passes keep the same total of foreground pixels summed over
          // all eight templates.
          while (remainingPixels!=previousValue)
            {
              previousValue = remainingPixels;
              remainingPixels = 0;

              // Templates are applied in array order, so changing their order can change which
              // pixels are removed first.
              for (int iInner = 0; iInner<structuringElements.Length; iInner++)
                {
                  byte* continueSourcePointer = (byte*)sourceImagePointer;
                  byte* continueTargetPointer = (byte*)targetImagePointer;

                  for (int y = 0; y<height; y++)
                    {
                      for (int x = 0; x<width; x++)
                        {
                          byte* sourcePointer = continueSourcePointer+x;
                          byte* targetPointer = continueTargetPointer+x;
                          // Only foreground pixels are tested, and the test reads the source,
                          // which still holds the state from before this template.
                          if (*sourcePointer==FOREGROUND)
                            {
                              kernel.FillBackgroundOnBoundary((IntPtr)sourcePointer, 1, x, y,
                                                              stride, width, height);
                              if (ThinningWithStructuringElements(kernel, iInner))
                                {
                                  *targetPointer=BACKGROUND;
                                }
                              else
                                {
                                  // Counts the pixels kept under this template toward the pass
                                  // total.
                                  remainingPixels++;
                                }
                            }
                        }
                      //Increment
                      continueSourcePointer+=stride;
                      continueTargetPointer+=stride;
                    }
                  // Brings this template's removals into the source before the next template runs.
                  CopyImageData(targetImagePointer, sourceImagePointer, stride*height);
                }
            }
        }

      /// <summary>
      /// Returns false at the first mismatch. For example, a template with 2 at index 3 ignores
      /// that position entirely.
      /// </summary>
      protected bool ThinningWithStructuringElements(Kernel kernel, int kernelIndex)
        {
          byte[] kernelData = kernel.Data;
          int[] structuringElement = structuringElements[kernelIndex];
          for (int i = 0; i<9; i++)
              if (structuringElement[i]!=2&&structuringElement[i]!=kernelData[i])
                  return false;
          return true;
        }
    }
}
