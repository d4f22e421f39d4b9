/*
 * Base class for tasks on binary images where 0 is foreground and 255 is background, collecting
 * helpers that derived tasks call. ErodeDilate copies the source into the target, then rewrites
 * ROI pixels from neighbourhoods read only from the unchanged source. IsEndPoint,
 * IsEndPointAdvanced and GetConnectivityNumber classify the centre of a 3x3 kernel for thinning.
 * FindBackgroundPixelOnBorder and the closest-foreground searches scan fixed image areas, and
 * WriteKernelDataAndPushForegroundPixel supports region growing with an explicit stack. The kernel
 * helpers read Kernel.Data as nine row-major entries with index 4 at the centre.
 */
using System;
using System.Collections;
using System.Drawing;

namespace TubeBase.ImageProcessing
 {
   public abstract class BinaryImageTask : ImageTask
    {
      protected const byte FOREGROUND = 0;
      protected const byte BACKGROUND = 255;

      /// <summary>
      /// Scratch kernel that IsEndPointAdvanced uses as a list of neighbour indices, so all calls
      /// on one instance share it.
      /// </summary>
      protected Kernel foregroundIndices = new Kernel(3);

      protected BinaryImageTask() { }

      public static byte[] KernelFill = new byte[]
                                      {
                                          255, 0, 255,
                                          0, 0, 0,
                                          255, 0, 255
                                      };

      public static byte[] KernelCircle_3 = new byte[]
                                      {
                                          255, 0, 255,
                                          0, 0, 0,
                                          255, 0, 255
                                      };

      public static byte[] KernelCircle_5 = new byte[]
                                      {
                                          255, 255, 0, 255, 255,
                                          255, 0, 0, 0, 255,
                                          0, 0, 0, 0, 0,
                                          255, 0, 0, 0, 255,
                                          255, 255, 0, 255, 255
                                      };

      /// <summary>
      /// The order matters: GetConnectivityNumber casts transitions/2 to this enum, so values 1 to
      /// 4 map to Edge through Crossing. Isolated and Interior are only returned explicitly.
      /// </summary>
      public enum ConnectivityNumber { Isolated, Edge, Connecting, Branching, Crossing, Interior };

      [Flags]
      protected enum NeighborTriple { None=0, Top=1, Right=2, Bottom=4, Left=8 };

      /// <summary>
      /// Reads neighbourhoods from the source and writes only the target, so a pixel set to
      /// grayValue in this pass does not spread further within the same pass.
      /// </summary>
      protected unsafe void ErodeDilate(IntPtr sourceImagePointer, IntPtr targetImagePointer,
                                        int stride, int width, int height, Kernel kernel, byte grayValue)
        {
          ExecutionInfo executionInfo = GetExecutionInfo(stride, width, height, true);

          Rectangle roi = executionInfo.Roi;


          // Through this copy, pixels outside the ROI and pixels that need no change keep their
          // source values.
          CopyImageData(sourceImagePointer, targetImagePointer, stride*height);

          // Each line pointer advances one byte per x starting at roi.Left, so GetStartPointer is
          // expected to address (roi.Left, roi.Top).
          byte* lineSourcePointer = (executionInfo.GetStartPointer((byte*)sourceImagePointer, stride));
          byte* lineTargetPointer = (executionInfo.GetStartPointer((byte*)targetImagePointer, stride));

          for (int y = roi.Top; y<roi.Bottom; y++)
            {
              byte* sourcePointer = lineSourcePointer;
              byte* targetPointer = lineTargetPointer;
              for (int x = roi.Left; x<roi.Right; x++)
                {
                  // Pixels already at grayValue are skipped; any other pixel becomes grayValue
                  // when the kernel check around it succeeds.
                  if (*sourcePointer!=grayValue)
                    {
                      SetKernelInfo(kernel, x, y, stride, width, height, (IntPtr)sourcePointer);
                      if (kernel.CheckColorConsideringBoundary(grayValue))
                        {
                          *targetPointer=grayValue;
                        }
                    }
                  ++sourcePointer;
                  ++targetPointer;
                }
              lineSourcePointer+=stride;
              lineTargetPointer+=stride;
            }
        }

      unsafe private void SetKernelInfo(Kernel kernel, int centerX, int centerY, int stride, int width, int height,
                                        IntPtr centerPointer)
        {
          // With Size 3 the radius is 1; an even size would round down.
          int radius = kernel.Size/2;

          int startX = kernel.ValidFirstExternalIndex(centerX);
          int startY = kernel.ValidFirstExternalIndex(centerY);

          // StartPointer steps back from the centre by the part of the window that is not cut off.
          // If startX and startY are both 0, it lands radius columns left and radius rows above
          // the centre, and each unit they rise moves it one step nearer the centre.
          Kernel.DataInfo info = new Kernel.DataInfo
                                  {
                                    StartX = startX,
                                    StartY = startY,
                                    EndX = kernel.ValidLastExternalIndex(centerX, width),
                                    EndY = kernel.ValidLastExternalIndex(centerY, height),
                                    StartPointer = centerPointer-(radius-startX)-(radius-startY)*stride,
                                    ImageHeight = height,
                                    ImageWidth = width,
                                    Stride = stride
                                  };
          kernel.ExternalData = info;
        }

      /// <summary>
      /// Unlike the overload above, this one overwrites every non-grayValue ROI pixel with whatever
      /// kernel.ErodeDilate returns for the structuring element. inverse is passed to both the
      /// neighbourhood fill and the evaluation.
      /// </summary>
      unsafe protected void ErodeDilate(IntPtr sourceImagePointer, IntPtr targetImagePointer,
                                        int stride, int width, int height, Kernel kernel, Kernel structuringElement,
                                        byte grayValue, byte inverse)
        {
          ExecutionInfo executionInfo = GetExecutionInfo(stride, width, height, true);

          Rectangle roi = executionInfo.Roi;

          CopyImageData(sourceImagePointer, targetImagePointer, stride*height);

          byte* lineSourcePointer = (executionInfo.GetStartPointer((byte*)sourceImagePointer, stride));
          byte* lineTargetPointer = (executionInfo.GetStartPointer((byte*)targetImagePointer, stride));

          for (int y = roi.Top; y<roi.Bottom; y++)
            {
              byte* sourcePointer = lineSourcePointer;
              byte* targetPointer = lineTargetPointer;
              for (int x = roi.Left; x<roi.Right; x++)
                {
                  if (*sourcePointer!=grayValue)
                    {
                      kernel.FillColorOnBoundary((IntPtr)sourcePointer, 1, x, y, stride, width, height, inverse);
                      *targetPointer = kernel.ErodeDilate(structuringElement, grayValue, inverse);
                    }
                  ++sourcePointer;
                  ++targetPointer;
                }
              lineSourcePointer+=stride;
              lineTargetPointer+=stride;
            }
        }

      /// <summary>
      /// Walks the ROI border in four runs: top row left to right, right column top to bottom,
      /// bottom row left to right, then left column top to bottom. It returns the first BACKGROUND
      /// byte in image coordinates, or null when no border byte is 255. If only the bottom-left
      /// corner is background, the third run returns (roi.Left, roi.Bottom-1).
      /// </summary>
      unsafe protected Point? FindBackgroundPixelOnBorder(IntPtr sourceImagePointer,
                                                          int stride, int width, int height)
        {
          ExecutionInfo executionInfo = GetExecutionInfo(stride, width, height, true);
          Rectangle roi = executionInfo.Roi;
          byte* linePointer = executionInfo.GetStartPointer(((byte*)sourceImagePointer), stride);
          byte* pointer = linePointer;
          // Indexing is relative to roi.Left, because linePointer already points at the ROI's left
          // edge, as the last run's *pointer check relies on.
          for (int x = roi.Left; x<roi.Right; x++)
              if (pointer[x-roi.Left]==BACKGROUND)
                  return new Point(x, roi.Top);

          int lastX = roi.Right-1;
          for (int y = roi.Top; y<roi.Bottom; y++)
            {
              if (pointer[lastX-roi.Left]==BACKGROUND)
                  return new Point(lastX, y);
              pointer+=stride;
            }

          int lastY = roi.Bottom-1;
          pointer = linePointer;
          // Moves down lastY-roi.Top rows to the last ROI row.
          pointer+=stride*(lastY-roi.Top);
          for (int x = roi.Left; x<roi.Right; x++)
              if (pointer[x-roi.Left]==BACKGROUND)
                  return new Point(x, lastY);

          pointer = linePointer;
          for (int y = roi.Top; y<roi.Bottom; y++)
            {
              if (*pointer==BACKGROUND)
                  return new Point(roi.Left, y);
              pointer+=stride;
            }
          return null;
        }

      /// <summary>
      /// Counts foreground entries including the centre, so a foreground centre with exactly one
      /// foreground neighbour gives 2 and counts as an end point. A background centre always gives
      /// false.
      /// </summary>
      protected bool IsEndPoint(Kernel kernel)
        {
          byte[] data = kernel.Data;
          int occurences = 0;
          foreach (byte b in data)
              if (b==FOREGROUND) occurences++;
          if (data[4]==FOREGROUND)
              return (occurences==2);
          else
              return false;
        }

      /// <summary>
      /// Treats the centre as an end point when it has one foreground neighbour, or two or three
      /// neighbours that touch as listed below. Counts of zero or above three return false, and the
      /// centre's own value is not checked.
      /// </summary>
      protected bool IsEndPointAdvanced(Kernel kernel)
        {
          //Because of alternating masks the code looks a little complicated
          byte[] data = kernel.Data;
          byte[] indices = foregroundIndices.Data;
          int counterForeground = 0;
          foregroundIndices.Fill(255);

          // Neighbour indices are collected in ascending order, so each listed pair or triple
          // names the smaller index first.
          for (byte i = 0; i<9; i++)
            {
              if (data[i]==FOREGROUND&&i!=4)
                {
                  indices[counterForeground++] = i;
                }
            }
          if (counterForeground==1)
            {
              return true;
            }
          if (counterForeground<2||counterForeground>3)
            {
              return false;
            }
          for (int i = 5; i<8; i++)
            {
              indices[i-1] = indices[i];
            }
          if (counterForeground==2)
            {
              // Each pair is two touching positions; for example, 0 and 1 are top-left and top,
              // and 2 and 5 are top-right and right.
              if ((indices[0]==0&&indices[1]==1)||
                  (indices[0]==2&&indices[1]==5)||
                  (indices[0]==7&&indices[1]==8)||
                  (indices[0]==3&&indices[1]==6)||
                  (indices[0]==1&&indices[1]==2)||
                  (indices[0]==5&&indices[1]==8)||
                  (indices[0]==6&&indices[1]==7)||
                  (indices[0]==0&&indices[1]==3))
                  return true;
            }
          // Each triple is a corner with its two edge neighbours; for example, 1, 2 and 5 are top,
          // top-right and right.
          if ((indices[0]==1&&indices[1]==2&&indices[2]==5)||
              (indices[0]==5&&indices[1]==7&&indices[2]==8)||
              (indices[0]==3&&indices[1]==6&&indices[2]==7)||
              (indices[0]==0&&indices[1]==1&&indices[2]==3))
              return true;

          return false;
        }


      /// <summary>
      /// Snaps both line ends to their closest foreground pixel within allowedDistance. If both
      /// snap to the same pixel, only the end nearer to it keeps it, and the other end goes back to
      /// its original position; on equal distances the first end keeps the snap.
      /// </summary>
      public static void GetClosestForegroundPixelToLine(ref int X1, ref int Y1, ref int X2, ref int Y2,
                                                         int allowedDistance, IntPtr imagePointer,
                                                         int stride, int width, int height)
        {
          Point fromPoint = new Point(X1, Y1);
          Point toPoint = new Point(X2, Y2);
          Point closest1 = GetClosestForegroundPixel(fromPoint, allowedDistance, imagePointer,
                                                     stride, width, height);
          Point closest2 = GetClosestForegroundPixel(toPoint, allowedDistance, imagePointer,
                                                     stride, width, height);
          X1 = closest1.X; Y1 = closest1.Y;
          X2 = closest2.X; Y2 = closest2.Y;
          if (closest1==closest2)
            {
              if (GetEuclideanDistance(closest1, toPoint) < GetEuclideanDistance(closest1, fromPoint))
                {
                  X1 = fromPoint.X; Y1 = fromPoint.Y;
                }
              else
                {
                  X2 = toPoint.X; Y2 = toPoint.Y;
                }
            }
        }

      /// <summary>
      /// Scans the window from GetValidRectangle in row-major order for FOREGROUND pixels. It
      /// returns p unchanged when none qualifies.
      /// </summary>
      unsafe protected static Point GetClosestForegroundPixel(Point p, int allowedDistance, IntPtr imagePointer,
                                                              int stride, int width, int height)
        {
          Point returnValue = p;
          Rectangle validRectangle = GetValidRectangle(p, allowedDistance, new Rectangle(0, 0, width, height));
          // A pixel wins only with a distance below allowedDistance+1. Because the comparison is
          // strict, ties keep the pixel found first in scan order.
          double bestDistance = allowedDistance+1;

          byte* rowPointer = ((byte*)imagePointer)+stride*validRectangle.Top+validRectangle.Left;

          for (int y = validRectangle.Top; y<validRectangle.Bottom; y++)
            {
              byte* pixelPointer = rowPointer;

              for (int x = validRectangle.Left; x<validRectangle.Right; x++)
                {
                  if (*pixelPointer==FOREGROUND)
                    {
                      Point pixelCoordinate = new Point(x, y);
                      double distance = GetEuclideanDistance(p, pixelCoordinate);
                      if (distance<bestDistance)
                        {
                          bestDistance = distance;
                          returnValue = pixelCoordinate;
                        }
                    }
                  pixelPointer++;
                }
              rowPointer+=stride;
            }
          return returnValue;
        }

      /// <summary>
      /// Walks the eight neighbours in a ring starting at index 5, the right neighbour, then 2, 1,
      /// 0, 3, 6, 7 and 8, and counts the places where the ring changes relative to the centre. A
      /// closed ring always changes an even number of times, so halving is exact; two changes give
      /// Edge and eight give Crossing.
      /// </summary>
      protected ConnectivityNumber GetConnectivityNumber(Kernel kernel)
        {
          byte[] data = kernel.Data;
          byte centerValue = data[4];
          int numberOfTransitions = 0;
          numberOfTransitions += CheckConnectivity(centerValue, data[5], data[2]);
          numberOfTransitions += CheckConnectivity(centerValue, data[2], data[1]);
          numberOfTransitions += CheckConnectivity(centerValue, data[1], data[0]);
          numberOfTransitions += CheckConnectivity(centerValue, data[0], data[3]);
          numberOfTransitions += CheckConnectivity(centerValue, data[3], data[6]);
          numberOfTransitions += CheckConnectivity(centerValue, data[6], data[7]);
          numberOfTransitions += CheckConnectivity(centerValue, data[7], data[8]);
          numberOfTransitions += CheckConnectivity(centerValue, data[8], data[5]);
          // No change means all neighbours agree, so the first neighbour alone decides between
          // Interior and Isolated.
          if (numberOfTransitions==0)
            {
              if (data[0]!=BACKGROUND) return ConnectivityNumber.Interior;
              return ConnectivityNumber.Isolated;
            }
          return (ConnectivityNumber)(numberOfTransitions/2);
        }

      /// <summary>
      /// Returns 1 when exactly one of b and c equals a. For example, a=0, b=0, c=255 gives 1, and
      /// b equal to c gives 0.
      /// </summary>
      protected int CheckConnectivity(byte a, byte b, byte c)
        {
          if ((a==b&&a!=c)||(a!=b&&a==c))
              return 1;
          return 0;
        }


      /// <summary>
      /// For every neighbour inside the ROI whose kernel entry is FOREGROUND, writes FOREGROUND
      /// into the image, and pushes the neighbour onto the stack only if it was BACKGROUND before.
      /// Each pixel is therefore queued once, the first time it changes.
      /// </summary>
      unsafe protected void WriteKernelDataAndPushForegroundPixel(Kernel kernel, Stack stack,
                                                                  byte* inputImagePointer,
                                                                  int x, int y, int stride,
                                                                  int width, int height,
                                                                  Rectangle roi)

        {
          int radius = kernel.Radius;
          byte[] kernelData = kernel.Data;

          for (int i = -radius; i<=radius; i++)
            {
              for (int j = -radius; j<=radius; j++)
                {
                  int offsetX = x+j;
                  int offsetY = y+i;
                  if (j==0&&i==0)
                      continue;
                  if (offsetX<roi.Left||offsetX>=roi.Right||offsetY<roi.Top||offsetY>=roi.Bottom)
                      continue;
                  // Maps the offsets to a 3x3 row-major index; for example, i=1 (row below) and
                  // j=-1 (left) give index 7.
                  int kernelIndex = ((i+1)*3+j+1);
                  int imageIndex = offsetY*stride+offsetX;

                  byte b = kernelData[kernelIndex];
                  if (b==FOREGROUND)
                    {
                      byte* pointer = inputImagePointer+imageIndex;
                      if (*pointer==BACKGROUND)
                          stack.Push(new Point(offsetX, offsetY));
                      *pointer=b;
                    }
                }
            }
        }
    }
}
