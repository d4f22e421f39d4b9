/*
 * Checks colour-to-gray conversion, thresholding, colour and gray remapping and channel extraction
 * on one fixed 4 x 2 colour image whose eight pixels are listed in Pixels. Helpers build that
 * image as 32-bit ARGB values and read any 8-bit result back row by row. Each test can then
 * compare a whole result as a byte array in pixel order.
 */
using System.Collections.Generic;
using System.Drawing;
using TubeBase.ImageProcessing;
using Xunit;

namespace TubeBase.Tests
{
    public class ColorConversionTests
    {
        // 4 x 2 colour image: red, green, blue, white / (30,60,90), black, gray 100, (10,200,50)
        static readonly Color[] Pixels =
        {
            Color.FromArgb(255, 0, 0), Color.FromArgb(0, 255, 0), Color.FromArgb(0, 0, 255), Color.FromArgb(255, 255, 255),
            Color.FromArgb(30, 60, 90), Color.FromArgb(0, 0, 0), Color.FromArgb(100, 100, 100), Color.FromArgb(10, 200, 50)
        };

        static GrayImage ColorImage()
        {
            // Four bytes per pixel with initial value 0; pixel i goes to column i % 4, row i / 4.
            var img = new GrayImage(4, 2, 0, 4);
            for (int i = 0; i < 8; i++) img.SetInt(i % 4, i / 4, Pixels[i].ToArgb());
            return img;
        }

        static byte[] Bytes(GrayImage img)
        {
            // Reads through the indexer rather than raw memory, so any row padding in the stride
            // is left out.
            var result = new byte[img.Width * img.Height];
            for (int i = 0; i < result.Length; i++) result[i] = img[i % img.Width, i / img.Width];
            return result;
        }

        [Fact]
        public void KnownColourImageGivesGrayValuesAndMask()
        {
            using (var src = ColorImage())
            using (var gray = new GrayImage(4, 2))
            using (var mask = new GrayImage(4, 2))
            {
                Assert.Null(new ColorToGrayConversion().Run(src.Pointer, gray.Pointer, gray.Stride, 4, 2).Exception);
                // The default mode averages the three channels and truncates. Red gives 255 / 3 =
                // 85, (30,60,90) gives 60, and (10,200,50) gives 260 / 3 = 86.67, stored as 86.
                Assert.Equal(new byte[] { 85, 85, 85, 255, 60, 0, 100, 86 }, Bytes(gray));

                // The ranges apply to red, green and blue in that order; a pixel inside all three
                // becomes 0, any other 255. Only pure red passes, while pure blue fails its red
                // range and white fails its green range.
                new Thresholding(new ImageTask.ColorThresholds(200, 255, 0, 50, 0, 50)).Run(src.Pointer, mask.Pointer, src.Stride, 4, 2);
                Assert.Equal(new byte[] { 0, 255, 255, 255, 255, 255, 255, 255 }, Bytes(mask));

                // The single gray range 80..90 picks the values 85, 85, 85 and 86, while 60, 100,
                // 0 and 255 fall outside.
                new Thresholding(new ImageTask.ColorThresholds(80, 90)).Run(gray.Pointer, mask.Pointer, gray.Stride, 4, 2);
                Assert.Equal(new byte[] { 0, 0, 0, 255, 255, 255, 255, 0 }, Bytes(mask));
            }
        }

        [Fact]
        public void ConversionModesPickTheirChannelRule()
        {
            // Each mode is checked on pixel (0,1), whose colour is (30,60,90).
            var expected = new Dictionary<ImageTask.ColorToGrayConversionMode, byte>
            {
                { ImageTask.ColorToGrayConversionMode.Median, 60 }, { ImageTask.ColorToGrayConversionMode.Minimum, 30 },
                { ImageTask.ColorToGrayConversionMode.Maximum, 90 }, { ImageTask.ColorToGrayConversionMode.Perceptive, 54 }
            };
            using (var src = ColorImage())
            using (var gray = new GrayImage(4, 2))
            using (var color = new GrayImage(4, 2, 0, 4))
            {
                foreach (var pair in expected)
                {
                    new ColorToGrayConversion { Mode = pair.Key }.Run(src.Pointer, gray.Pointer, gray.Stride, 4, 2);
                    Assert.Equal(pair.Value, gray[0, 1]);
                }
                // With TargetIsColorImage the gray value goes into all three channels of a 4-byte
                // target pixel, with alpha 255.
                new ColorToGrayConversion { TargetIsColorImage = true }.Run(src.Pointer, color.Pointer, gray.Stride, 4, 2);
                Assert.Equal(Color.FromArgb(60, 60, 60).ToArgb(), color.GetInt(0, 1));
            }
        }

        [Fact]
        public void ColoursMapToGrayValuesAndOtherColours()
        {
            using (var src = ColorImage())
            using (var gray = new GrayImage(4, 2))
            using (var recoloured = new GrayImage(4, 2, 0, 4))
            {
                // The listed colours map by position, red to 1 and blue to 2; every other pixel,
                // white included, becomes 255.
                var toGray = new ColorToGray(new List<Color> { Color.Red, Color.Blue }, new List<byte> { 1, 2 });
                Assert.Null(toGray.Run(src.Pointer, gray.Pointer, gray.Stride, 4, 2).Exception);
                Assert.Equal(new byte[] { 1, 255, 2, 255, 255, 255, 255, 255 }, Bytes(gray));

                // TargetImageOffset shifts the write: the red pixel at (0,0) becomes yellow at
                // (1,1) of the target, and target (0,0) keeps its initial 0.
                var toColor = new ColorToColor { ColorsToCheck = new List<Color> { Color.Red }, ColorsToSet = new List<Color> { Color.Yellow }, TargetImageOffset = new Point(1, 1) };
                Assert.Null(toColor.Run(src.Pointer, recoloured.Pointer, src.Stride, 4, 2).Exception);
                Assert.Equal(Color.Yellow.ToArgb(), recoloured.GetInt(1, 1));
                Assert.Equal(0, recoloured.GetInt(0, 0));

                var grayToGray = new GrayToGray { GrayValuesToCheck = new List<byte> { 1, 2 }, GrayValuesToSet = new List<byte> { 7, 8 }, CheckTargetPixelForBackground = true };
                using (var merged = new GrayImage(4, 2))
                {
                    // The target is 255 except for a 0 at (0,0). With
                    // CheckTargetPixelForBackground only target pixels of 255 are overwritten, so
                    // source value 1 at (0,0) does not become 7, while value 2 at (2,0) becomes 8.
                    merged[0, 0] = 0;
                    grayToGray.Run(gray.Pointer, merged.Pointer, merged.Stride, 4, 2);
                    Assert.Equal(new byte[] { 0, 255, 8, 255, 255, 255, 255, 255 }, Bytes(merged));
                }
            }
        }

        [Fact]
        public void ChannelCompressorsExtractOneChannel()
        {
            var expected = new Dictionary<IColorChannelCompressor, byte[]>
            {
                { new RedChannelCompressor(), new byte[] { 255, 0, 0, 255, 30, 0, 100, 10 } },
                { new GreenChannelCompressor(), new byte[] { 0, 255, 0, 255, 60, 0, 100, 200 } },
                { new BlueChannelCompressor(), new byte[] { 0, 0, 255, 255, 90, 0, 100, 50 } }
            };
            using (var src = ColorImage())
            using (var gray = new GrayImage(4, 2))
            {
                foreach (var pair in expected)
                {
                    // Each compressor takes its own channel, so white gives 255 and gray gives 100
                    // in all three.
                    Assert.Null(new ColorChannelCompressToByte { Compressor = pair.Key }.Run(src.Pointer, gray.Pointer, src.Stride, 4, 2).Exception);
                    Assert.Equal(pair.Value, Bytes(gray));
                }
            }
            // MirrorX reverses the row: blue 180..250 comes out 250..180
            using (var row = new GrayImage(8, 1, 0, 4))
            using (var mirrored = new GrayImage(8, 1))
            {
                for (int x = 0; x < 8; x++) row.SetInt(x, 0, Color.FromArgb(0, 0, 180 + 10 * x).ToArgb());
                // With no compressor set, the blue channel is taken, as the output values show.
                Assert.Null(new ColorChannelCompressToByte { MirrorX = true }.Run(row.Pointer, mirrored.Pointer, row.Stride, 8, 1).Exception);
                Assert.Equal(new byte[] { 250, 240, 230, 220, 210, 200, 190, 180 }, Bytes(mirrored));
            }
        }
    }
}
