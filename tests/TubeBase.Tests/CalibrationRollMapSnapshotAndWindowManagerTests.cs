/*
 * The constructor creates a uniquely named temporary folder and sets GD.Settings with a single
 * DEFAULT illumination. xUnit builds a new instance for each test, so every test gets its own
 * folder, which Dispose deletes together with its contents. Tests that touch shared static state
 * clear or unhook it themselves: the task queue is drained and the dialog handler is removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Native;
using TubeContracts.Configuration;
using TubeRecorder.DefectFile;
using TubeSystem.Objects.Orders;
using Xunit;

namespace TubeBase.Tests
{
    /// <summary>
    /// Traversing-camera calibration, dynamic roll map processing, snapshot recording and the window manager.
    /// </summary>
    public class CalibrationRollMapSnapshotAndWindowManagerTests : IDisposable
    {
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "TubeBaseIntegration_" + Guid.NewGuid().ToString("N"));

        public CalibrationRollMapSnapshotAndWindowManagerTests()
        {
            Directory.CreateDirectory(mFolder);
            GD.Settings = CoreTests.NewUserSettings(new nqIlluminationSettings { { "DEFAULT", new nqIlluminationSetting() } });
        }

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        /// <summary>
        /// A plain settable implementation of ITraversingCameraConfiguration, so each case can
        /// change resolutions, mirroring and reference width between calls.
        /// </summary>
        private class TraversingConfig : ITraversingCameraConfiguration
        {
            public double StepperMotorResolution { get; set; }
            public double StripeCameraResolution { get; set; }
            public bool SwapXPosition { get; set; }
            public int ReferenceImageWidth { get; set; }
        }

        [Fact]
        public void TraversingCameraCalibrationConvertsStepperPositionToImageXAndBack()
        {
            // 0.1 mm per step, 0.5 mm per pixel: 5 steps a pixel
            var config = new TraversingConfig { StepperMotorResolution = 0.1, StripeCameraResolution = 0.5, ReferenceImageWidth = 1000 };
            var calibration = new nqTraversingCameraCalibrationPositions();
            Assert.Equal(200, calibration.ImagePositionFromStepperPosition(1000, config));       // no points: by the resolutions
            // Mirroring maps x to ReferenceImageWidth - 1 - x: 1000 - 1 - 200 = 799.
            config.SwapXPosition = true;
            Assert.Equal(799, calibration.ImagePositionFromStepperPosition(1000, config));
            config.SwapXPosition = false;

            // Supporting points at 1000 and 3000 steps. The second point's XOffset is added to its
            // XPosition, which gives a corrected X of 310.
            calibration.SupportingPoints.Add(new nqTraversingCameraCalibrationPosition { XTraverse_steps = 1000, XPosition = 100 });
            calibration.SupportingPoints.Add(new nqTraversingCameraCalibrationPosition { XTraverse_steps = 3000, XPosition = 300, XOffset = 10 });
            // 2000 steps lies halfway between the points, so X lies halfway between 100 and 310,
            // which is 205. The inverse mapping turns 205 back into 2000.
            Assert.Equal(205, calibration.ImagePositionFromStepperPosition(2000, config));       // interpolated between the points
            Assert.Equal(2000, calibration.StepperPositionFromImagePosition(205, config));
            Assert.Equal(310, calibration.ImagePositionFromStepperPosition(3000, config));       // exact point: its corrected X
            // 500 steps past the last point add 500 / 5 = 100 pixels to its corrected 310.
            Assert.Equal(410, calibration.ImagePositionFromStepperPosition(3500, config));       // beyond the last point: by the resolutions
            // Points added to SupportingPoints do not show up in SupportingPointsAlt1.
            Assert.Empty(calibration.SupportingPointsAlt1);
        }

        [Fact]
        public void DynamicRollMapThreadDecodesTheSelectedDefectAndHandsTheTaskOn()
        {
            // Drains the shared static queue, so the later TryTake can only see the task this test
            // causes.
            while (SequentialTasks.ConcurrentTasks.TryTake(out _)) { }
            // Unmanaged inputs for the defect writer: a working area, two 16-bit run values (0 and
            // 1) and a three-byte BGR colour. They are freed in finally whatever the outcome.
            IntPtr workingArea = Marshal.AllocHGlobal(4096);
            IntPtr runs = Marshal.AllocHGlobal(4);
            IntPtr bgr = Marshal.AllocHGlobal(3);
            Marshal.WriteInt16(runs, 0, 0);
            Marshal.WriteInt16(runs, 2, 1);
            Marshal.Copy(new byte[] { 0x80, 0x40, 0x20 }, 0, bgr, 3);
            var ticket = new RollTicket("Label", 1, new RepeatConfig(100, 100, 1, 1, 1, false, new LaneSize[0]));
            try
            {
                using (var reference = new ExclusiveNativeBuffer(0, 8, 6, false))
                using (var writer = new nqDefectFile(32, 4, mFolder, "defects", 100, nqReferenceEntryPixelFormat.LANE_COUNTER, 2, 8, 6))
                using (var buffers = new RewinderImageBuffer(8, 6))
                {
                    reference.Clear(0x11);
                    // The reference entry and its 8 x 6 image filled with 0x11 are written before
                    // the defect entry. The defect entry's registration quality of 0.9 must come
                    // back on the queued task.
                    writer.BeginReferenceEntry(0, 8, 6, 6, 8);
                    reference.WriteToStream(writer.FileHandle);
                    writer.BeginDefectEntry(0, 0, 0, 0.9, new[] { 1 }, 1);
                    nqExclusiveNativeBufferFileExtension.WriteSingleDefectToStream(writer.FileHandle.DangerousGetHandle(), workingArea,
                        nqDefectBlobFlags.NQ_DBFLAGS_IS_HEAD_DEFECT, 3, 2, 3, 2, 1, 1, 1, runs, bgr);

                    using (var processing = new nqDynamicRollMapProcessingClass(buffers, ticket, writer, false))
                    {
                        // Selecting storage indices decodes the chosen defect and queues a
                        // ShowDefectImageTask, so TryTake waits up to 5 seconds for it. The 5u
                        // passed here comes back as the task's WasteMask.
                        processing.SelectStorageIndicies(2, 0, 5u);
                        Assert.True(SequentialTasks.ConcurrentTasks.TryTake(out ShowDefectImageTask task, 5000));
                        Assert.Same(buffers, task.DefectImages);
                        Assert.Same(ticket, task.RollTicket);
                        Assert.Equal(5u, task.WasteMask);
                        Assert.Equal(0.9, task.RegQuality, 6);
                        // The decoded defect sets mask row 2 at column 3 and leaves column 4
                        // clear.
                        Assert.NotEqual(0, Marshal.ReadByte(buffers.DefectMaskImageBuffer.MemoryPtr, 2 * buffers.DefectMaskImageBuffer.Stride + 3));
                        Assert.Equal(0, Marshal.ReadByte(buffers.DefectMaskImageBuffer.MemoryPtr, 2 * buffers.DefectMaskImageBuffer.Stride + 4));
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(workingArea);
                Marshal.FreeHGlobal(runs);
                Marshal.FreeHGlobal(bgr);
            }
        }

        [Fact]
        public void SnapshotsAreWrittenAsImageFilesNoCloserThanTheMinimumSpacing()
        {
            using (var snapshot = new ExclusiveNativeSnapshootBuffer(0, 16, 8))
            using (var target = new ExclusiveNativeBuffer(0, 16, 8, false))
            using (var recording = new nqSnapshotRecordingClass(target, true, "Label", 500, 0.1, mFolder, ImageFileFormat.PNG))
            {
                // Fills all 16 x 8 pixels with one ARGB value, stepping rows by Stride.
                // ColumnsInUse and RowsInUse then mark the whole buffer as holding data.
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 16; x++)
                        Marshal.WriteInt32(snapshot.MemoryPtr, y * snapshot.Stride + x * 4, unchecked((int)0xFF336699));
                snapshot.ColumnsInUse = 16;
                snapshot.RowsInUse = 8;
                // The file is written in the background, so the test waits until IsBusy clears and
                // exactly one PNG exists. The file name carries the counter 0000, the label,
                // position 20000 as 00002m, and id 7.
                recording.AcceptSnaphsot(20000, snapshot, 7);
                Assert.True(SpinWait.SpinUntil(() => !recording.IsBusy && Directory.GetFiles(mFolder, "*.png").Length == 1, 5000));

                string file = Directory.GetFiles(mFolder, "*.png").Single();
                Assert.StartsWith("Snapshot_0000_Label_00002m_000007_", Path.GetFileName(file));
                using (var image = new System.Drawing.Bitmap(file))
                {
                    Assert.Equal(16, image.Width);
                    // The file keeps both the full width and the pixel value that was written.
                    Assert.Equal(0xFF336699u, (uint)image.GetPixel(3, 5).ToArgb());
                }

                // With a minimum spacing of 500, a position 499 past the last accepted one (20000)
                // is refused, and AcceptSnaphsot throws instead of skipping it. A position 500
                // past is accepted again.
                Assert.False(recording.CanAcceptSnapshot(20499));
                Assert.Throws<InvalidOperationException>(() => recording.AcceptSnaphsot(20499, snapshot, 8));
                Assert.True(recording.CanAcceptSnapshot(20500));

                // A second recorder writing TIFF starts its own counter at 0000, so its file has
                // the same name prefix with a .tif extension.
                using (var tiff = new nqSnapshotRecordingClass(target, true, "Label", 500, 0.1, mFolder, ImageFileFormat.TIFF))
                {
                    tiff.AcceptSnaphsot(20000, snapshot, 7);
                    Assert.True(SpinWait.SpinUntil(() => !tiff.IsBusy && Directory.GetFiles(mFolder, "Snapshot_0000_Label_00002m_000007_*.tif").Length == 1, 5000));
                }
            }
        }

        [Fact]
        public void WindowManagerRaisesBeforeDialogShownThenShowsTheDialogModally()
        {
            var seen = new List<string>();
            // Records the order of events. The handler is removed in finally, so the shared system
            // provider does not keep calling into this test.
            SenderHandler before = () => seen.Add("before");
            GD.SystemProvider.BeforeDialogShownEvent += before;
            try
            {
                using (var form = new Form())
                {
                    // Setting DialogResult in Shown closes the modal form at once, and ShowModal
                    // returns that result. The list then proves that the before-event came first.
                    form.Shown += (s, e) => { seen.Add("shown"); form.DialogResult = DialogResult.Cancel; };
                    Assert.Equal(DialogResult.Cancel, nqWindowManager.Instance.ShowModal(form));
                }
            }
            finally
            {
                GD.SystemProvider.BeforeDialogShownEvent -= before;
            }
            Assert.Equal(new[] { "before", "shown" }, seen);
        }
    }
}
