/*
 * Builds tsMemory with a small geometry and checks the sizes of the buffers it allocates, then
 * calls CreateBuffers again to show when buffers are replaced. The nine arguments are matched by
 * position to the asserted sizes. For example, the first is the reference width, the third the
 * camera count, the fourth and fifth the white balance size, and the seventh to ninth the
 * traversing camera count and size.
 */
using Xunit;

#pragma warning disable 618 // tsMemory.CreateBuffers is marked obsolete but is how the program re-sizes the buffers

namespace TubeBase.Tests
{
    public class MemoryTests
    {
        [Fact]
        public void MemoryCreatesTheImageBuffersForTheGeometry()
        {
            using (var memory = new tsMemory(64, 32, 2, 40, 24, 16, 3, 20, 10))
            {
                Assert.Equal(64, memory.mReference.Width);
                // The reference height is the repeats in the reference image times the second
                // argument plus 102 rows; for example, 3 repeats give 3×32+102 = 198.
                Assert.Equal(GD.SystemSettings.RepeatsInReferenceImage * 32 + 102, memory.mReference.Height);
                Assert.Equal(memory.mReference.Height, memory.mSnapshot.Height);
                Assert.Equal(16, memory.mReferenceImageSequence.Height);
                Assert.Equal(2, memory.WhiteBalanceBuffer.Length);
                Assert.Equal(40, memory.WhiteBalanceShadowBuffer[1].Width);
                Assert.Equal(24, memory.WhiteBalanceShadowBuffer[1].Height);
                Assert.Equal(3, memory.TraversingCameraImages.Length);
                Assert.Equal(3, memory.TraversingCameraImageReaderWriterLockSlims.Length);
                Assert.Equal(20, memory.TraversingCameraImages[2].Width);
                Assert.Equal(32, memory.mAvgRefGrRGB.Gray.Height);
                Assert.Equal(16, memory.mZoneEditingEdgesByteBuffer.Width);
                Assert.Null(memory.mRewinderBuffers); // the Q-Link rewinder buffers need a licence
            }
        }

        [Fact]
        public void MemoryRecreatesBuffersOnlyWhenTheGeometryGrowsAndNeverShrinksThem()
        {
            using (var memory = new tsMemory(64, 32, 4, 40, 24, 16, 3, 20, 10))
            {
                var reference = memory.mReference;
                // Every dimension is smaller, so nothing is reallocated and the same reference
                // instance stays.
                memory.CreateBuffers(32, 16, 2, 20, 12, 8, 3, 20, 10);
                Assert.Same(reference, memory.mReference);

                // Only the width grows, so buffers are recreated. The other sizes keep the larger
                // earlier values (32 rows, 4 cameras, 40x24, 16) instead of the smaller ones
                // passed.
                memory.CreateBuffers(128, 16, 2, 20, 12, 8, 3, 20, 10);
                Assert.NotSame(reference, memory.mReference);
                Assert.Equal(128, memory.mReference.Width);
                Assert.Equal(32, memory.mInspectionZones.Height);
                Assert.Equal(4, memory.WhiteBalanceBuffer.Length);
                Assert.Equal(40, memory.WhiteBalanceBuffer[3].Width);
                Assert.Equal(24, memory.WhiteBalanceBuffer[3].Height);
                Assert.Equal(16, memory.mReferenceImageSequence.Height);
                Assert.Equal(4, memory.CurrentNumberOfCameras);
            }
        }

        [Fact]
        public void MemoryRecreatesTheTraversingCameraImagesWhenTheirSizeChanges()
        {
            using (var memory = new tsMemory(64, 32, 2, 40, 24, 16, 3, 20, 10))
            {
                // The traversing images are the exception: a changed count or size (3 of 20x10 to
                // 2 of 10x8) recreates them at the new, smaller size.
                memory.CreateBuffers(64, 32, 2, 40, 24, 16, 2, 10, 8);
                Assert.Equal(2, memory.CurrentTraversingCameraImagesLength);
                Assert.Equal(10, memory.TraversingCameraReferenceImage.Width);
                Assert.Equal(8, memory.TraversingCameraImages[1].Height);
            }
        }
    }
}
