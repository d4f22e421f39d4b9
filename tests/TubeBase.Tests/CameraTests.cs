/*
 * Drives the simulated stripe cameras of nqEye and the stripe copy routines. GlobalDataSnapshot
 * guards every test, so each test starts from its own settings and puts back the global data it
 * replaced. The raw files give each pixel a value that encodes camera, stripe, line and column, so
 * any grabbed or copied pixel can be checked against its source. Tests grab stripes with
 * WaitForNextImage and copy them into a circular snapshot buffer, optionally through a
 * white-balance LUT built from a white-reference bitmap. They then give the grabbed images back
 * with UnlockSeqBuf, and the last test checks behaviour without simulation.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Native;
using Xunit;

namespace TubeBase.Tests
{
    /// <summary>
    /// Keeps the global data (GD) a test changes and puts it back when disposed.
    /// </summary>
    internal sealed class GlobalDataSnapshot : IDisposable
    {
        /// <summary>
        /// Private static fields of GD reached through reflection, so that Dispose can restore them
        /// and SetStripeCameras can null them.
        /// </summary>
        private static readonly FieldInfo production = typeof(GD).GetField("production", BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly FieldInfo tcProduction = typeof(GD).GetField("tcProduction", BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// Field initialisers capture the current global values when the snapshot is constructed.
        /// The snapshot must therefore exist before a test changes anything, and CameraTests
        /// creates it in a field initialiser.
        /// </summary>
        private readonly nqSystemSettings systemSettings = GD.SystemSettings;
        private readonly tsStartParams startParams = GD.StartParams;
        private readonly nqUserSettings settings = GD.Settings;
        private readonly tsMemory memory = GD.Memory;
        private readonly object productionData = production.GetValue(null);
        private readonly object tcProductionData = tcProduction.GetValue(null);

        public void Dispose()
        {
            GD.SystemSettings = systemSettings;
            GD.StartParams = startParams;
            GD.Settings = settings;
            GD.Memory = memory;
            production.SetValue(null, productionData);
            tcProduction.SetValue(null, tcProductionData);
        }

        /// <summary>
        /// Fresh start parameters and user settings for aCameras stripe cameras of aWidth pixels, stripes of 4 lines,
        /// of which each camera gives aUsedPixels from column aLeftPadding; fresh production data.
        /// </summary>
        public static void SetStripeCameras(int aCameras, int aWidth, int aUsedPixels, int aLeftPadding)
        {
            GD.StartParams = new tsStartParams();
            GD.Settings = CoreTests.NewUserSettings(new nqIlluminationSettings { { "DEFAULT", new nqIlluminationSetting() } });
            // Both arrays get 16 copies of one value, so every camera index reads the same used
            // width and left padding.
            GD.Settings.NumberOfCamerasExpected = aCameras;
            GD.Settings.StripeWidthPerCamera = aWidth;
            GD.Settings.StripeWidthNumberOfUsedPixelsArray = Enumerable.Repeat(aUsedPixels, 16).ToArray();
            GD.Settings.LeftPaddings = Enumerable.Repeat(aLeftPadding, 16).ToArray();
            // A stripe height of four camera resolutions makes each stripe 4 lines high, matching
            // Lines in CameraTests.
            GD.Settings.ScanModeInspectionSetting.PhysicalStripeHeight_mm = 4 * GD.Settings.CameraResolution_mm;
            GD.Settings.InitAfterLoad();
            GD.Settings.InitAfterCameraInitialization();
            // Nulling the production fields drops any production data left by an earlier test.
            production.SetValue(null, null);
            tcProduction.SetValue(null, null);
        }
    }

    public class CameraTests : IDisposable
    {
        private const int Width = 8;
        private const int Lines = 4;
        /// <summary>
        /// Created before the constructor body runs, so it captures the global data before
        /// SetStripeCameras replaces it. Dispose restores that data before deleting the folder.
        /// </summary>
        private readonly GlobalDataSnapshot globalData = new GlobalDataSnapshot();
        private readonly string folder = Path.Combine(Path.GetTempPath(), "TubeBaseCamera_" + Guid.NewGuid().ToString("N"));

        public CameraTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            globalData.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>The pixel of camera aCamera, stripe aStripe, line aLine, column aColumn in the raw files.</summary>
        internal static uint StripePixel(int aCamera, int aStripe, int aLine, int aColumn)
        {
            return (uint)(aCamera << 16 | aStripe << 8 | aLine * Width + aColumn);
        }

        /// <summary>Writes aStripes stripes of RGB32 lines a camera as the raw files cam0.raw, cam1.raw, ... and returns their name pattern.</summary>
        private string WriteRawStripeFiles(int aCameras, int aStripes)
        {
            // Each file holds its stripes one after another, each stripe being Lines rows of Width
            // 4-byte pixels. A file with two stripes is therefore 2 * 4 * 8 * 4 = 256 bytes.
            for (int camera = 0; camera < aCameras; camera++)
            {
                var bytes = new byte[aStripes * Lines * Width * 4];
                for (int s = 0; s < aStripes; s++)
                    for (int y = 0; y < Lines; y++)
                        for (int x = 0; x < Width; x++)
                            BitConverter.GetBytes(StripePixel(camera, s, y, x)).CopyTo(bytes, ((s * Lines + y) * Width + x) * 4);
                File.WriteAllBytes(Path.Combine(folder, "cam" + camera + ".raw"), bytes);
            }
            // The {0} placeholder takes the camera index, giving cam0.raw, cam1.raw and so on.
            return Path.Combine(folder, "cam{0}.raw");
        }

        /// <summary>
        /// Waits at most 1000 ms for the next image, asserts success and copies one stripe of Width
        /// * Lines pixels. The image pointer is passed out so the caller can hand it to the copy
        /// routines and later give it back through UnlockSeqBuf.
        /// </summary>
        private static uint[] Grab(nqEye aCamera, out IntPtr aImage)
        {
            aImage = IntPtr.Zero;
            int id = 0;
            Assert.Equal(ErrorMessages.IS_SUCCESS, aCamera.WaitForNextImage(1000, ref aImage, ref id));
            var pixels = new int[Width * Lines];
            Marshal.Copy(aImage, pixels, 0, pixels.Length);
            return pixels.Select(p => (uint)p).ToArray();
        }

        [Fact]
        public void SimulatedCamerasPlayBackRawStripeFilesIntoTheStripeBuffers()
        {
            // Two cameras 8 pixels wide, each using 6 pixels from column 1 and playing two
            // stripes. The serial numbers set here are what GetSerialNumber reports.
            GlobalDataSnapshot.SetStripeCameras(2, Width, 6, 1);
            GD.StartParams.UseSimulation = true;
            GD.StartParams.InputSimulationStreamFileNamePattern = WriteRawStripeFiles(2, 2);
            GD.Settings.NoOfStripeBuffers = 3;
            GD.Settings.CameraSerialNumberOfCameraIDMinus1[0] = "4103000001";
            GD.Settings.CameraSerialNumberOfCameraIDMinus1[1] = "4103000002";

            Assert.Equal(ErrorMessages.IS_SUCCESS, nqEye.GetNumberOfCameras(out int cameraCount));
            Assert.Equal(2, cameraCount);
            // Before grabbing, each camera must be open, get its Width x Lines AOI and its image
            // memory, and start live capture.
            var cameras = new[] { nqEye.CreateCamera(0, false), nqEye.CreateCamera(1, false) };
            foreach (nqEye camera in cameras)
            {
                Assert.True(camera.IsOpen());
                Assert.Equal(ErrorMessages.IS_SUCCESS, camera.SetAoi(0, 0, Width, Lines));
                camera.InitializeImageMemory();
                Assert.Equal(ErrorMessages.IS_SUCCESS, camera.CaptureVideo(0));
            }
            Assert.Equal("4103000001", cameras[0].GetSerialNumber());
            Assert.Equal("4103000002", cameras[1].GetSerialNumber());

            // each camera plays its own file stripe by stripe and starts again at its end
            Assert.Equal(Enumerable.Range(0, Lines * Width).Select(i => StripePixel(1, 0, i / Width, i % Width)), Grab(cameras[1], out _));
            Assert.Equal(Enumerable.Range(0, Lines * Width).Select(i => StripePixel(1, 1, i / Width, i % Width)), Grab(cameras[1], out _));
            // The third grab on camera 1 returns stripe 0 again, because after the file's last
            // stripe the camera starts over. Camera 0 is grabbed once and still yields its own
            // first stripe.
            Assert.Equal(Enumerable.Range(0, Lines * Width).Select(i => StripePixel(1, 0, i / Width, i % Width)), Grab(cameras[1], out IntPtr image1));
            Grab(cameras[0], out IntPtr image0);

            // the grabbed stripes go side by side into the circular snapshot buffer
            using (var snapshot = new ExclusiveNativeSnapshootBuffer(0, 12, 8))
            {
                // Each stripe contributes its 6 used columns starting at column 1, because of the
                // left padding, so snapshot column x comes from camera x / 6, source column x % 6
                // + 1. Here the 4 lines land in rows 6, 7, 0 and 1, wrapping round the 8-row
                // buffer, which is why the row index is (6 + y) & 7.
                nqImaging.CopyStripes(snapshot, new[] { 6, 6 }, new[] { image0, image1 });
                var rows = new int[12 * 8];
                Marshal.Copy(snapshot.MemoryPtr, rows, 0, rows.Length);
                for (int y = 0; y < Lines; y++)
                    for (int x = 0; x < 12; x++)
                        Assert.Equal(StripePixel(x / 6, 0, y, x % 6 + 1), (uint)rows[((6 + y) & 7) * 12 + x]);
            }
            // Gives camera 0's grabbed buffer back once its copy is done.
            Assert.Equal(ErrorMessages.IS_SUCCESS, cameras[0].UnlockSeqBuf(-1, image0));

            // without live video the simulation times out
            Assert.Equal(ErrorMessages.IS_SUCCESS, cameras[0].StopLiveVideo(0));
            IntPtr none = IntPtr.Zero;
            int noId = 0;
            Assert.Equal(122 /* IS_TIMED_OUT */, cameras[0].WaitForNextImage(1, ref none, ref noId));
            // On timeout the image pointer stays zero, so there is nothing to give back.
            Assert.Equal(IntPtr.Zero, none);
        }

        [Fact]
        public void SimulatedCameraWhiteBalanceLutFromItsWhiteReferenceCorrectsTheCopiedStripes()
        {
            // One stripe per camera and a 16-row sensor. GenerateDebugImages makes
            // CalculateColorCorr also save its LUT as a bitmap, and UseWhiteBalanceShadowBuffer
            // starts false for both cameras.
            GlobalDataSnapshot.SetStripeCameras(2, Width, 6, 1);
            GD.StartParams.UseSimulation = true;
            GD.StartParams.InputSimulationStreamFileNamePattern = WriteRawStripeFiles(2, 1);
            GD.Settings.CameraSensorHeightOfStripeCameras = 16;
            GD.Settings.GenerateDebugImages = true;
            GD.Production.UseWhiteBalanceShadowBuffer = new bool[2];
            // Both directories must exist for the white references and the debug LUTs. Every file
            // written there is recorded in made and deleted in finally.
            Directory.CreateDirectory(nqDirectory.pathNycamConfig);
            Directory.CreateDirectory(nqDirectory.pathDebug);
            var made = new System.Collections.Generic.List<string>();
            try
            {
                // Assigning GD.Memory inside using disposes this memory at the end, and
                // GlobalDataSnapshot later puts the previous object back.
                using (GD.Memory = new tsMemory(12, 8, 2, Width, 16, 8, 1, 8, 8))
                using (var snapshot = new ExclusiveNativeSnapshootBuffer(0, 12, 8))
                {
                    var images = new IntPtr[2];
                    var cameras = new nqEye[2];
                    for (int cameraID = 0; cameraID < 2; cameraID++)
                    {
                        nqEye camera = cameras[cameraID] = nqEye.CreateCamera(cameraID, false);
                        camera.InitializeImageMemory();
                        camera.CaptureVideo(0);
                        Grab(camera, out images[cameraID]);

                        // the sensor's white reference (whtbal file of model, mode and serial): the stripe rows 6..9 of the sensor
                        // are seen as blue 120, green 200, red 240, the rest as 240 everywhere
                        string whiteReference = Path.Combine(nqDirectory.pathNycamConfig, "WhiteBalance_UI124xLE-C_Stripe_" + camera.GetSerialNumber() + ".bmp");
                        // Both the reference and the LUT debug image are named with the serial
                        // number the simulated camera reports, so each camera reads and writes its
                        // own files.
                        made.Add(whiteReference);
                        made.Add(Path.Combine(nqDirectory.pathDebug, "WhiteBalanceLut_" + camera.GetSerialNumber() + ".bmp"));
                        using (var white = new System.Drawing.Bitmap(Width, 16))
                        {
                            for (int y = 0; y < 16; y++)
                                for (int x = 0; x < Width; x++)
                                    white.SetPixel(x, y, y >= 6 && y < 10 ? System.Drawing.Color.FromArgb(240, 200, 120) : System.Drawing.Color.FromArgb(240, 240, 240));
                            white.Save(whiteReference, System.Drawing.Imaging.ImageFormat.Bmp);
                        }
                        // Builds this camera's LUT from its white reference; it runs after the
                        // reference has been saved.
                        camera.CalculateColorCorr(cameraID);
                    }

                    // the LUT went into the shadow buffer, which is now the one in use; gains in 1/64: blue 128, green 77, red 64
                    Assert.Equal(new[] { true, true }, GD.Production.UseWhiteBalanceShadowBuffer);
                    var lut = new int[Width * 16];
                    Marshal.Copy(GD.Memory.WhiteBalanceShadowBuffer[1].MemoryPtr, lut, 0, lut.Length);
                    // Gain = 64 * 240 / seen value: blue 64 * 240 / 120 = 128, green 64 * 240 /
                    // 200 = 76.8 stored as 77, red 64. Rows seen as 240 get 64 in every channel.
                    // Entries pack red << 16 | green << 8 | blue.
                    Assert.Equal(64 << 16 | 77 << 8 | 128, lut[6 * Width]);
                    Assert.Equal(64 << 16 | 64 << 8 | 64, lut[5 * Width]);
                    // made[3] is camera 1's debug LUT, since each camera adds its reference first
                    // and then its LUT.
                    Assert.True(File.Exists(made[3])); // the LUT as debug image

                    // With 0 for each camera the 4 corrected lines land in snapshot rows 0..3, and
                    // the expected values use the gains of sensor rows 6..9.
                    nqImaging.CopyStripesWithWhiteBalance(snapshot, new[] { 0, 0 }, images);
                    var rows = new int[12 * 8];
                    Marshal.Copy(snapshot.MemoryPtr, rows, 0, rows.Length);
                    for (int y = 0; y < Lines; y++)
                        for (int x = 0; x < 12; x++)
                        {
                            uint raw = StripePixel(x / 6, 0, y, x % 6 + 1);
                            uint expected = (raw >> 16 & 255) << 16 | (raw >> 8 & 255) * 77 / 64 << 8 | Math.Min(255, (raw & 255) * 2);
                            Assert.Equal(expected, (uint)rows[y * 12 + x]);
                        }
                    Assert.Equal(ErrorMessages.IS_SUCCESS, cameras[0].UnlockSeqBuf(-1, images[0]) | cameras[1].UnlockSeqBuf(-1, images[1])); // the grabbed images live until given back
                }
            }
            finally
            {
                made.ForEach(File.Delete);
            }
        }

        [Fact]
        public void WithoutSimulationTheUEyeStandInReportsNoCameraWhenTheCameraIsInitialised()
        {
            // Fresh start parameters without simulation.
            GD.StartParams = new tsStartParams();

            Assert.Equal(ErrorMessages.IS_SUCCESS, nqEye.GetNumberOfCameras(out int cameraCount));
            Assert.Equal(0, cameraCount);
            Assert.Equal("Brilato Systems SDK Version 0.0.0", nqEye.GetDLLVersion());
            // Creating a camera fails with a CameraInitializationException that carries
            // IS_NO_SUCCESS. The three-argument form with true, true throws ArgumentException
            // instead.
            var error = Assert.Throws<CameraInitializationException>(() => nqEye.CreateCamera(0, false));
            Assert.Equal(ErrorMessages.IS_NO_SUCCESS, error.ReturnCode);
            Assert.Contains("Renumerating camera with handle number 32768 failed", error.Message);

            Assert.Throws<ArgumentException>(() => nqEye.CreateCamera(0, true, true));
        }
    }
}
