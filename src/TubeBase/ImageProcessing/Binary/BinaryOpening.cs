/*
 * Performs an opening. The inherited erode step writes into the target, that result is copied over
 * the source, and a BinaryDilate with the same kernel size and ROI produces the final target.
 */
using System;

namespace TubeBase.ImageProcessing
 {
   public class BinaryOpening : BinaryErode
    {
      public BinaryOpening() : base() { }
      public BinaryOpening(int kernelSize) : base(kernelSize) { }
      public BinaryOpening(Kernel kernel) : base(kernel) { }

      public override bool ChangesSourceImage { get { return true; } }

      public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer,
                                          int stride, int width, int height)
        {
          base.Execute(sourceImagePointer, targetImagePointer, stride, width, height);
          // This copy is why ChangesSourceImage is true: afterwards the caller's source holds the
          // intermediate image.
          CopyImageData(targetImagePointer, sourceImagePointer, stride*height);
          // Only the size carries over, so a custom kernel given to the constructor is not reused
          // for the dilation.
          BinaryDilate binaryDilate = new BinaryDilate(kernel.Size) {Roi = Roi};
          binaryDilate.Execute(sourceImagePointer, targetImagePointer, stride, width, height);
        }
    }
}
