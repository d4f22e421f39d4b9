using TubeBase.ImageProcessing;
using Xunit;

namespace TubeBase.Tests
{
    public class BinaryMorphologyTests
    {
        [Fact]
        public void DilateGrowsAndErodeShrinksASquare()
        {
            using (var src = new GrayImage(20, 20))
            using (var dst = new GrayImage(20, 20))
            {
                src.FillRect(5, 5, 6, 6, 0);
                Assert.Null(new BinaryDilate(3).Run(src.Pointer, dst.Pointer, src.Stride, 20, 20).Exception);
                Assert.Equal(64, dst.Count(0));
                Assert.Null(new BinaryErode(3).Run(src.Pointer, dst.Pointer, src.Stride, 20, 20).Exception);
                Assert.Equal(16, dst.Count(0));
            }
        }
    }
}
