/*
 * Tests the native-buffer helpers nqUtilities, nqMorph and nqCalc on small colour buffers whose
 * pixels encode their row and column. Each test object makes its own temporary folder and a
 * GlobalDataSnapshot, and Dispose disposes the snapshot and deletes the folder; tests that set
 * stripe cameras or GD settings do so while the snapshot exists. Write and Read copy whole buffers
 * of ints in row-major order, and Rgb gives each pixel red 10 * row + column, green 100 + column
 * and blue 200 + row, so expected values follow from positions. In snapshot buffers TopLine is the
 * buffer row that holds image row 0, and later rows wrap round.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Native;
using Xunit;

namespace TubeBase.Tests
{
    public class ImagingTests : IDisposable
    {
        private readonly GlobalDataSnapshot globalData = new GlobalDataSnapshot();
        /// <summary>
        /// A fresh GUID per test object keeps the folders of different tests apart; xUnit creates
        /// one object per test, so Dispose runs after each.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "TubeBaseImaging_" + Guid.NewGuid().ToString("N"));

        public ImagingTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            globalData.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Cell i is row i / Width and column i % Width, and aPixel gets (row, column), not (x, y);
        /// rows are taken to be exactly Width ints, without padding.
        /// </summary>
        private static void Write(ExclusiveNativeBuffer aBuffer, Func<int, int, int> aPixel)
        {
            var cells = new int[aBuffer.Width * aBuffer.Height];
            for (int i = 0; i < cells.Length; i++)
            {
                cells[i] = aPixel(i / aBuffer.Width, i % aBuffer.Width);
            }
            Marshal.Copy(cells, 0, aBuffer.MemoryPtr, cells.Length);
        }

        private static int[] Read(ExclusiveNativeBuffer aBuffer)
        {
            var cells = new int[aBuffer.Width * aBuffer.Height];
            Marshal.Copy(aBuffer.MemoryPtr, cells, 0, cells.Length);
            return cells;
        }

        private static int Rgb(int aRow, int aColumn)
        {
            // For example Rgb(2, 7) is red 27, green 107 and blue 202, with a zero top byte.
            return (10 * aRow + aColumn) << 16 | (100 + aColumn) << 8 | (200 + aRow);
        }

        [Fact]
        public void UtilitiesSplitChannelsAndBuildBitmapsFromThem()
        {
            using (var image = new ExclusiveNativeBuffer(0, 8, 3))
            using (var red = new ExclusiveNativeBuffer(0, 8, 3))
            using (var green = new ExclusiveNativeBuffer(0, 8, 3))
            using (var blue = new ExclusiveNativeBuffer(0, 8, 3))
            using (var compact = new ExclusiveNativeBufferRGBTuple(0, 8, 3))
            using (var uncompacted = new ExclusiveNativeBuffer(0, 8, 3))
            {
                Write(image, Rgb);

                nqUtilities.SplitToChannels(image, red, green, blue);
                // After the split each channel buffer holds one channel value per int, e.g. red 10
                // * row + column.
                Assert.Equal(Enumerable.Range(0, 24).Select(i => 10 * (i / 8) + i % 8), Read(red));
                Assert.Equal(Enumerable.Range(0, 24).Select(i => 200 + i / 8), Read(blue));
                // Factor 1 keeps the values of pixel (7, 2), 27, 107 and 202; factor 2 halves them
                // with integer division to 13, 53 and 101.
                using (Bitmap bitmap = nqUtilities.CreateBitmapFromChannels(8, 3, 0, red, green, blue, 1))
                {
                    Assert.Equal(Color.FromArgb(255, 27, 107, 202), bitmap.GetPixel(7, 2));
                }
                using (Bitmap halved = nqUtilities.CreateBitmapFromChannels(8, 3, 0, red, green, blue, 2))
                {
                    Assert.Equal(Color.FromArgb(255, 13, 53, 101), halved.GetPixel(7, 2));
                }

                // four pixels' bytes a cell for SIMD, and back
                nqUtilities.SplitToCompactChannelsForSIMDByte(image, compact);
                // The green values 100 to 103 of the first four pixels are packed into one int,
                // first pixel in the lowest byte, while ColumnsInUse is 8.
                Assert.Equal(8, compact.G.ColumnsInUse);
                Assert.Equal(unchecked((int)(103u << 24 | 102u << 16 | 101u << 8 | 100u)), Read(compact.G)[0]);
                // Uncompacting the red cells restores one value per int, equal to the plain split.
                nqUtilities.UncompactChannelSIMDByte(compact.R, uncompacted);
                Assert.Equal(Read(red).Take(8 * 3), Read(uncompacted).Take(8 * 3));
            }
        }

        [Fact]
        public void ColourMorphologyTakesEachNeighbourhoodOnceAndTheSnapshotAverageWrapsRoundTheBuffer()
        {
            using (var image = new ExclusiveNativeBuffer(0, 7, 7) { ColumnsInUse = 7, RowsInUse = 7 })
            {
                int At(int x, int y) => Marshal.ReadInt32(image.MemoryPtr, (y * 7 + x) * 4);
                // One bright pixel at (2, 2) on black: its 3 x 3 maximum reaches (3, 3).
                for (int i = 0; i < 49; i++) Marshal.WriteInt32(image.MemoryPtr, i * 4, i == 2 * 7 + 2 ? 0xC8C8C8 : 0);
                nqMorph.Dilate(image);
                Assert.Equal(0xC8C8C8, At(3, 3));
                Assert.Equal(0, At(4, 1));          // a 3 x 3 maximum, not one that runs on through the pixels just dilated
                for (int i = 0; i < 49; i++) Marshal.WriteInt32(image.MemoryPtr, i * 4, i == 2 * 7 + 2 ? 0 : 0xC8C8C8);
                // The inverse image, one black pixel in bright, checks that erosion takes the 3 x
                // 3 minimum the same way.
                nqMorph.Erode(image);
                Assert.Equal(0, At(3, 3));
                Assert.Equal(0xC8C8C8, At(4, 1));
            }

            // rows 0, 1 and 2 of the snapshot lie in rows 7, 0 and 1 of its circular buffer
            using (var snapshot = new ExclusiveNativeSnapshootBuffer(0, 4, 8) { TopLine = 7, ColumnsInUse = 4, RowsInUse = 3 })
            using (var averaged = new ExclusiveNativeBuffer(0, 4, 8))
            {
                // Indices below 8 are rows 0 and 1 and those from 28 on are row 7, the three rows
                // in use from TopLine 7, so every averaged pixel of 3 rows by 4 columns keeps
                // 0x5A5A5A, while any read of rows 2 to 6 would bring in zeros; the mask ignores
                // the top byte.
                for (int i = 0; i < 32; i++) Marshal.WriteInt32(snapshot.MemoryPtr, i * 4, i < 8 || i >= 28 ? 0x5A5A5A : 0);
                nqMorph.AverageRawSnapshootImage(snapshot, averaged, 0);
                for (int i = 0; i < 12; i++) Assert.Equal(0x5A5A5A, Marshal.ReadInt32(averaged.MemoryPtr, i * 4) & 0xFFFFFF);
            }
        }

        [Fact]
        public void UtilitiesLoadRawStripeFilesAndSaveDebugImages()
        {
            GlobalDataSnapshot.SetStripeCameras(1, 4, 4, 0);
            string raw = Path.Combine(folder, "stripe.raw");
            // The raw file is only the 24 ints of 6 rows of 4 pixels, with no header; the loaded
            // width of 4 matches the stripe set by SetStripeCameras.
            File.WriteAllBytes(raw, Enumerable.Range(0, 6 * 4).SelectMany(i => BitConverter.GetBytes(Rgb(i / 4, i % 4))).ToArray());

            using (ExclusiveNativeBuffer loaded = nqUtilities.FromFile(raw))
            {
                Assert.Equal(4, loaded.Width);
                Assert.Equal(6, loaded.RowsInUse);
                Assert.Equal(Enumerable.Range(0, 24).Select(i => Rgb(i / 4, i % 4)), Read(loaded));

                // The saved 4 x 2 bitmap starts at buffer row 2: its pixel (3, 0) is Rgb(2, 3)
                // with alpha 0xFF.
                nqUtilities.SaveBuffer(loaded, folder, "debug.bmp", 2, 4);
                using (var saved = new Bitmap(Path.Combine(folder, "debug.bmp")))
                {
                    Assert.Equal(new Size(4, 2), saved.Size);
                    Assert.Equal(Rgb(2, 3) | unchecked((int)0xFF000000), saved.GetPixel(3, 0).ToArgb());
                }
            }
            // The bitmap built from the file holds 3 of its 6 rows.
            using (Bitmap three = nqUtilities.BitmapFromFile(raw, 3))
            {
                Assert.Equal(new Size(4, 3), three.Size);
            }

            // the emergency dump: all inspection images, the settings and the live buffer's position, in a time-stamped debug folder
            using (var image = new ExclusiveNativeBuffer(0, 4, 2))
            using (var live = new ExclusiveNativeSnapshootBuffer(0, 4, 4) { TopLine = 3, NextLine = 7 })
            using (var channels = new ExclusiveNativeBufferRGBTuple(0, 4, 2))
            {
                Write(image, Rgb);
                // Directories present before the call are listed so that the single new one can be
                // found as the dump, even when the debug folder holds older dumps.
                string[] before = Directory.Exists(nqDirectory.pathDebug) ? Directory.GetDirectories(nqDirectory.pathDebug) : new string[0];
                nqUtilities.EmergencySaveImages(false, 0, 0, 1, image, image, live, channels, channels, channels, null, null); // no inspection zones without an inspection licence
                string dump = Directory.GetDirectories(nqDirectory.pathDebug).Except(before).Single();
                try
                {
                    Assert.Subset(Directory.GetFiles(dump).Select(Path.GetFileName).ToHashSet(),
                        new[] { "reference.bmp", "defect.bmp", "live.bmp", "min.bmp", "max_blue.bmp", "init.xml", "Info.txt" }.ToHashSet());
                    // Info.txt records the live buffer's TopLine, and reference.bmp holds the
                    // image buffer, its pixel (2, 1) being Rgb(1, 2).
                    Assert.Contains("aLiveBuffer.TopLine=3", File.ReadAllText(Path.Combine(dump, "Info.txt")));
                    using (var reference = new Bitmap(Path.Combine(dump, "reference.bmp")))
                    {
                        Assert.Equal(Rgb(1, 2) | unchecked((int)0xFF000000), reference.GetPixel(2, 1).ToArgb());
                    }
                }
                finally
                {
                    // The dump lies under nqDirectory.pathDebug rather than the test's own folder,
                    // so it is removed here even when an assertion fails.
                    Directory.Delete(dump, true);
                }
            }
        }

        [Fact]
        public void LiveAveragesSumEachRegisteredGridCellPerChannel()
        {
            using (var live = new ExclusiveNativeSnapshootBuffer(0, 8, 8) { TopLine = 6 })
            using (var averages = new ExclusiveNativeBufferRGBTuple(0, 4, 4))
            {
                // Buffer row r holds image row (r - 6) & 7, so buffer row 6 is image row 0 and
                // buffer rows 0 and 1 are image rows 2 and 3.
                Write(live, (row, column) => Rgb((row - 6) & 7, column));

                nqCalc.CalculateLiveAverageChannels(2, 0, live, averages, 2, 2);

                // cells of 2 x 2 pixels from image row 0 (buffer row 6) and column 2 (the registration); the last cell would
                // reach past the margin and stays 0
                Assert.Equal(3, averages.R.RowsInUse);
                Assert.Equal(3, averages.R.ColumnsInUse);
                // The cells hold sums, not means: cell (0, 0) adds red over image rows 0 and 1,
                // columns 2 and 3, 2 + 3 + 12 + 13 = 30; G index 5 is cell row 1, column 1, image
                // rows 2 and 3 and columns 4 and 5; B index 9 covers image rows 4 and 5.
                Assert.Equal(2 + 3 + 12 + 13, Read(averages.R)[0]);
                Assert.Equal(4 * 100 + 2 * 4 + 2 * 5, Read(averages.G)[4 + 1]);
                Assert.Equal(2 * 204 + 2 * 205, Read(averages.B)[2 * 4 + 1]);
                Assert.Equal(0, Read(averages.B)[2]);
            }
        }

        [Fact]
        public void RegistrationFindsTheShiftOfTheSnapshotAgainstTheReferenceHistograms()
        {
            GlobalDataSnapshot.SetStripeCameras(1, 48, 48, 0);
            GD.Settings.WebMovementXMax = 10;
            GD.Production.CreateDynBestMatchX();
            // A seeded Random makes the levels repeatable; gray is a column level plus a row
            // level, each below 80, so it fits a byte and 0x010101 copies it into all three
            // channels.
            var random = new Random(7);
            int[] columnLevel = Enumerable.Range(0, 48).Select(i => random.Next(80)).ToArray();
            int[] rowLevel = Enumerable.Range(0, 64).Select(i => random.Next(80)).ToArray();
            Func<int, int, int> gray = (row, column) => (columnLevel[column] + rowLevel[row]) * 0x010101;
            const int dx = 2, dy = 3;

            using (var reference = new ExclusiveNativeBuffer(0, 48, 64))
            using (var snapshot = new ExclusiveNativeSnapshootBuffer(0, 48, 64) { TopLine = 60 })
            {
                Write(reference, gray);
                // The snapshot's image row 0 sits at buffer row 60 and its content is shifted by
                // dy rows and dx columns, clamped at row and column 0, so the registration must
                // find (2, 3).
                Write(snapshot, (row, column) => gray(Math.Max(0, ((row - 60) & 63) - dy), Math.Max(0, column - dx)));
                var refX = new int[24];
                var refY = new int[GD.SystemSettings.RepeatsInReferenceImage * 10];
                nqCalc.CalculateHistogramOnReference(reference, 12, 24, 10, 0xFF, refX, refY, 4);
                // refX[0] sums column 12 over rows 4 to 23 and refY[1] sums row 5 over columns 12
                // to 35, each pixel counted three times, once per channel.
                Assert.Equal(Enumerable.Range(4, 20).Sum(row => 3 * (columnLevel[12] + rowLevel[row])), refX[0]);
                Assert.Equal(Enumerable.Range(12, 24).Sum(column => 3 * (columnLevel[column] + rowLevel[5])), refY[1]);

                sRegistration registration = nqCalc.CalculateHistogramForSnapshootLong4(false, snapshot, 12, 24, 10, 0xFF, 10, 0.1,
                    new int[44], refX, new int[64], refY, new long[20], new long[64], 4);

                Assert.Equal(dx, registration.RegX);
                Assert.Equal(dy, registration.RegY);
                Assert.True(registration.MayBeWrong); // the first registration
                Assert.Equal(60, snapshot.TopLine);
            }
        }
    }
}
