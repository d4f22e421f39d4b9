/*
 * Copies and fills camera stripe images held as 32-bit pixels in native memory. The copy methods
 * lock the destination snapshot buffer, write rows into it as a ring through its row mask, and
 * unlock it afterwards. Two of them hand the copy to nqBaseAlgorithms with stripe geometry read
 * from global settings. The white-balance variant also locks one correction buffer per camera
 * around that call.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using TubeContracts;
using TubeSpeedBaseAlgorithms;
using TubeUtilities;

namespace TubeBase
{
  /// <summary>
  /// Image data copy utilities
  /// </summary>
  public static class nqImaging
  {
    /// <summary>
    /// Paints rows stripe_y_start up to, but not including, stripe_y_end_plus_1 across the full
    /// width. Rows are assumed contiguous with no padding, so the buffer needs at least width × end
    /// ints.
    /// </summary>
    public static void FillStripe(IntPtr aStripeDataPtr, int aStripeWidth, int stripe_y_start, int stripe_y_end_plus_1)
    {
      // Each pixel is one int, so this constant fills all four bytes of every pixel.
      const int fillColor = 0xff00ff;
      long width = aStripeWidth;
      unsafe
      {
        int* stripeData = (int*)aStripeDataPtr.ToPointer();
        for (long y = stripe_y_start; y < stripe_y_end_plus_1; ++y)
        {
          for (long x = 0; x < width; ++x)
          {
            // The index uses long so that width × y cannot overflow int on large buffers.
            long i = (width * y) + x;
            stripeData[i] = fillColor;
          }
        }
      }
    }

    public static void CopyStripeOldForTools(Native.ExclusiveNativeSnapshootBuffer aOutBuffer, long aTopLine, int aStripeWidth, int stripe_y_start, int stripe_y_end_plus_1, IntPtr aInputData)
    {
      aOutBuffer.Lock();
      var width = aStripeWidth;
      unsafe
      {
        // into output buffer
        int* imageDataPtr = (int*)aOutBuffer.MemoryPtr.ToPointer();

        // source
        int* sourceDataPtr = (int*)aInputData.ToPointer();

        int mask = (int)aOutBuffer.CircularRowsMask;
        for (long y = stripe_y_start; y < stripe_y_end_plus_1; ++y)
        {
          // destination
          long foreignY = y - stripe_y_start + aTopLine;
          // The AND wraps the destination row into the ring buffer. With mask 1023, topLine 1020
          // and stripe_y_start 0, row 5 goes to 1025 & 1023 = 1.
          long newY = foreignY & mask;
          for (long x = 0; x < width; ++x)
          {
            // The source is read at its own row y, so the source stripe keeps its absolute row
            // layout while only the destination is shifted.
            long foreignIndex = width * y + x;
            long newIndex = width * newY + x;

            imageDataPtr[newIndex] = sourceDataPtr[foreignIndex];
          }
        }
      }
      aOutBuffer.Unlock();
    }

    public static void CopyStripes(Native.ExclusiveNativeSnapshootBuffer aOutBuffer, int[] aTopLines, IntPtr[] aInputDatas)
    {
      aOutBuffer.Lock();
      nqBaseAlgorithms.CopyStripe(aOutBuffer.MemoryPtr,
        aTopLines,
        (int)aOutBuffer.CircularRowsMask,
        aInputDatas,
        GD.Settings.CameraStripeHeight_lines,
        GD.Settings.StripeWidthPerCamera,
        GD.Settings.CameraIDSequenceForCopyStripe,
        GD.Settings.LeftPaddingsForCopyStripe,
        GD.Settings.StripeWidthNumberOfUsedPixelsArray,
        GD.Production.NumberOfLinesToSkipFromTopDuringCopyStripe);
      aOutBuffer.Unlock();
    }

    /// <summary>
    /// Static arrays reused by every call, indexed by camera ID minus one, which limits camera IDs
    /// to 1–16.
    /// </summary>
    private static readonly IntPtr[] whiteBalanceBuffers_as_IntPtrs = new IntPtr[16];
    private static readonly Native.ExclusiveNativeBuffer[] whiteBalanceBuffers = new Native.ExclusiveNativeBuffer[16];

    public static void CopyStripesWithWhiteBalance(Native.ExclusiveNativeSnapshootBuffer aOutBuffer, int[] aTopLines, IntPtr[] aInputDatas)
    {
      aOutBuffer.Lock();
      var cameraIdSequence = GD.Settings.CameraIDSequenceForCopyStripe;
      for (int j = 0; j < cameraIdSequence.Length; j++)
      {
        int i = cameraIdSequence[j] - 1;
        // Per camera, a production flag selects the shadow buffer or the normal white-balance
        // buffer. The chosen buffer stays locked until the native copy has finished.
        whiteBalanceBuffers[i] = (GD.Production.UseWhiteBalanceShadowBuffer[i]) ? GD.Memory.WhiteBalanceShadowBuffer[i] : GD.Memory.WhiteBalanceBuffer[i];
        whiteBalanceBuffers[i].Lock();
        whiteBalanceBuffers_as_IntPtrs[i] = whiteBalanceBuffers[i].MemoryPtr;
      }
      nqBaseAlgorithms.CopyStripeWithWhiteBalance(aOutBuffer.MemoryPtr,
        aTopLines,
        (int)aOutBuffer.CircularRowsMask,
        aInputDatas,
        GD.Settings.CameraStripeHeight_lines,
        GD.Settings.StripeWidthPerCamera,
        GD.Settings.CameraIDSequenceForCopyStripe,
        GD.Settings.LeftPaddingsForCopyStripe,
        GD.Settings.StripeWidthNumberOfUsedPixelsArray,
        GD.Production.NumberOfLinesToSkipFromTopDuringCopyStripe,
        whiteBalanceBuffers_as_IntPtrs,
        GD.Settings.CameraSensorHeightOfStripeCameras,
        GD.Settings.MirrorUpDown,
        GD.Settings.ScanModeInspectionSetting.GlobalStripeOffset,
        GD.Settings.StripeOffsets);
      aOutBuffer.Unlock();
      // Releases cached entries 0 up to NumberOfStripeCamerasExpected − 1, after the output buffer
      // has been unlocked.
      for (int i = 0; i < GD.Settings.NumberOfStripeCamerasExpected; i++)
      {
        whiteBalanceBuffers[i].Unlock();
      }
    }
  }
}
