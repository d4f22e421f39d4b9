/*
 * Finds connected foreground regions (value 0) in a binary image and keeps only those whose
 * bounding box passes the size test. It then fills and inverts the kept set. Each Execute variant
 * scans the source row by row. It flood-fills every unclaimed foreground pixel into the target
 * through its 3x3 neighbourhood, measures the component's bounding box, and erases the component
 * from the target again when ComponentIsTooSmall says so. After the scan, either BinaryFill from
 * Seed or BinaryFillOuter writes into the caller's temporary buffer, and BinaryInvert turns that
 * buffer back into the target. The kernel and the temporary buffer are instance state that all
 * three Execute methods share.
 */
using System;
using System.Collections;
using System.Drawing;

namespace TubeBase.ImageProcessing
 {
   public class BinaryGetSeparatedComponents : BinaryImageTask
    {
      /// <summary>
      /// Scratch image supplied by the caller. Every Execute variant overwrites stride*height bytes
      /// of it, so it must be at least that large. It must also be a different buffer from the
      /// target, or the 255 fill before the final fill task would wipe the component image.
      /// </summary>
      protected IntPtr temporaryImagePointer;
      /// <summary>
      /// Holds one 3x3 neighbourhood at a time and is refilled for every pixel popped during flood
      /// filling, so all calls on the same instance share it.
      /// </summary>
      protected Kernel kernel = new Kernel(3);

      /// <summary>
      /// Only stores the buffer pointer. MinimumExtent starts at 50 and the other settings keep
      /// their defaults, so the OR size test and the Seed fill apply until changed.
      /// </summary>
      public BinaryGetSeparatedComponents(IntPtr temporaryBuffer)
        {
          MinimumExtent=50;
          temporaryImagePointer=temporaryBuffer;
        }

      /// <summary>
      /// Bounding-box side length in pixels that a component must reach. ComponentIsTooSmall
      /// compares with &lt;, so a side exactly equal to it passes.
      /// </summary>
      public int MinimumExtent { get; set; }
      /// <summary>
      /// Chooses how the two sides combine: false drops a component when either side is short, true
      /// drops it only when both are.
      /// </summary>
      public bool IsSizeEvaluationAnd { get; set; }
      /// <summary>
      /// Start point handed to BinaryFill; it is read only when CheckAllBoundaryPixel is false.
      /// </summary>
      public Point Seed { get; set; }
      /// <summary>
      /// When true, the final fill is BinaryFillOuter, which is built from the source pointer
      /// instead of from Seed.
      /// </summary>
      public bool CheckAllBoundaryPixel { get; set; }

      /// <summary>
      /// Reports a source change exactly in the BinaryFillOuter mode, the only path that hands the
      /// source pointer to another task.
      /// </summary>
      public override bool ChangesSourceImage { get { return CheckAllBoundaryPixel; } }

      /// <summary>
      /// The target must have the same stride and height as the source. It is reset to 255 first,
      /// so a 0 in the target means the pixel belongs to a kept component or to the one being
      /// filled.
      /// </summary>
      unsafe public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer,
                                          int stride, int width, int height)
        {
          // stackSearch holds pixels still to expand. stack records a pointer to every target byte
          // set for the current component, so that component can be undone.
          Stack stackSearch = new Stack();
          Stack stack = new Stack();
          int component = 0;
          long dataSize = (long)stride*height;

          // Clearing the target to 255 lets it double as the visited map: a foreground pixel whose
          // target byte is still 255 belongs to no component yet.
          FillImageData(targetImagePointer, 255, dataSize);
          byte* sourceContinuePointer = (byte*)sourceImagePointer;
          byte* targetContinuePointer = (byte*)targetImagePointer;
          // The base pointers move down one row per y, while the continue pointers stay at the
          // image origin for the absolute index arithmetic in the fill.
          byte* sourceBasePointer = sourceContinuePointer;
          byte* targetBasePointer = targetContinuePointer;

          for (int y=0; y < height; y++)
            {
              for (int x=0; x < width; x++)
                {
                  byte* sourcePointer = sourceBasePointer+x;
                  byte* targetPointer = targetBasePointer+x;

                  // A component starts at the first unclaimed foreground pixel in row-major order.
                  // The seed itself is not marked here; it is marked when its own centre entry,
                  // index 4, is processed after the first pop.
                  if (*sourcePointer==0&&*targetPointer==255)
                    {
                      int minY = y, minX = x, maxY = y, maxX = x;
                      component++;
                      stack.Clear();
                      stackSearch.Push(new Point(x, y));
                      while (stackSearch.Count>0)
                        {
                          Point popPoint = (Point)stackSearch.Pop();
                          // Byte offset of the popped pixel from the image start; for example,
                          // (3,2) with stride 640 gives 2*640+3 = 1283.
                          int popIndex = popPoint.Y*stride+popPoint.X;
                          // The loop below reads kernel.Data as the 3x3 neighbourhood of the
                          // popped pixel in row-major order, with index 4 being the pixel itself.
                          kernel.FillBackgroundOnBoundary((IntPtr)(sourceContinuePointer+popIndex), 1,
                                                          popPoint.X, popPoint.Y, stride, width, height);
                          byte[] kernelData = kernel.Data;
                          for (int i = 0; i < kernelData.Length; i++)
                            {
                              // Only entries equal to 0 lead to a neighbour. The index arithmetic
                              // below has no bounds check of its own, so positions outside the
                              // image must not appear as 0 in kernel.Data.
                              if (kernelData[i]==0)
                                {
                                  // Index to offset: i=0 gives (-1,-1), i=4 gives (0,0) and i=8
                                  // gives (1,1).
                                  int offsetX = i%3-1;
                                  int offsetY = i/3-1;
                                  int compareIndex = popIndex+offsetY*stride+offsetX;
                                  byte* compareTargetPointer = targetContinuePointer+compareIndex;
                                  // Marking a pixel before pushing it means it enters stackSearch
                                  // at most once per component, which keeps the fill from cycling.
                                  if (*compareTargetPointer==255)
                                    {
                                      stack.Push((IntPtr)compareTargetPointer);
                                      *compareTargetPointer=0;
                                      Point p = new Point(popPoint.X+offsetX, popPoint.Y+offsetY);
                                      stackSearch.Push(p);
                                      // The bounds grow inclusively around every newly claimed
                                      // pixel.
                                      if (p.X<minX) minX = p.X;
                                      if (p.Y<minY) minY = p.Y;
                                      if (p.X>maxX) maxX = p.X;
                                      if (p.Y>maxY) maxY = p.Y;
                                    }
                                }
                            }
                        }
                      // The +1 turns inclusive maxima into exclusive edges, so a lone pixel at
                      // (5,7) yields a 1x1 box at (5,7).
                      Rectangle boundingBox = Rectangle.FromLTRB(minX, minY, maxX+1, maxY+1);
                      if (ComponentIsTooSmall(boundingBox))
                        {
                          // Restores exactly the bytes this component set, through the recorded
                          // pointers, so components kept earlier are untouched.
                          while (stack.Count>0)
                            {
                              byte* resetPointer = (byte*)(IntPtr)stack.Pop();
                              *resetPointer=255;
                            }
                        }
                    }
                }
              sourceBasePointer+=stride;
              targetBasePointer+=stride;
            }
          // Chooses the final fill by CheckAllBoundaryPixel. The fill reads the component image in
          // the target and writes into the temporary buffer.
          ImageTask fillTask = (!CheckAllBoundaryPixel)
                                  ? (ImageTask)new BinaryFill(Seed) : new BinaryFillOuter(sourceImagePointer);

          BinaryInvert inverter = new BinaryInvert();
          IntPtr temporaryPointer = temporaryImagePointer;
          IntPtr resultPointer = targetImagePointer;
          // The temporary buffer must be all 255 before the fill task writes into it.
          FillImageData(temporaryPointer, 255, dataSize);
          fillTask.Execute(resultPointer, temporaryPointer, stride, width, height);
          // The inversion writes the filled temporary image back over the target, which becomes
          // the method's result.
          inverter.Execute(temporaryPointer, resultPointer, stride, width, height);
        }

      /// <summary>
      /// Repeats the steps of Execute, but it is not an override, so it runs only when called by
      /// name.
      /// </summary>
      unsafe public void Execute2(IntPtr sourceImagePointer, IntPtr targetImagePointer,
                                        int stride, int width, int height)
        {
          Stack stackSearch = new Stack();
          Stack stack = new Stack();
          int component = 0;
          long dataSize = (long)stride*height;

          FillImageData(targetImagePointer, 255, dataSize);
          byte* sourceContinuePointer = (byte*)sourceImagePointer;
          byte* targetContinuePointer = (byte*)targetImagePointer;
          byte* sourceBasePointer = sourceContinuePointer;
          byte* targetBasePointer = targetContinuePointer;

          for (int y=0; y < height; y++)
            {
              for (int x=0; x < width; x++)
                {
                  byte* sourcePointer = sourceBasePointer+x;
                  byte* targetPointer = targetBasePointer+x;

                  if (*sourcePointer==0&&*targetPointer==255)
                    {
                      int minY = y, minX = x, maxY = y, maxX = x;
                      component++;
                      stack.Clear();
                      stackSearch.Push(new Point(x, y));
                      while (stackSearch.Count>0)
                        {
                          Point popPoint = (Point)stackSearch.Pop();
                          int popIndex = popPoint.Y*stride+popPoint.X;
                          kernel.FillBackgroundOnBoundary((IntPtr)(sourceContinuePointer+popIndex), 1,
                                                          popPoint.X, popPoint.Y, stride, width, height);
                          byte[] kernelData = kernel.Data;
                          for (int i = 0; i < kernelData.Length; i++)
                            {
                              if (kernelData[i]==0)
                                {
                                  int offsetX = i%3-1;
                                  int offsetY = i/3-1;
                                  int compareIndex = popIndex+offsetY*stride+offsetX;
                                  byte* compareTargetPointer = targetContinuePointer+compareIndex;
                                  if (*compareTargetPointer==255)
                                    {
                                      stack.Push((IntPtr)compareTargetPointer);
                                      *compareTargetPointer=0;
                                      Point p = new Point(popPoint.X+offsetX, popPoint.Y+offsetY);
                                      stackSearch.Push(p);
                                      if (p.X<minX) minX = p.X;
                                      if (p.Y<minY) minY = p.Y;
                                      if (p.X>maxX) maxX = p.X;
                                      if (p.Y>maxY) maxY = p.Y;
                                    }
                                }
                            }
                        }
                      Rectangle boundingBox = Rectangle.FromLTRB(minX, minY, maxX+1, maxY+1);
                      if (ComponentIsTooSmall(boundingBox))
                        {
                          while (stack.Count>0)
                            {
                              byte* resetPointer = (byte*)(IntPtr)stack.Pop();
                              *resetPointer=255;
                            }
                        }
                    }
                }
              sourceBasePointer+=stride;
              targetBasePointer+=stride;
            }
          ImageTask fillTask = (!CheckAllBoundaryPixel)
                                  ? (ImageTask)new BinaryFill(Seed) : new BinaryFillOuter(sourceImagePointer);

          BinaryInvert inverter = new BinaryInvert();
          IntPtr temporaryPointer = temporaryImagePointer;
          IntPtr resultPointer = targetImagePointer;
          FillImageData(temporaryPointer, 255, dataSize);
          fillTask.Execute(resultPointer, temporaryPointer, stride, width, height);
          inverter.Execute(temporaryPointer, resultPointer, stride, width, height);
        }

      /// <summary>
      /// Works differently from Execute for undoing. It marks each component in the temporary
      /// buffer as well as in the target, then sweeps the bounding box to find and clear those
      /// marks.
      /// </summary>
      unsafe public void Execute1(IntPtr sourceImagePointer, IntPtr targetImagePointer,
                                  int stride, int width, int height)
        {
          Stack stack = new Stack();
          int component = 0;
          long dataSize = (long)stride*height;

          FillImageData(targetImagePointer, 255, dataSize);
          // Here the temporary buffer starts at 255 and serves as a per-component mark layer; only
          // the current component's bytes are 0 in it.
          FillImageData(temporaryImagePointer, 255, dataSize);
          byte* sourceContinuePointer = (byte*)sourceImagePointer;
          byte* targetContinuePointer = (byte*)targetImagePointer;
          byte* temporaryContinuePointer = (byte*)temporaryImagePointer;
          byte* sourceBasePointer = sourceContinuePointer;
          byte* targetBasePointer = targetContinuePointer;

          for (int y=0; y < height; y++)
            {
              for (int x=0; x < width; x++)
                {
                  byte* sourcePointer = sourceBasePointer+x;
                  byte* targetPointer = targetBasePointer+x;

                  if (*sourcePointer==0&&*targetPointer==255)
                    {
                      int minY = y, minX = x, maxY = y, maxX = x;
                      component++;
                      // A single stack serves as the work list, because undoing relies on the
                      // temporary marks instead of recorded pointers.
                      stack.Push(new Point(x, y));
                      while (stack.Count>0)
                        {
                          Point popPoint = (Point)stack.Pop();
                          int popIndex = popPoint.Y*stride+popPoint.X;
                          kernel.FillBackgroundOnBoundary((IntPtr)(sourceContinuePointer+popIndex), 1,
                                                          popPoint.X, popPoint.Y, stride, width, height);
                          byte[] kernelData = kernel.Data;
                          for (int i = 0; i < kernelData.Length; i++)
                            {
                              if (kernelData[i]==0)
                                {
                                  int offsetX = i%3-1;
                                  int offsetY = i/3-1;
                                  int compareIndex = popIndex+offsetY*stride+offsetX;
                                  byte* compareTargetPointer = targetContinuePointer+compareIndex;
                                  byte* compareTemporaryPointer = temporaryContinuePointer+compareIndex;
                                  if (*compareTargetPointer==255)
                                    {
                                      *compareTargetPointer=0;
                                      *compareTemporaryPointer=0;
                                      Point p = new Point(popPoint.X+offsetX, popPoint.Y+offsetY);
                                      stack.Push(p);

                                      if (p.X<minX) minX = p.X;
                                      if (p.Y<minY) minY = p.Y;
                                      if (p.X>maxX) maxX = p.X;
                                      if (p.Y>maxY) maxY = p.Y;
                                    }
                                }
                            }
                        }
                      Rectangle boundingBox = Rectangle.FromLTRB(minX, minY, maxX+1, maxY+1);
                      bool componentIsTooSmall = ComponentIsTooSmall(boundingBox);
                      // Offset of the box's top-left corner; for example, a box at (10,4) with
                      // stride 640 gives 4*640+10 = 2570.
                      int sourceIndex = boundingBox.Top*stride+boundingBox.Left;
                      byte* rowTargetPointer = targetContinuePointer+sourceIndex;
                      byte* rowFillPointer = temporaryContinuePointer+sourceIndex;
                      for (int yo = 0; yo < boundingBox.Height; yo++)
                        {
                          byte* tmpPointer = rowTargetPointer; //Step through inner columns
                          byte* fillPointer = rowFillPointer;
                          int xo = 0;
                          while (xo<boundingBox.Width)
                            {
                              // Other kept components may overlap the box in the target, but only
                              // bytes marked 0 in the temporary buffer are touched, so those
                              // components stay intact. Setting the mark back to 255 readies the
                              // buffer for the next component.
                              if (*fillPointer==0)
                                {
                                  if (componentIsTooSmall)
                                    {
                                      *tmpPointer=255;
                                    }
                                  *fillPointer=255;
                                }
                              xo++;
                              tmpPointer++;
                              fillPointer++;
                            }
                          rowTargetPointer+=stride;
                          rowFillPointer+=stride;
                        }
                    }
                }
              sourceBasePointer+=stride;
              targetBasePointer+=stride;
            }

          ImageTask fillTask = (!CheckAllBoundaryPixel)
                                  ? (ImageTask)new BinaryFill(Seed) : new BinaryFillOuter(sourceImagePointer);

          BinaryInvert inverter = new BinaryInvert();
          IntPtr temporaryPointer = temporaryImagePointer;
          IntPtr resultPointer = targetImagePointer;
          // Every mark lies inside its component's box and was cleared by the sweep, yet the
          // buffer is reset once more before the fill writes into it.
          FillImageData(temporaryPointer, 255, dataSize);
          fillTask.Execute(resultPointer, temporaryPointer, stride, width, height);
          inverter.Execute(temporaryPointer, resultPointer, stride, width, height);
        }

      /// <summary>
      /// Example with MinimumExtent 50: a 60x30 box is too small under the default OR rule because
      /// its height is below 50, but it is kept under the AND rule because its width reaches 50.
      /// </summary>
      private bool ComponentIsTooSmall(Rectangle boundingBox)
        {
          if (!IsSizeEvaluationAnd)
              return boundingBox.Width<MinimumExtent||boundingBox.Height<MinimumExtent;

          return boundingBox.Width<MinimumExtent&&boundingBox.Height<MinimumExtent;
        }
    }
}
