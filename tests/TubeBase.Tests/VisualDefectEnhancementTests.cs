using System.Runtime.InteropServices;
using Native;
using TubeSpeedAlgorithms;
using Xunit;

namespace TubeBase.Tests
{
    public class VisualDefectEnhancementTests : System.IDisposable
    {
        public void Dispose()
        {
            GD.SystemSettings.DefectViewEnhancementConfiguration.VisualDefectViewEnhancementEnabled = false;   // other tests decode defect masks
        }

        [Fact]
        public void SmallDefectBlobs_GetAHighlightFrame_BigOnesDoNot()
        {
            var c = GD.SystemSettings.DefectViewEnhancementConfiguration;
            c.VisualDefectViewEnhancementEnabled = true;
            c.NumberOfBlobsToEnhancePerBlobFilter = 5;
            c.SuppressEnhancementInCaseOfBiggerDefects = false;
            c.EnhancedBlobRectangleEnlargementInPixel = 1;
            c.EnhancedRectangleThicknessInPixel = 1;
            c.MaximumBlobSizeForDefectViewEnhancementInPixel = 3;

            using (var defects = new ExclusiveNativeBuffer(0, 20, 12, false) { ColumnsInUse = 20, RowsInUse = 12 })
            using (var view = new ExclusiveNativeBuffer(1, 20, 12, false) { ColumnsInUse = 20, RowsInUse = 12 })
            {
                defects.Clear();
                view.Clear();
                for (int y = 0; y < 12; y++)
                    for (int x = 0; x < 20; x++)
                        if ((x >= 3 && x < 5 && y >= 3 && y < 5) || (x >= 10 && x < 18 && y >= 2 && y < 9))
                            Marshal.WriteInt32(defects.MemoryPtr, (y * 20 + x) * 4, 0xFF0000);

                var filter = new nqBlobFilter();
                Assert.Equal(2, filter.FindBlobs(defects));
                new nqVisualDefectEnhancement().ApplyDefectViewEnhancement(2, filter, view);

                byte At(int x, int y) => Marshal.ReadByte(view.MemoryPtr, y * view.Stride + x);
                Assert.Equal(255, At(2, 2));
                Assert.Equal(255, At(5, 5));
                Assert.Equal(0, At(3, 3));
                Assert.Equal(0, At(9, 1));
            }
        }
    }
}
