/*
 * Performs an opening with a structuring element. The inherited step writes into the target, that
 * result is copied over the source, and a BinaryDilateSE with the same structuring element, kernel
 * size and ROI produces the final target.
 */
using System;

namespace TubeBase.ImageProcessing
 {
   public class BinaryOpeningSE : BinaryErodeSE
    {
      public BinaryOpeningSE(Kernel structuringElement) : base(structuringElement) { }
      public BinaryOpeningSE(Kernel structuringElement, int kernelSize) : base(structuringElement, kernelSize) { }
      public BinaryOpeningSE(Kernel structuringElement, Kernel kernel) : base(structuringElement, kernel) { }

      public override bool ChangesSourceImage { get { return true; } }

      public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer,
                                          int stride, int width, int height)
        {
          base.Execute(sourceImagePointer, targetImagePointer, stride, width, height);
          // This copy is why ChangesSourceImage is true: afterwards the caller's source holds the
          // intermediate image.
          CopyImageData(targetImagePointer, sourceImagePointer, stride*height);
          // The dilation receives the kernel's size only, so it builds its own kernel rather than
          // sharing this one.
          BinaryDilateSE binaryDilate = new BinaryDilateSE(structuringElement, kernel.Size) { Roi = Roi };
          binaryDilate.Execute(sourceImagePointer, targetImagePointer, stride, width, height);
        }
    }
}
