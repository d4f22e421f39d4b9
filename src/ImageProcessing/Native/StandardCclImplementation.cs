/*
 * Labels the 8-connected components of pixels whose source byte is 0, writing labels 1..n as ints
 * into the target and returning n. The target has to be prefilled with -1, because only -1 counts
 * as unlabelled. Each new seed is flood-filled through an explicit stack, and each point's 3x3
 * neighbourhood is read through the shared kernel.
 */
using System;
using System.Collections;
using System.Drawing;

namespace TubeBase.ImageProcessing
{
    public class StandardCclImplementation : IConnectedComponentLabeling
    {
        /// <summary>
        /// Refilled for every popped point and shared by all Execute calls on this instance.
        /// </summary>
        protected Kernel kernel = new Kernel(3);

        public int Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height, ref int strideApplied)
        {
            Stack stack = new Stack();
            int counter = 0;
            // Target rows are width ints apart, unlike source rows, which are stride bytes apart.
            strideApplied = width;
            unsafe
            {
                byte* sourcePer = (byte*)sourceImagePointer;
                int* targetPer = (int*)targetImagePointer;
                byte* sourceHor = sourcePer;
                int* targetHor = targetPer;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        byte* srcPoint = sourceHor + x;
                        int* targetPoint = targetHor + x;
                        // Starts a new component only at an unlabelled 0 pixel; -1 elsewhere is
                        // ignored.
                        if (*srcPoint == 0 && *targetPoint == -1)
                        {
                            *targetPoint = ++counter;
                            stack.Push(new Point(x, y));
                            while (stack.Count > 0)
                            {
                                Point p = (Point)stack.Pop();
                                int pStride = p.Y * stride + p.X;
                                int pWidth = p.Y * width + p.X;
                                // kernel.Data holds the neighbourhood row by row: diffX is i%3-1
                                // and diffY is i/3-1, so i=5 is (+1,0). Neighbour indices are not
                                // bounds-checked, so only in-image positions may show up as 0.
                                kernel.FillBackgroundOnBoundary((IntPtr)(sourcePer + pStride), 1, p.X, p.Y, stride, width, height);
                                byte[] data = kernel.Data;
                                for (int i = 0; i < data.Length; i++)
                                {
                                    if (data[i] == 0)
                                    {
                                        int diffX = i % 3 - 1;
                                        int diffY = i / 3 - 1;
                                        int neighbourWidth = pWidth + diffY * width + diffX;
                                        // Labelling on push, not on pop, means each pixel enters
                                        // the stack at most once; the centre (i=4) is already
                                        // labelled and is skipped.
                                        if (targetPer[neighbourWidth] == -1)
                                        {
                                            targetPer[neighbourWidth] = counter;
                                            stack.Push(new Point(p.X + diffX, p.Y + diffY));
                                        }

                                    }
                                }
                            }
                        }
                    }
                    // The two images advance by their own pitches: source by stride bytes, target
                    // by width ints.
                    sourceHor += stride;
                    targetHor += width;
                }
            }
            return counter;
        }
    }
}
