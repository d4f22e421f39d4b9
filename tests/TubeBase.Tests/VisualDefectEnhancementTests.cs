/*
 * Tests the visual defect view enhancement. Small blobs found by nqBlobFilter get a frame drawn
 * into a view buffer, while bigger blobs do not, and a full list can be suppressed by a bigger
 * defect. A defect written into a defect file is also read back as a mask framed around its
 * pixels. The constructor turns the enhancement on with a limit of 5 blobs, a maximum blob size of
 * 3 pixels, and 1-pixel enlargement and thickness.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Native;
using TubeRecorder.DefectFile;
using TubeSpeedAlgorithms;
using Xunit;

namespace TubeBase.Tests
{
    public class VisualDefectEnhancementTests : System.IDisposable
    {
        public VisualDefectEnhancementTests()
        {
            var c = GD.SystemSettings.DefectViewEnhancementConfiguration;
            c.VisualDefectViewEnhancementEnabled = true;
            c.NumberOfBlobsToEnhancePerBlobFilter = 5;
            c.SuppressEnhancementInCaseOfBiggerDefects = false;
            c.EnhancedBlobRectangleEnlargementInPixel = 1;
            c.EnhancedRectangleThicknessInPixel = 1;
            // Against this limit the test expects the 2 x 2 blob to be framed and the 8 x 7 blob
            // not.
            c.MaximumBlobSizeForDefectViewEnhancementInPixel = 3;
        }

        public void Dispose()
        {
            GD.SystemSettings.DefectViewEnhancementConfiguration.VisualDefectViewEnhancementEnabled = false;   // other tests decode defect masks
        }

        [Fact]
        public void SmallDefectBlobs_GetAHighlightFrame_BigOnesDoNot()
        {
            using (var defects = new ExclusiveNativeBuffer(0, 20, 12, false) { ColumnsInUse = 20, RowsInUse = 12 })
            using (var view = new ExclusiveNativeBuffer(1, 20, 12, false) { ColumnsInUse = 20, RowsInUse = 12 })
            {
                defects.Clear();
                view.Clear();
                // Writes 0xFF0000 into two blobs of the 20 x 12 buffer, 4 bytes per pixel: a 2 x 2
                // square at (3, 3) and an 8 x 7 block at (10, 2).
                for (int y = 0; y < 12; y++)
                    for (int x = 0; x < 20; x++)
                        if ((x >= 3 && x < 5 && y >= 3 && y < 5) || (x >= 10 && x < 18 && y >= 2 && y < 9))
                            Marshal.WriteInt32(defects.MemoryPtr, (y * 20 + x) * 4, 0xFF0000);

                var filter = new nqBlobFilter();
                Assert.Equal(2, filter.FindBlobs(defects));
                new nqVisualDefectEnhancement().ApplyDefectViewEnhancement(2, filter, view);

                // Reads one byte per pixel through the view's stride.
                byte At(int x, int y) => Marshal.ReadByte(view.MemoryPtr, y * view.Stride + x);
                // Enlargement 1 puts the frame one pixel outside the 2 x 2 blob, at 2 and 5; the
                // blob's own pixel (3, 3) stays 0, and (9, 1) next to the big blob gets nothing.
                Assert.Equal(255, At(2, 2));
                Assert.Equal(255, At(5, 5));
                Assert.Equal(0, At(3, 3));
                Assert.Equal(0, At(9, 1));

                // with a full list, a bigger defect still suppresses the frames
                GD.SystemSettings.DefectViewEnhancementConfiguration.SuppressEnhancementInCaseOfBiggerDefects = true;
                view.Clear();
                var enhancement = new nqVisualDefectEnhancement();
                // Five small bounds fill the list of NumberOfBlobsToEnhancePerBlobFilter, each
                // returning true; the bigger one then returns false.
                for (int i = 0; i < 5; i++)
                    Assert.True(enhancement.AddBlobBoundsAndCheckIfFurtherBoundsToBeConsidered(new System.Drawing.Rectangle(3, 3, 2, 2)));
                Assert.False(enhancement.AddBlobBoundsAndCheckIfFurtherBoundsToBeConsidered(new System.Drawing.Rectangle(10, 2, 8, 7)));
                enhancement.EnhancedRectanglesToBuffer(view, 255);
                // With suppression on, no frame is drawn, so (2, 2) stays 0.
                Assert.Equal(0, At(2, 2));
            }
        }

        [Fact]
        public void DefectMaskOfARegisteredEntry_FramesTheDefectWhereItsPixelsLand()
        {
            string folder = Path.Combine(Path.GetTempPath(), "DefectEnhancementTest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Unmanaged buffers for the native defect writer, freed in finally.
            IntPtr workingArea = Marshal.AllocHGlobal(4096), runs = Marshal.AllocHGlobal(4), bgr = Marshal.AllocHGlobal(12);
            try
            {
                Marshal.Copy(new short[] { 0, 4 }, 0, runs, 2);   // all 4 pixels of the 2 x 2 box
                using (var reference = new ExclusiveNativeBuffer(0, 12, 8, false))
                using (var writer = new nqDefectFile(32, 4, folder, "defects", 100, nqReferenceEntryPixelFormat.LANE_COUNTER, 1, 12, 8))
                {
                    // A 12 x 8 reference entry is written before the defect entry.
                    writer.BeginReferenceEntry(0, 12, 8, 8, 12);
                    reference.WriteToStream(writer.FileHandle);
                    writer.BeginDefectEntry(1, 2, 1, 0.9, new[] { 1 }, 1);   // registration (2, 1)
                    nqExclusiveNativeBufferFileExtension.WriteSingleDefectToStream(writer.FileHandle.DangerousGetHandle(), workingArea,
                        nqDefectBlobFlags.NQ_DBFLAGS_NONE, 4, 3, 5, 4, 4, 4, 1, runs, bgr);
                    using (var reader = writer.CreateSharedReadOnlyInstance())
                    {
                        Assert.True(reader.GotoAndReadEntry(2, false));
                        using (var mask = reader.CurrentEntry.AsDefectMaskToByteBuffer())
                            for (int y = 0; y < 8; y++)
                                for (int x = 0; x < 12; x++)   // the pixels at (6..7, 4..5) and their frame one pixel around
                                    Assert.Equal(x >= 5 && x <= 8 && y >= 3 && y <= 6 ? 255 : 0, Marshal.ReadByte(mask.MemoryPtr, y * mask.Stride + x));
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(workingArea);
                Marshal.FreeHGlobal(runs);
                Marshal.FreeHGlobal(bgr);
                // Removes the temporary folder together with the defect file.
                Directory.Delete(folder, true);
            }
        }
    }
}
