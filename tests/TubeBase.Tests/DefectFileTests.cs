/*
 * Writes defect files holding a reference entry and defect entries made of pixel blobs, then reads
 * them back through a shared read-only instance. The first test checks the rendered reference
 * image, the defect image and two mask formats. The second round-trips a single blob through a raw
 * file handle into a buffer. The third checks the error from writing to a read-only handle. Blob
 * writing and reading share one unmanaged scratch area. Each instance owns a temp folder and the
 * scratch memory, and frees both in Dispose.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Native;
using TubeInterop;
using TubeRecorder.DefectFile;
using Xunit;

namespace TubeBase.Tests
{
    public class DefectFileTests : IDisposable
    {
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "DefectFileTests_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A scratch area for the native blob writer and reader; it is freed in Dispose.
        /// </summary>
        private readonly IntPtr mWorkingArea = Marshal.AllocHGlobal(4096);

        public DefectFileTests()
        {
            Directory.CreateDirectory(mFolder);
        }

        public void Dispose()
        {
            Marshal.FreeHGlobal(mWorkingArea);
            Directory.Delete(mFolder, true);
        }

        /// <summary>
        /// Reads the 32-bit pixel at (x, y) using the buffer's stride.
        /// </summary>
        private static int Cell(ExclusiveNativeBuffer b, int x, int y) { return Marshal.ReadInt32(b.MemoryPtr, y * b.Stride + x * 4); }

        /// <summary>
        /// Builds the expected pixel from its coordinates: alpha FF, red 0x10 × x, green 0x10 × y
        /// and blue 0x80. For example, Live(2,1) is 0xFF201080. The cast is unchecked because
        /// 0xFF000000 exceeds int.MaxValue. Because alpha is always set, the result is never 0.
        /// </summary>
        private static int Live(int x, int y) { return unchecked((int)0xFF000000) | (0x10 * x) << 16 | (0x10 * y) << 8 | 0x80; }

        /// <summary>Writes a blob: run blocks (skip, length) and the BGR live pixels of its defect pixels.</summary>
        private void WriteBlob(IntPtr aHandle, nqDefectBlobFlags aFlags, int aLeft, int aTop, int aRight, int aBottom, ushort[] aRuns, byte[] aBgr)
        {
            IntPtr runs = Marshal.AllocHGlobal(aRuns.Length * 2);
            IntPtr bgr = Marshal.AllocHGlobal(aBgr.Length);
            // Marshal.Copy has no ushort overload. The runtime allows an ushort[] to be viewed as
            // short[] through object because both have the same size, so the run values are copied
            // unchanged.
            Marshal.Copy((short[])(object)aRuns, 0, runs, aRuns.Length);
            Marshal.Copy(aBgr, 0, bgr, aBgr.Length);
            // The pixel count is the BGR byte count divided by 3, and the run count is the number
            // of (skip, length) pairs.
            nqExclusiveNativeBufferFileExtension.WriteSingleDefectToStream(aHandle, mWorkingArea, aFlags, aLeft, aTop, aRight, aBottom,
                aBgr.Length / 3, aBgr.Length / 3, aRuns.Length / 2, runs, bgr);
            Marshal.FreeHGlobal(runs);
            Marshal.FreeHGlobal(bgr);
        }

        [Fact]
        public void DefectFileEntryRendersReferenceDefectImageAndMasks()
        {
            using (var reference = new ExclusiveNativeBuffer(0, 8, 6, false))
            using (var writer = new nqDefectFile(32, 4, mFolder, "defects", 100, nqReferenceEntryPixelFormat.LANE_COUNTER, 2, 8, 6))
            {
                for (int y = 0; y < 6; y++)
                    for (int x = 0; x < 8; x++)
                        Marshal.WriteInt32(reference.MemoryPtr, y * reference.Stride + x * 4, 0x00102030 + x + 16 * y);
                writer.BeginReferenceEntry(0, 8, 6, 6, 8);
                // The reference data follows its entry header on the same handle, so this order
                // must be kept.
                reference.WriteToStream(writer.FileHandle);
                writer.BeginDefectEntry(1, 1, 0, 0.95, new[] { 2 }, 2);
                IntPtr handle = writer.FileHandle.DangerousGetHandle();
                // head blob: the whole 2x2 box at (1,1); second blob: pixels (0,0) and (1,1) of the 2x2 box at (5,3)
                WriteBlob(handle, nqDefectBlobFlags.NQ_DBFLAGS_IS_HEAD_DEFECT, 1, 1, 2, 2, new ushort[] { 0, 4 },
                    new byte[] { 0x80, 0x10, 0x20, 0x80, 0x10, 0x30, 0x80, 0x20, 0x20, 0x80, 0x20, 0x30 });
                // The runs are walked in row order across the 2 × 2 box. Skipping 0 and taking 1
                // gives box index 0, which is (5,3). Skipping 2 and taking 1 gives index 3, which
                // is (6,4).
                WriteBlob(handle, nqDefectBlobFlags.NQ_DBFLAGS_NONE, 5, 3, 6, 4, new ushort[] { 0, 1, 2, 1 },
                    new byte[] { 0x80, 0x30, 0x60, 0x80, 0x40, 0x70 });

                using (var reader = writer.CreateSharedReadOnlyInstance())
                {
                    // Entries are numbered from 1 in write order; the reference is entry 1.
                    Assert.True(reader.GotoAndReadEntry(2, false));
                    var entry = reader.CurrentEntry;
                    Assert.False(entry.IsReference);
                    Assert.Equal(2u, entry.NumberOfStoredBlobs);

                    using (var image = entry.AsReferenceImageToBuffer())
                    using (var defectImage = entry.AsDefectImageToBuffer())
                    using (var byteMask = entry.AsDefectMaskToByteBuffer())
                    using (var bgraMask = entry.AsDefectMaskToBgraBuffer())
                    {
                        // defect pixels land shifted by the registration (RegX = 1)
                        var defects = new[] { (2, 1, Live(2, 1)), (3, 1, Live(3, 1)), (2, 2, Live(2, 2)), (3, 2, Live(3, 2)), (6, 3, Live(6, 3)), (7, 4, Live(7, 4)) };
                        for (int y = 0; y < 6; y++)
                        {
                            for (int x = 0; x < 8; x++)
                            {
                                // Array.Find returns a default tuple with Item3 0 when there is no
                                // hit. Live never yields 0, so 0 means "no defect".
                                var hit = Array.Find(defects, d => d.Item1 == x && d.Item2 == y);
                                Assert.Equal(0x00102030 + x + 16 * y, Cell(image, x, y));
                                Assert.Equal(hit.Item3 != 0 ? hit.Item3 : 0x00102030 + x + 16 * y, Cell(defectImage, x, y));
                                // The byte mask is 0 off-defect. Head-blob pixels, which land at x
                                // 2..3, are 254; the other blob's pixels are 255.
                                Assert.Equal(hit.Item3 == 0 ? 0 : x < 4 ? 254 : 255, Marshal.ReadByte(byteMask.MemoryPtr, y * byteMask.Stride + x));
                                // The BGRA mask gives every defect pixel one fixed value, whether
                                // or not it belongs to the head blob.
                                Assert.Equal(hit.Item3 == 0 ? 0 : unchecked((int)0xFFFF0000), Cell(bgraMask, x, y));
                            }
                        }
                    }
                }
            }

            // a reference narrower than its buffer is written and read back row by row
            using (var reference = new ExclusiveNativeBuffer(0, 8, 2, false) { ColumnsInUse = 5, RowsInUse = 2 })
            using (var writer = new nqDefectFile(32, 4, mFolder, "narrow", 100, nqReferenceEntryPixelFormat.LANE_COUNTER, 2, 8, 2))
            {
                for (int i = 0; i < 16; i++)
                    Marshal.WriteInt32(reference.MemoryPtr, i * 4, i);
                writer.BeginReferenceEntry(0, 8, 2, 2, 5);
                reference.WriteToStream(writer.FileHandle);
                using (var reader = writer.CreateSharedReadOnlyInstance())
                {
                    Assert.True(reader.GotoAndReadEntry(1, false));
                    using (var image = reader.CurrentEntry.AsReferenceImageToBuffer())
                    using (var entry = reader.CurrentEntry.AsReferenceEntryToBuffer())
                    {
                        // Row 1 starts at int 8, so column 4 holds 12. Both readers return it at
                        // the same position.
                        Assert.Equal(12, Cell(image, 4, 1));
                        Assert.Equal(12, Cell(entry, 4, 1));
                    }
                }
            }
        }

        [Fact]
        public void SingleDefectIsReadBackFromAFileHandleIntoABuffer()
        {
            string path = Path.Combine(mFolder, "blob.bin");
            int handle = Kernel32.OpenFile(path, out _, Kernel32.OpenFileStyle.Create | Kernel32.OpenFileStyle.ReadWrite);
            // The box is 3 × 2 at (40,30). Skipping 1 and taking 2 marks box pixels (1,0) and
            // (2,0).
            WriteBlob(new IntPtr(handle), nqDefectBlobFlags.NQ_DBFLAGS_NONE, 40, 30, 42, 31, new ushort[] { 1, 2 }, new byte[] { 0x80, 0x00, 0x10, 0x80, 0x00, 0x20 });
            // The handle is rewound so the read starts at the blob just written.
            Kernel32.SetFilePointerEx(new IntPtr(handle), 0, out _, Kernel32.MoveMethod.FILE_BEGIN);

            using (var buffer = new ExclusiveNativeBuffer(0, 4, 4, false))
            {
                buffer.ReadSingleDefectFromStream(handle, mWorkingArea, true, true);
                Kernel32.CloseHandle(new IntPtr(handle));

                // The buffer is sized to the blob's box and holds it in box-local coordinates, not
                // at (40,30). Non-defect pixels read 0.
                Assert.Equal(3, buffer.ColumnsInUse);
                Assert.Equal(2, buffer.RowsInUse);
                Assert.Equal(0, Cell(buffer, 0, 0));
                Assert.Equal(Live(1, 0), Cell(buffer, 1, 0));
                Assert.Equal(Live(2, 0), Cell(buffer, 2, 0));
                Assert.Equal(0, Cell(buffer, 0, 1));
            }
        }

        [Fact]
        public void WritingABufferToAReadOnlyHandleReportsTheSystemError()
        {
            string path = Path.Combine(mFolder, "readonly.bin");
            File.WriteAllBytes(path, new byte[0]);
            using (var buffer = new ExclusiveNativeBuffer(0, 2, 2, false))
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                // A plain Exception is expected, with the system's error text in its message.
                var error = Assert.Throws<Exception>(() => buffer.WriteToStream(stream.SafeFileHandle));
                Assert.Contains("Bad file descriptor", error.Message);
            }
        }
    }
}
