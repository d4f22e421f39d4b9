/*
 * Builds and renders zone data for one repeat of the reference image. ReInitialize copies the
 * reference (rotated 180° if the live image is), sizes the buffers, recreates the parallel tasks
 * and derives a smoothed edge image; ExtractLabels thresholds it, merges user-drawn contours and
 * leaves label outlines in contourByteBuffer, from which FindLabelGaps derives a label top and
 * lane dividers. The magic wand flood-fills the reference into undoable region commands. Other
 * methods paint the pixel map, contours and disabled lanes into the overlay, main-window or
 * inspection buffers. ReInitialize must precede these, and guiImageAccessSyncObject serializes
 * access to shared images.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using AuxiliaryFunctions;
using ImageUI;
using ImageUI.WpfControls;
using Native;
using TubeBase.Commands;
using TubeBase.ImageProcessing;
using TubeContracts.Enums;
using static AuxiliaryFunctions.InternalTrace;
using static TubeBase.GD;
using Image = TubeBase.ImageProcessing.Image;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using Region = TubeBase.ImageProcessing.Region;
using Match = TubeBase.ImageProcessing.BinaryContinuousLineDetector.Match;

namespace TubeBase
{
  /// <summary>
  /// Holds one reference repeat and every buffer derived from it; the task managers and byte
  /// buffers stay null until ReInitialize has run, so extraction, magic wand and rendering calls
  /// depend on that first.
  /// </summary>
  public class nqZoneProcessing
  {
    /// <summary>
    /// Chooses which steps AutoMatrixDetectionCore runs after label extraction; with both flags
    /// false FindLabelGaps is skipped and the result carries only nulls.
    /// </summary>
    public class AutoMatrixDetectionAsyncTaskArguments
    {
      public bool DoLabelTopCorrection { get; set; }
      public bool DoLaneDetection { get; set; }
    }

    /// <summary>
    /// Filled by AutoMatrixDetectionCore; a null flag means that step was not requested rather than
    /// that it failed.
    /// </summary>
    public class AutoMatrixDetectionAsyncTaskResult
    {
      public bool? LabelTopCorrectionSucceeded { get; set; }
      /// <summary>
      /// Set to 0 when the label top correction was requested but no gap was found.
      /// </summary>
      public int LabelTopPosition { get; set; }
      public bool? LaneDetectionSucceeded { get; set; }
      /// <summary>
      /// Includes the left and right lane boundaries at both ends, and is assigned only when
      /// detection found more than those two entries.
      /// </summary>
      public List<int>? LaneDividerPositions { get; set; }
    }

    /// <summary>
    /// Colors of contours drawn by the user; InitTasks hands them to parallelContourDrawnByUser as
    /// the colors to check, together with drawnContourGrayValuesToSet.
    /// </summary>
    List<Color> drawnContourColorsFromOverlay;
    /// <summary>
    /// Recreated by InitTasks; besides drawing the overlay it stores PixelMapOffset, the drag
    /// offset of the drawn zones read by PixelMapShift and CurrentPixelmapOffset.
    /// </summary>
    OverlayFromThreshold drawOverlayTask;

    /// <summary>
    /// All parallel managers below are rebuilt on each ReInitialize with three sequential and three
    /// parallel tasks, sized to the current repeat.
    /// </summary>
    ParallelTaskManager<KernelProcessing> parallelSmoothImage;
    ParallelTaskManager<KernelProcessing> parallelFindEdges;
    ParallelTaskManager<ColorToGrayConversion> parallelColorToGrayConversion;
    ParallelTaskManager<ColorToGray> parallelUserDataToFloodBoundsBufferTasks;
    ParallelTaskManager<Thresholding> parallelContourFromEdges;
    ParallelTaskManager<ColorToGray> parallelContourDrawnByUser;
    ParallelTaskManager<BinaryInvert> parallelInvert;
    ParallelTaskManager<GrayToGray> parallelGrayToGray;
    ParallelTaskManager<RectanglesToGray> parallelRectanglesToGray;
    ParallelTaskManager<ColorToColor> parallelUserDrawnZonesToAllZonesSelected;
    RectanglesToColor rectanglesToColorTask;
    /// <summary>
    /// These three are static, so every instance shares them and the latest InitTasks call on any
    /// instance replaces them.
    /// </summary>
    static ParallelTaskManager<ColorToColor> paralleCopyMatrixAndSecondaryZonesToInspectionBuffer;
    static ParallelTaskManager<ColorToColor> paralleClearMaskInInspectionBuffer;
    static ParallelTaskManager<ColorToColor> paralleClearMaskedPixelFromPixelMapInInspectionBuffer;

    /// <summary>
    /// Drag start point with the offset already in effect added in, so AddOffsetToPixelMapShift can
    /// compute an absolute offset from the current pointer position.
    /// </summary>
    System.Windows.Point zonesMovingStartPoint;
    BinaryContour contourOfLabelsTask;

    #region Family of buffers, which are to be considered at the same time

    /// <summary>
    /// Reference repeat after ReInitialize: rotated if the live image is, then shifted left by
    /// BufferXOffsetRotation in PreProcessImages.
    /// </summary>
    Image? fullSizeSingleRepeatImage;
    Image? userDrawnZonesImage;
    /// <summary>
    /// Used as the label image by contour-based extraction and, while all zones are selected, as
    /// the pixel map that FillOverlayBuffer draws instead of userDrawnZonesImage.
    /// </summary>
    Image? cclLabelImage32bpp;
    /// <summary>
    /// Created by InitializeUIThreadBuffers with the Roi size, so its origin corresponds to the
    /// left border of the first enabled lane.
    /// </summary>
    WpfImage? overlayImage;

    /// <summary>
    /// Each byte buffer wraps one native buffer from GD.Memory with repeatHeight rows and is
    /// rewrapped on every InitializeBuffers call.
    /// </summary>
    ByteImageBuffer? edgeByteBuffer;
    ByteImageBuffer? contourByteBuffer;
    ByteImageBuffer? magicWandByteBuffer;
    ByteImageBuffer? magicWandPostProcessingByteBuffer;
    ByteImageBuffer? magicWandFloodBoundsByteBuffer;
    ByteImageBuffer? extractedLabelsByteBuffer;

    #endregion

    /// <summary>
    /// Order mask, secondary, matrix; the all-zones variant below uses one color for all three
    /// slots.
    /// </summary>
    Color[] overlayColors;
    Color[] overlayColorsAllZonesSelected;
    int fullWidth;
    int repeatHeight;
    Color overlayMaskColor;
    /// <summary>
    /// Non-null from StartAutoMatrixDetectionAsync until CleanUpZoneProcessingAsyncTask reads its
    /// result and disposes it.
    /// </summary>
    Task<AutoMatrixDetectionAsyncTaskResult>? zoneProcessingAsyncTask = null;
    bool allZonesSelected;

    /// <summary>
    /// Creates the debug directory on first access, so callers can write files into it directly.
    /// </summary>
    static string DebugImagePath
    {
      get
      {
        string imagePath = Path.Combine(nqDirectory.pathDebug, "ZoneProcessingImages");
        if (!Directory.Exists(imagePath))
        {
          Directory.CreateDirectory(imagePath);
        }
        return imagePath;
      }
    }

    /// <summary>
    /// Per-pixel callback for ConditionalCopy: copies the 32-bit source pixel and, if its low byte
    /// lies in 1..127, adds 100 to that byte while keeping the upper 24 bits; a low byte of 5
    /// becomes 105, while 0 and values from 128 stay as they are. The sum never exceeds 227, so the
    /// byte cannot overflow.
    /// </summary>
    unsafe Action<IntPtr, IntPtr> inspectionZonePixelEvaluation = (s, t) =>
    {
      uint* srcPtr = (uint*)s;
      uint* targetPtr = (uint*)t;
      *targetPtr = *srcPtr;
      byte zone = (byte)(*targetPtr);
      if (zone > 0 && zone < 128)
      {
        zone += 100;
        *targetPtr = (*targetPtr >> 8 << 8) + zone;
      }
    };

    // Task used to label the following areas found:
    // (a) the areas specified by the user interactively via drawing,
    // (b) the area detected by edge analysis.
    // For this the magic wand implementation and the pixelmap with the
    // user drawn objects are used in combination.
    readonly BinaryGetSeparatedComponents32 contourBasedLabelExtractionTask = new BinaryGetSeparatedComponents32();

    /// <summary>
    /// Used by ExtractLabels when ContourProcessing is off: it floods the reference image from the
    /// Roi corner with the auto matrix threshold.
    /// </summary>
    readonly FloodFill floodFillBasedLabelExtractionTask = new FloodFill();
    /// <summary>
    /// Magic wand fill; MagicWandProcessing sets its seed, threshold, bounds buffers and lane
    /// limits before each run.
    /// </summary>
    readonly FloodFillWithHistory floodFillTask = new FloodFillWithHistory();
    readonly BinaryCombinedExpandOrShrinkAndFillingHolesTask postProcessingTask = new BinaryCombinedExpandOrShrinkAndFillingHolesTask();
    readonly GrayToGray grayToGrayTask = new GrayToGray() { CheckTargetPixelForBackground = true, GrayValuesToCheck = new List<byte>() { 0 }, GrayValuesToSet = new List<byte>() { 0 } };
    /// <summary>
    /// Finds the extent of pixels that differ from the pen background color;
    /// DetermineCurrentZoneBoundaries runs it on cclLabelImage32bpp.
    /// </summary>
    readonly DetermineBoundariesFromGrayValue boundingBoxFromUserDrawnZonesTask = new DetermineBoundariesFromGrayValue() { BackgroundColorsToIgnore = new[] { DrawPenCommand.BackgroundColor } };
    readonly BinaryClosing closingTask = new BinaryClosing();
    readonly BinaryDilate dilationTask = new BinaryDilate();
    readonly BinaryErode erosionTask = new BinaryErode();
    /// <summary>
    /// Draws contourByteBuffer onto screen images; gray values 0 and PixelMapOverlayTransparency
    /// are the two non-background values ExtractLabels can leave in that buffer, and the assign
    /// operator keeps transparency.
    /// </summary>
    readonly GrayToColor contourToScreen = new GrayToColor() { AssignOperator = new AssignWithTransparencyUint(), GrayValuesToCheck = new List<byte>() { 0, Settings.PixelMapOverlayTransparency } };

    /// <summary>
    /// Two equal entries, one for each gray value checked by contourToScreen, so both kinds of
    /// contour pixel get the same zone color.
    /// </summary>
    List<Color> contourToScreenColorsMatrix = new List<Color>() { Settings.MatrixColor, Settings.MatrixColor };
    List<Color> contourToScreenColorsMask = new List<Color>() { Settings.MaskColor, Settings.MaskColor };
    List<Color> contourToScreenColorsSecondary = new List<Color>() { Settings.SecondaryZoneColor, Settings.SecondaryZoneColor };

    readonly GrayToColor contourToInspectionZones = new GrayToColor() { GrayValuesToCheck = new List<byte>() { 0, Settings.PixelMapOverlayTransparency } };
    /// <summary>
    /// Same pairing as the screen colors, but with the bit-mask colors that inspection zone buffers
    /// expect.
    /// </summary>
    List<Color> contourToInspectionZoneColorsMatrix = new List<Color>() { nqConst.BitMaskColorInspectionZoneMatrix, nqConst.BitMaskColorInspectionZoneMatrix };
    List<Color> contourToInspectionZoneColorsMask = new List<Color>() { nqConst.BitMaskColorInspectionZoneMask, nqConst.BitMaskColorInspectionZoneMask };
    List<Color> contourToInspectionZoneColorsSecondary = new List<Color>() { nqConst.BitMaskColorInspectionZoneSecondary, nqConst.BitMaskColorInspectionZoneSecondary };

    static readonly List<Color> zoneColorsMaskOnly = new List<Color>() { DrawPenCommand.PenColorMask };
    static readonly List<Color> zoneColorsMatrixAndSecondary = new List<Color>() { DrawPenCommand.PenColorMatrix, DrawPenCommand.PenColorSecondary };
    static readonly List<Color> zoneColorsPixelMap = new List<Color>() { DrawPenCommand.PenColorMatrix, DrawPenCommand.PenColorSecondary, DrawPenCommand.PenColorMask };
    static List<Byte> drawnContourGrayValuesToSet = new List<Byte>() { 255, 0 };
    static ImageTask.ColorThreshold OverlayThreshold = new ImageTask.ColorThreshold(0, 254);
    static readonly List<Color> zoneColorsMaskOnlyInspectionZoneBuffer = new List<Color>() { nqConst.BitMaskColorInspectionZoneMask };
    /// <summary>
    /// Three copies of the matrix pen color so that matrix, secondary and mask pixels all map to
    /// the matrix color when all zones are selected.
    /// </summary>
    static readonly List<Color> zoneColorsMatrix3 = new List<Color>() { DrawPenCommand.PenColorMatrix, DrawPenCommand.PenColorMatrix, DrawPenCommand.PenColorMatrix };
    static readonly List<Color> zoneColorsMatrixAndSecondaryInspectionZoneBuffer = new List<Color>() { nqConst.BitMaskColorInspectionZoneMatrix, nqConst.BitMaskColorInspectionZoneSecondary };
    static readonly List<Color> zoneColorMask = new List<Color>() { nqConst.BitMaskColorInspectionZoneMask };
    /// <summary>
    /// Moves the reference left in place by BufferXOffsetRotation inside PreProcessImages.
    /// </summary>
    readonly TranslateMySelfTask shiftRotationOffsetToLeft = new TranslateMySelfTask();

    #region MT unsave members

    /// <summary>
    /// Guards the images shared by ExtractLabels, FillOverlayBuffer, DynamicDataToMainWindow and
    /// ApplyPixelMapShiftToUserDrawnZones, since detection can run on a thread-pool task while the
    /// UI renders.
    /// </summary>
    object guiImageAccessSyncObject = new object();

    #endregion

    /// <summary>
    /// CurrentContourToInspectionZoneAssignOperator uses the plain assign for mask zones and the
    /// keep-blue variant for matrix and secondary zones.
    /// </summary>
    readonly IAssignOperator<uint> contourToInspectionZonesAssignOperatorMask = new AssignEqualsUint();
    readonly IAssignOperator<uint> contourToInspectionZonesAssignOperatorNoMask = new AssignEqualsUintKeepBlue();

    /// <summary>
    /// While true, TraceMethodName and both TraceResult overloads return at once without writing
    /// anything.
    /// </summary>
    bool tracingDisabled = true;

    /// <summary>
    /// Registers OnWriteDebugImage as the static debug hook of ImageTask, so the most recently
    /// constructed instance receives those images; no buffer is allocated until ReInitialize.
    /// </summary>
    public nqZoneProcessing(List<Color> drawnContourColorsFromOverlay, Color overlayMaskColor)
    {
      ImageTask.WriteDebugImageAction = OnWriteDebugImage;

      this.drawnContourColorsFromOverlay = drawnContourColorsFromOverlay;
      overlayColors = new[] { Settings.MaskColor, Settings.SecondaryZoneColor, Settings.MatrixColor };
      overlayColorsAllZonesSelected = new[] { Settings.AllZonesSelectedColor, Settings.AllZonesSelectedColor, Settings.AllZonesSelectedColor };
      this.overlayMaskColor = overlayMaskColor;
    }

    #region Key Data

    public static nqSystemSettingZoneProcessing Settings => GD.SystemSettings.ZoneProcessingConfiguration;
    public static double ScaleX => GD.Settings.UserControlWindowScaleWidth;
    public static double ScaleY => GD.Settings.UserControlWindowScaleHeight;

    /// <summary>
    /// Left edge, in screen units, of the first enabled lane; if no lane is enabled
    /// LeftLaneBoundary is returned. With lane 0 disabled and lane 1 enabled at left_pos 120 the
    /// result is 120.
    /// </summary>
    public static int LaneLeftBorderWithoutDisabledBorderLanesOnScreen
    {
      get
      {
        var result = GD.Settings.LeftLaneBoundary;
        var lanes = GD.Settings.Lanes;
        var numberOfLanes = GD.Settings.NumberOfLanes;
        for (int i = 0; i < numberOfLanes; i++)
        {
          var lane = lanes[i];
          if (lane.enabled)
          {
            result = lane.left_pos;
            break;
          }
        }
        return result;
      }
    }

    /// <summary>
    /// Converts by dividing by ScaleX and truncating; 120 screen units at ScaleX 0.5 give 240
    /// pixels.
    /// </summary>
    public static int LaneLeftBorderWithoutDisabledBorderLanesInPixel => (int)(LaneLeftBorderWithoutDisabledBorderLanesOnScreen / ScaleX);

    /// <summary>
    /// Number of unused columns when the live image is rotated; for 2048 columns in use and 2000
    /// used pixels it is 48. PreProcessImages shifts the reference left by it, and
    /// inspection-buffer writes add it back.
    /// </summary>
    public static int BufferXOffsetRotation => GD.Settings.RotateLiveImage ? GD.Memory.mReference.ColumnsInUse - GD.Settings.StripeWidthTotalNumberOfUsedPixels : 0;

    /// <summary>
    /// Walks lanes from the last one down to the first enabled lane: if that is the last lane,
    /// RightLaneBoundary stays; otherwise the result is the next lane's left_pos minus 1, e.g. 599
    /// when the next lane starts at 600. The loop reads lanes[i + 1], so lanes must hold an entry
    /// at index numberOfLanes.
    /// </summary>
    public static int LaneRightBorderWithoutDisabledBorderLanesOnScreen
    {
      get
      {
        var result = GD.Settings.RightLaneBoundary;
        var lanes = GD.Settings.Lanes;
        var numberOfLanes = GD.Settings.NumberOfLanes;
        for (int i = numberOfLanes - 1; i >= 0; i--)
        {
          var lane = lanes[i];
          var nextLane = lanes[i + 1];
          var isLastLane = i >= numberOfLanes - 1;
          if (lane.enabled)
          {
            if (isLastLane)
              break;
            result = nextLane.left_pos - 1;
            break;
          }
        }
        return result;
      }
    }

    public static int LaneRightBorderWithoutDisabledBorderLanesInPixel => (int)(LaneRightBorderWithoutDisabledBorderLanesOnScreen / ScaleX);

    /// <summary>
    /// A stride less than four bytes above the width means one byte per pixel, because a 32-bit row
    /// needs at least four times the width.
    /// </summary>
    public void OnWriteDebugImage(string name, IntPtr imageBuffer, int stride, int width, int height)
    {
      var isGray = stride - width < 4; // img, which we get from zonepixelmap is 4 bytes aligned 
      var image = new Image(imageBuffer, width, height, isGray, name);
      DebugSaveImageFromImage(image, name + ".bmp");
    }

    public Rectangle BoundingBoxOfAllZones { get; set; }
    /// <summary>
    /// Zone processing is active only when multiple-zone processing is configured and the fine
    /// inspection runs; most public methods return early otherwise.
    /// </summary>
    public bool Enabled => GD.SystemSettings.ZoneProcessingConfiguration.MultipleZoneProcessingEnabled && GD.Production.RunFineInspection;
    public bool AutoMatrixDetectionEnabled => Enabled && GD.SystemSettings.ZoneProcessingConfiguration.AutoMatrixDetectionSettings.Enabled;

    #endregion

    #region State dependent state

    /// <summary>
    /// Valid only after InitializeUIThreadBuffers has created overlayImage.
    /// </summary>
    public WriteableBitmap? OverlayWriteableBitmap => overlayImage.Writeable;

    public Image? UserDrawnZonesImage
    {
      get
      {
        return userDrawnZonesImage;
      }

      set
      {
        userDrawnZonesImage = value;
      }
    }

    /// <summary>
    /// The setter pushes the new threshold into every task copy of parallelContourFromEdges and
    /// redraws the overlay, so InitTasks and InitializeUIThreadBuffers must have run first.
    /// </summary>
    public byte AutoMatrixThreshold
    {
      get
      {
        return Settings.AutoMatrixDetectionSettings.ThresholdAsGrayValue;
      }

      set
      {
        Settings.AutoMatrixDetectionSettings.ThresholdAsGrayValue = value;
        // We have to do our own copying, because we have to create
        // mulitple tasks
        parallelContourFromEdges.Tasks.ForEach(x => x.Thresholds = AutoMatrixColorThreshold);
        FillOverlayBuffer();
      }
    }

    public byte MagicWandThreshold
    {
      get
      {
        return Settings.MagicWandToolSettings.ThresholdAsGrayValue;
      }

      set
      {
        Settings.MagicWandToolSettings.ThresholdAsGrayValue = value;
      }
    }

    /// <summary>
    /// Pixels from the configured gray value up to 255 count as contour; a threshold of 40 keeps
    /// 40..255.
    /// </summary>
    ImageTask.ColorThresholds AutoMatrixColorThreshold => new ImageTask.ColorThresholds(AutoMatrixThreshold, 255);
    /// <summary>
    /// Spans the enabled lanes in pixels over the full repeat height; borders at 240 and 1840 give
    /// X 240 and width 1600.
    /// </summary>
    public Int32Rect Roi => new Int32Rect(LaneLeftBorderWithoutDisabledBorderLanesInPixel, 0, LaneRightBorderWithoutDisabledBorderLanesInPixel - LaneLeftBorderWithoutDisabledBorderLanesInPixel, repeatHeight);

    public Rectangle RoiAsRectangle
    {
      get
      {
        var roi = Roi;
        return new Rectangle(roi.X, roi.Y, roi.Width, roi.Height);
      }
    }

    public System.Windows.Point PixelMapShift => drawOverlayTask.PixelMapOffset;
    IAssignOperator<uint> CurrentContourToInspectionZoneAssignOperator => Settings.AutoMatrixDetectionSettings.ZoneType == ZoneType.Mask ? contourToInspectionZonesAssignOperatorMask : contourToInspectionZonesAssignOperatorNoMask;
    List<Color> CurrentContourToInspectionZoneColorsToSet => Settings.AutoMatrixDetectionSettings.ZoneType switch { ZoneType.Mask => contourToInspectionZoneColorsMask, ZoneType.Secondary => contourToInspectionZoneColorsSecondary, _ => contourToInspectionZoneColorsMatrix };

    #endregion

    #region Public interface

    /// <summary>
    /// Returns true while the detection task still runs; once it has finished, its result is
    /// collected, the task cleared and false returned. With zone processing disabled or no task
    /// started, it returns false and a null result.
    /// </summary>
    public bool CheckIfAutoMatrixDetectionIsPending(out AutoMatrixDetectionAsyncTaskResult? result)
    {
      result = null;
      if (!Enabled || zoneProcessingAsyncTask == null)
        return false;

      if (zoneProcessingAsyncTask!.IsCompleted)
      {
        result = CleanUpZoneProcessingAsyncTask();
        return false;
      }
      else
        return true;
    }

    /// <summary>
    /// Synchronous variant: starts the task and blocks until it finishes, then collects the result;
    /// returns null when zone processing is disabled.
    /// </summary>
    public AutoMatrixDetectionAsyncTaskResult? RunAutoMatrixDetection(AutoMatrixDetectionAsyncTaskArguments args)
    {
      if (!Enabled)
        return null;

      StartAutoMatrixDetectionAsync(args);
      zoneProcessingAsyncTask!.Wait();
      return CleanUpZoneProcessingAsyncTask();
    }

    /// <summary>
    /// Runs AutoMatrixDetectionCore on the thread pool; the result is collected later through
    /// CheckIfAutoMatrixDetectionIsPending or CleanUpZoneProcessingAsyncTask.
    /// </summary>
    public void StartAutoMatrixDetectionAsync(AutoMatrixDetectionAsyncTaskArguments args)
    {
      if (!Enabled)
      {
        return;
      }
      zoneProcessingAsyncTask = Task<AutoMatrixDetectionAsyncTaskResult>.Factory.StartNew(AutoMatrixDetectionCore, args);
    }

    /// <summary>
    /// Reading Result rethrows a failure of the task wrapped in an AggregateException; the task is
    /// disposed and the field reset so a new detection can start.
    /// </summary>
    AutoMatrixDetectionAsyncTaskResult? CleanUpZoneProcessingAsyncTask()
    {
      if (!Enabled)
        return null;

      var result = zoneProcessingAsyncTask!.Result;
      zoneProcessingAsyncTask.Dispose();
      zoneProcessingAsyncTask = null;
      return result;
    }

    /// <summary>
    /// Always refreshes the reference through ReInitialize, even when auto matrix detection itself
    /// is off, so callers get rebuilt buffers either way.
    /// </summary>
    AutoMatrixDetectionAsyncTaskResult AutoMatrixDetectionCore(object state)
    {
      if (!Enabled)
        return null!;

      var args = (AutoMatrixDetectionAsyncTaskArguments)state;
      var result = new AutoMatrixDetectionAsyncTaskResult();
      ReInitialize();

      if (!AutoMatrixDetectionEnabled)
        return result;

      // When gaps will be searched, ExtractLabels leaves disabled lanes in contourByteBuffer so
      // FindLabelGaps sees full lines; they are cleared at the end of this method instead.
      var needsDetectionEdges = args.DoLabelTopCorrection || args.DoLaneDetection;
      ExtractLabels(needsDetectionEdges);

      if (!needsDetectionEdges)
        return result;

      var labelTop = 0;
      List<int>? laneDividerPositions = null;
      var foundGaps = FindLabelGaps(out labelTop, out laneDividerPositions);

      if (args.DoLabelTopCorrection)
      {
        result.LabelTopCorrectionSucceeded = foundGaps;
        result.LabelTopPosition = foundGaps ? labelTop : 0;
      }

      if (args.DoLaneDetection)
      {
        // The list always holds the two outer lane boundaries, so more than two entries means at
        // least one divider was found.
        var detectionCompleted = laneDividerPositions!.Count > 2;
        result.LaneDetectionSucceeded = detectionCompleted;
        if (detectionCompleted)
        {
          result.LaneDividerPositions = laneDividerPositions;
        }
      }

      ClearDisabledLanesFromContourBuffer();

      return result;
    }

    /// <summary>
    /// Gives the reference buffer its default size if unset, rebuilds the reference image, then
    /// reallocates buffers, tasks and edge data; InitializeBuffers must precede InitTasks because
    /// InitTasks reads edgeByteBuffer and userDrawnZonesImage sizes.
    /// </summary>
    public void ReInitialize()
    {
      if (GD.Memory.mReference.ColumnsInUse == 0)
        GD.Memory.mReference.ColumnsInUse = GD.Settings.StripeWidthTotalNumberOfUsedPixels + GD.Settings.StripeWidthTotalNumberOfUnusedPixels;
      if (GD.Memory.mReference.RowsInUse == 0)
        GD.Memory.mReference.RowsInUse = GD.Settings.PhysicalRepeatHeight_px;

      // note: this copy will reflect whether a shifts should be applied or not
      // that means if the shift buffer is switched this copy will reflect the
      // switched pattern, too.
      var image = GD.Memory.mReference.ToBitmap(false);
      if (GD.Settings.RotateLiveImage)
      {
        // Rotates the copy so the reference matches the rotated live image; the offset this leaves
        // is removed in PreProcessImages.
        image.RotateFlip(RotateFlipType.Rotate180FlipNone);
      }

      fullSizeSingleRepeatImage?.Dispose();
      fullSizeSingleRepeatImage = new Image(image, "temp");

      // Compared before the fields are updated, so the first call, with fullWidth still 0, counts
      // as a size change and reloads the pixel map.
      var sizeHasChanegd = fullWidth != GD.Memory.mReference.Width || repeatHeight != fullSizeSingleRepeatImage.Height;
      fullWidth = GD.Memory.mReference.Width;
      repeatHeight = fullSizeSingleRepeatImage.Height;

      InitializeBuffers(fullWidth, repeatHeight, sizeHasChanegd);
      InitTasks(fullWidth, repeatHeight);

      PreProcessImages(fullWidth, repeatHeight);
    }

    /// <summary>
    /// Creates the WPF overlay bitmap with the current Roi size, so it should follow ReInitialize,
    /// which sets repeatHeight.
    /// </summary>
    public void InitializeUIThreadBuffers()
    {
      var roi = RoiAsRectangle;
      overlayImage = new WpfImage(roi.Width, roi.Height, Color.FromArgb(255, Color.White));
    }

    #endregion

    #region Pixelmap Zone Rendering Positioning

    /// <summary>
    /// Adds the current offset to the start point; with an offset of (10, 0) and a start at (100,
    /// 50) the stored point is (110, 50).
    /// </summary>
    public void SetZonesMovingStartPoint(System.Windows.Point startPoint)
    {
      System.Windows.Point shift = drawOverlayTask.PixelMapOffset;
      zonesMovingStartPoint = new System.Windows.Point(shift.X + startPoint.X, shift.Y + startPoint.Y);
    }

    /// <summary>
    /// The offset is the start point minus the pointer position, limited by the free space between
    /// the zones' bounding box and the Roi: with Roi X 0, width 1000 and zones from 100 to 800 the
    /// X bounds passed are -200 and 100. Continuing the example above, a pointer at (130, 50) gives
    /// (-20, 0).
    /// </summary>
    public void AddOffsetToPixelMapShift(System.Windows.Point current)
    {
      Vector offset = zonesMovingStartPoint - current;
      var roi = RoiAsRectangle;
      drawOverlayTask.PixelMapOffset = offset.ToPointWithRangeCheck(-(roi.Width - BoundingBoxOfAllZones.Right + roi.Left), -(roi.Height - BoundingBoxOfAllZones.Bottom + roi.Top), BoundingBoxOfAllZones.Left - roi.Left, BoundingBoxOfAllZones.Top - roi.Top);
    }

    /// <summary>
    /// The getter returns the stored offset negated, while the setter stores the given vector
    /// unchanged.
    /// </summary>
    public Vector CurrentPixelmapOffset
    {
      set
      {
        drawOverlayTask.PixelMapOffset = value.ToPoint();
      }

      get
      {
        var offset = drawOverlayTask.PixelMapOffset;
        return new Vector(-offset.X, -offset.Y);
      }
    }

    #endregion

    #region Pixelmodification

    /// <summary>
    /// Only records the dimensions; buffers are not reallocated until ReInitialize.
    /// </summary>
    public void SetImageDimensions(int fullWidth, int repeatHeight)
    {
      this.fullWidth = fullWidth;
      this.repeatHeight = repeatHeight;
    }

    public void DiscardZonePixelMap(bool restorable = false)
    {
      GD.RemoveZonePixelMap(nqDirectory.pathRenlatixConfig, restorable);
    }

    public void ZonePixelMapFromFile()
    {
      ZonePixelMapFromFile(nqDirectory.pathRenlatixConfig);
    }

    /// <summary>
    /// Sets the pixel map size to the current repeat before loading, then rebuilds
    /// userDrawnZonesImage from the loaded buffer; the dimensions are also pushed to the instance
    /// held by GD.Production.
    /// </summary>
    public void ZonePixelMapFromFile(string path)
    {
      if (!Enabled)
        return;

      var buffer = GD.Memory.mZonePixelMap;
      var zoneProcessing = GD.Production.ZoneProcessing;

      buffer.RowsInUse = repeatHeight;
      buffer.ColumnsInUse = fullWidth;
      var fileExisted = GD.LoadZonePixelMap(path);

      zoneProcessing.SetImageDimensions(buffer.ColumnsInUse, buffer.RowsInUse);
      userDrawnZonesImage = new Image(buffer.ToBitmap(false), "temp");
      DebugSaveImageFromBuffer(buffer, $"ZonePixelMapFromFile.zoneBuffer_init(fileExisted='{fileExisted}'.bmp");
    }

    /// <summary>
    /// Value 255 is the background used throughout these buffers, so clearing them this way removes
    /// all labels, drawn zones and edges.
    /// </summary>
    public void ClearPixelMapTemporary()
    {
      cclLabelImage32bpp?.Clear(255);
      ResetUserDrawnZoneData();
      userDrawnZonesImage?.Clear(255);
      edgeByteBuffer?.Clear(255);
    }

    /// <summary>
    /// Clears the pixel map, fills in default dimensions where none are set and rebuilds
    /// userDrawnZonesImage from the cleared buffer, disposing the previous image.
    /// </summary>
    public void ResetUserDrawnZoneData()
    {
      if (!Enabled)
        return;

      var buffer = GD.Memory.mZonePixelMap;
      buffer.Clear(255);
      userDrawnZonesImage?.Dispose();
      if (buffer.ColumnsInUse == 0)
        buffer.ColumnsInUse = GD.Settings.StripeWidthTotalNumberOfUsedPixels + GD.Settings.StripeWidthTotalNumberOfUnusedPixels;
      if (buffer.RowsInUse == 0)
        buffer.RowsInUse = GD.Settings.PhysicalRepeatHeight_px;

      SetImageDimensions(buffer.ColumnsInUse, buffer.RowsInUse);
      userDrawnZonesImage = new Image(buffer.ToBitmap(false), "temp");
    }

    #endregion

    #region "Automatic Matrix Detection"

    /// <summary>
    /// This function determines horizontal and vertical gaps between labels and provides
    /// the positions to re-position the image to the center of a label and to set the lane area, resp.
    /// </summary>
    /// <param name="labelTop"></param>
    /// <param name="laneDividerPositions"></param>
    public bool FindLabelGaps(out int labelTop, out List<int> laneDividerPositions)
    {
      // Searches the Roi of contourByteBuffer for continuous background lines that pass the
      // configured quality percentage.
      var roi = RoiAsRectangle;
      var continuousLineDetector = new BinaryContinuousLineDetector();
      continuousLineDetector.Roi = roi;
      continuousLineDetector.MinimumQualityPercentage = Settings.AutoMatrixDetectionSettings.ContinuousLineQualityPercentage;

      DebugSaveImageFromBuffer(contourByteBuffer!.Buffer, "FindLabelGaps.Contour.bmp", true);

      contourByteBuffer.Lock();
      TraceResult(continuousLineDetector.Run(contourByteBuffer.MemoryPtr, IntPtr.Zero, contourByteBuffer.Stride, contourByteBuffer.Width, contourByteBuffer.Height));
      contourByteBuffer.Unlock();

      // The divider list is framed by the configured left and right lane boundaries, with detected
      // dividers in between.
      laneDividerPositions = new List<int>();
      laneDividerPositions.Add(GD.Settings.LeftLaneBoundary);
      labelTop = GetNewLabelTopAndLaneDividerPositions(continuousLineDetector, ref laneDividerPositions);
      laneDividerPositions.Add(GD.Settings.RightLaneBoundary);

      // A label top of -1 means no usable horizontal gap; with a rotated image the found row is
      // negated.
      if (labelTop > -1)
      {
        if (GD.Settings.RotateLiveImage)
          labelTop = -labelTop;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Returns the row at the centre of the gap between labels, or -1, and appends vertical
    /// dividers in screen units. A match is a run of NumberOfConsecutiveMatches lines ending at
    /// FinalPosition.
    /// </summary>
    int GetNewLabelTopAndLaneDividerPositions(BinaryContinuousLineDetector continuousLineDetector, ref List<int> laneDividerPositions)
    {
      var scaleX = ScaleX;
      var labelTopCorrection = -1;

      if (continuousLineDetector.HasHorizontalMatches)
      {
        var horizontalMatches = continuousLineDetector.HorizontalMatches;
        var lastRowInBuffer = contourByteBuffer!.Height - 1;

        // Discards horizontal gaps that end within the first four rows or start within the last
        // four, since they are too short at the buffer edges to be reliable.
        horizontalMatches.Where(x => x.FinalPosition < 4 || x.FinalPosition - x.NumberOfConsecutiveMatches > contourByteBuffer.Height - 5).ToList().ForEach(x => horizontalMatches.Remove(x));

        // A gap starting at row 0 together with one ending at the last row forms one gap wrapped
        // around the repeat boundary.
        var gapStartingAtTop = horizontalMatches.Where(x => x.FinalPosition == x.NumberOfConsecutiveMatches - 1).FirstOrDefault();
        if (gapStartingAtTop != null)
        {
          var gapEndingAtBottom = horizontalMatches.Where(x => x.FinalPosition == lastRowInBuffer).FirstOrDefault();
          if (gapEndingAtBottom != null)
          {
            var totalGapHeight = gapStartingAtTop.NumberOfConsecutiveMatches + gapEndingAtBottom.NumberOfConsecutiveMatches;
            var halHeight = totalGapHeight / 2;

            // remove them so that they cannot used if none of the conditions match
            horizontalMatches.Remove(gapStartingAtTop);
            horizontalMatches.Remove(gapEndingAtBottom);

            // The wrapped gap is used only if no other gap is longer than both parts together.
            if (horizontalMatches.Where(x => x.NumberOfConsecutiveMatches > totalGapHeight).FirstOrDefault() == null)
            {
              if (gapStartingAtTop.NumberOfConsecutiveMatches > gapEndingAtBottom.NumberOfConsecutiveMatches)
              {
                // Top part longer: the centre lies in the top part, at half the total minus the
                // bottom part's length; a top of 30 and a bottom of 10 rows give total 40 and row
                // 10.
                labelTopCorrection = Math.Max(0, gapEndingAtBottom.FinalPosition - gapEndingAtBottom.NumberOfConsecutiveMatches - lastRowInBuffer + halHeight);
              }
              else
              {
                // Bottom part at least as long: the centre lies in the bottom part; with 500 rows,
                // a bottom of 30 and a top of 10, the bottom gap starts at 470 and the result is
                // 470 + 20 = 490.
                labelTopCorrection = Math.Min(lastRowInBuffer, gapEndingAtBottom.FinalPosition - gapEndingAtBottom.NumberOfConsecutiveMatches + 1 + halHeight);
              }
            }
          }
        }

        // Fallback to the centre of the first longest gap; a gap ending at 220 with length 40
        // gives 200, never below 0.
        if (labelTopCorrection == -1 && horizontalMatches.Count > 0)
        {
          var matchMax = continuousLineDetector.HorizontalMatches.Max(x => x.NumberOfConsecutiveMatches);
          var firstMatchWithMaximum = continuousLineDetector.HorizontalMatches.Where(x => x.NumberOfConsecutiveMatches == matchMax).First();
          var halfMaxMatch = matchMax / 2;

          labelTopCorrection = Math.Max(0, firstMatchWithMaximum.FinalPosition - halfMaxMatch);
        }
      }

      // Lane finding
      var verticalMatches = continuousLineDetector.VerticalMatches;
      Match? gap = null;
      Match? closestMatchWithConditionTrue = null; // Match, which made most recent adding into laneDividerPositions possible
      // Setting is in pixels; multiplying by ScaleX converts it to the screen units used by the
      // lane borders.
      var minimimLabelWidthInPixel = (int)(Settings.AutoMatrixDetectionSettings.MinimumLabelWidthInPixel * scaleX);
      var labelLeftScreen = LaneLeftBorderWithoutDisabledBorderLanesOnScreen;
      var labelRightScreen = LaneRightBorderWithoutDisabledBorderLanesOnScreen;
      for (var matchCounter = 0; matchCounter < verticalMatches.Count; matchCounter++)
      {
        var match = verticalMatches[matchCounter];
        // The match positions are in pixels, so they are converted to screen units to compare with
        // the lane borders.
        var position = (int)(match.FinalPosition * scaleX);
        if (position < labelLeftScreen + minimimLabelWidthInPixel) // do not start splitting at left
          continue;
        if (position > labelRightScreen - minimimLabelWidthInPixel) // do not go over borders
          break;
        // Dividers sit at the middle of the gap; a 20-pixel-wide gap at ScaleX 1 ending at 400
        // gives a divider at 390.
        var correctionHalf = (int)((match.NumberOfConsecutiveMatches / 2) * scaleX);
        if (gap == null)
        { 
          // startup process.
          // normally before lane finding container border detection (spotfinder line detection)
          // sets end of first lane area divider around the middle of the first lane
          // during calculation of spot positions. 
          // If userdefined labelling is used this position is excluded and needs to be calculated here.
          // If we do not do this the width of the first lane will be too big.
          laneDividerPositions.Add(position - correctionHalf);
          closestMatchWithConditionTrue = match;
        }
        else
        {
          var lastGapPosition = (int)(gap.FinalPosition * scaleX);
          // A gap closer than the minimum label width to the last accepted one is ignored, and the
          // accepted match stays the reference point; with width 100 and a divider at 300, a gap
          // at 350 is skipped and one at 420 is accepted.
          if (position - lastGapPosition < minimimLabelWidthInPixel)
            match = closestMatchWithConditionTrue!;
          else
          {
            laneDividerPositions.Add(position - correctionHalf);
            closestMatchWithConditionTrue = match;
          }
        }
        gap = match;
      }

      return labelTopCorrection;
    }

    /// <summary>
    /// Turns the edges from PreProcessImages into label areas and their outlines in
    /// contourByteBuffer; returns early when auto matrix detection is off, and the whole pipeline
    /// runs under guiImageAccessSyncObject.
    /// </summary>
    public void ExtractLabels(bool suppressClearingOfDisabledLanesFromContourBuffer = false)
    {
      TraceMethodName(MethodBase.GetCurrentMethod().Name!);

      if (!Settings.AutoMatrixDetectionSettings.Enabled)
      {
        return;
      }

      var roi = RoiAsRectangle;

      // Each parallel threshold task holds its own Roi, so all copies are updated.
      parallelContourFromEdges.Tasks.ForEach(x => x.Roi = roi);

      lock (guiImageAccessSyncObject)
      {
        #region Extracting edges and contours

        edgeByteBuffer!.Lock();
        contourByteBuffer!.Lock();

        // Thresholds the edge image into contourByteBuffer, overwriting the gray image
        // PreProcessImages left there.
        TraceResult(parallelContourFromEdges.Process(edgeByteBuffer.MemoryPtr, contourByteBuffer.MemoryPtr, edgeByteBuffer.Stride, edgeByteBuffer.Width, edgeByteBuffer.Height));
        DebugSaveImageFromBuffer(contourByteBuffer.Buffer, "ExtractLabels.ContourFromEdges.bmp", true);

        DebugSaveImageFromImage(userDrawnZonesImage!, "ExtractLabels.userDrawnZonesImage.bmp");
        extractedLabelsByteBuffer!.Clear();

        extractedLabelsByteBuffer!.Lock();

        if (Settings.AutoMatrixDetectionSettings.ContourProcessing)
        {
          // Contour mode: the user's drawn contour colors are written onto the thresholded edges,
          // then separated components are labelled from the Roi corner with cclLabelImage32bpp as
          // the label image.
          var userDrawnZonesBuffer = userDrawnZonesImage!.Lock();
          var cclBuffer = cclLabelImage32bpp!.Lock();

          // Before we draw newly created labels into the cclBuffer it needs to be cleared
          ImageTask.FillImageData(cclBuffer.Scan0, 0, cclBuffer.Stride * cclBuffer.Height);

          TraceResult(parallelContourDrawnByUser.Process(userDrawnZonesBuffer.Scan0, contourByteBuffer.MemoryPtr, userDrawnZonesBuffer.Stride, userDrawnZonesBuffer.Width, userDrawnZonesBuffer.Height));
          DebugSaveImageFromBuffer(contourByteBuffer.Buffer, "ExtractLabels.ContourDrawnByUser.bmp", true);

          // Note: Region labeling takes the pixel at the top, left corner of the roi for finding the first pixel
          // the user or the algorithms draws. We have to take care of the seed if the image contains as second line
          // the first line since saving the shift into the zone file.
          contourBasedLabelExtractionTask.LabelImage32bpp = cclBuffer.Scan0;
          contourBasedLabelExtractionTask.Roi = roi;
          contourBasedLabelExtractionTask.Seed = roi.Location;
          TraceResult(contourBasedLabelExtractionTask.Run(contourByteBuffer.MemoryPtr, extractedLabelsByteBuffer.MemoryPtr, contourByteBuffer.Stride, contourByteBuffer.Width, contourByteBuffer.Height));

          cclLabelImage32bpp.Unlock(cclBuffer);
          userDrawnZonesImage!.Unlock(userDrawnZonesBuffer);

          DebugSaveImageFromBuffer(extractedLabelsByteBuffer.Buffer, "ExtractLabels.BeforeInversion.bmp", true);

          // Inverting is necessary, since contour region labelling considers boundaries as background.
          TraceResult(parallelInvert.Process(extractedLabelsByteBuffer.MemoryPtr, IntPtr.Zero, extractedLabelsByteBuffer.Stride, extractedLabelsByteBuffer.Width, extractedLabelsByteBuffer.Height));
        }
        else
        {
          // Note: Flood filling takes the pixel at the top, left corner of the roi for finding the first pixel
          // the user or the algorithms draws. We have to take care of the seed if the image contains as second line
          // the first line since saving the shift into the zone file.
          floodFillBasedLabelExtractionTask.Roi = roi;
          // Flood-fill mode works on the reference image directly, starting at the Roi corner with
          // the auto matrix threshold.
          floodFillBasedLabelExtractionTask.Seed = roi.Location;
          floodFillBasedLabelExtractionTask.Threshold = Settings.AutoMatrixDetectionSettings.ThresholdAsGrayValue;
          var referenceBuffer = fullSizeSingleRepeatImage!.Lock();
          TraceResult(floodFillBasedLabelExtractionTask.Run(referenceBuffer.Scan0, extractedLabelsByteBuffer.MemoryPtr, referenceBuffer.Stride, referenceBuffer.Width, referenceBuffer.Height));
          fullSizeSingleRepeatImage.Unlock(referenceBuffer);
        }

        DebugSaveImageFromBuffer(extractedLabelsByteBuffer.Buffer, "ExtractLabels.ExtractedLabels.bmp", true);

        #endregion

        #region Extract ConturOfLabels from Gray Labering Result

        // Writes the outline of the extracted labels into contourByteBuffer.
        TraceResult(contourOfLabelsTask.Run(extractedLabelsByteBuffer.MemoryPtr, contourByteBuffer.MemoryPtr, extractedLabelsByteBuffer.Stride, extractedLabelsByteBuffer.Width, extractedLabelsByteBuffer.Height));
        DebugSaveImageFromBuffer(extractedLabelsByteBuffer.Buffer, "ExtractLabels.ContourOfLabels.bmp", true);

        // Where a label pixel is 0 and the contour pixel is background, the contour buffer
        // receives the overlay transparency value, so label areas become the semi-transparent fill
        // that contourToScreen draws.
        TraceResult(parallelGrayToGray.Process(extractedLabelsByteBuffer.MemoryPtr, contourByteBuffer.MemoryPtr, extractedLabelsByteBuffer.Stride, extractedLabelsByteBuffer.Width, extractedLabelsByteBuffer.Height));
        DebugSaveImageFromBuffer(contourByteBuffer.Buffer, "ExtractLabels.ContourTransparency.bmp", true);

        // Grows the labels and closes holes by the configured pixel sizes, writing into
        // contourByteBuffer.
        postProcessingTask.ExpansionSize = Settings.AutoMatrixDetectionSettings.ExpansionSizeInPixel;
        postProcessingTask.FillingHoleSize = Settings.AutoMatrixDetectionSettings.FillingHoleSizeInPixel;
        postProcessingTask.Run(extractedLabelsByteBuffer.MemoryPtr, contourByteBuffer.MemoryPtr, extractedLabelsByteBuffer.Stride, extractedLabelsByteBuffer.Width, extractedLabelsByteBuffer.Height);

        #endregion


        #region Unlocking the buffers
        edgeByteBuffer.Unlock();
        contourByteBuffer.Unlock();
        extractedLabelsByteBuffer!.Unlock();
        #endregion

        #region post processing
        // Disabled lanes and the areas outside the lanes are blanked unless the caller still needs
        // them for gap detection.
        if (!suppressClearingOfDisabledLanesFromContourBuffer)
          ClearDisabledLanesFromContourBuffer();
        #endregion
      }
    }

    void SwapPointers(ref IntPtr p1, ref IntPtr p2)
    {
      var swap = p1;
      p1 = p2;
      p2 = swap;
    }

    #endregion

    #region Magic Wand

    /// <summary>
    /// Flood-fills the reference from the clicked point within the enabled lanes and records a
    /// non-empty result as an undoable draw command for the given zone type.
    /// </summary>
    public void MagicWandProcessing(System.Windows.Point seed, int zoneTypeId)
    {
      var magicWandSeed = seed.ToGdiPoint();
      // The click comes in overlay coordinates, whose origin is the Roi's left edge, so the Roi X
      // is added; Roi Y is always 0.
      magicWandSeed.X += RoiAsRectangle.Left;

      floodFillTask.Seed = magicWandSeed;
      floodFillTask.Threshold = MagicWandThreshold;

      DebugSaveImageFromBuffer(magicWandByteBuffer!.Buffer, "MagicWandProcessing_BeforeRun.bmp", true);

      // Must run before the buffers are locked below, since it clears and locks the flood-bounds
      // buffer itself.
      PrepareFloodBoundsBuffer(zoneTypeId);

      magicWandByteBuffer.Lock();
      magicWandPostProcessingByteBuffer!.Lock();
      magicWandFloodBoundsByteBuffer!.Lock();
      floodFillTask.PostProcessingBuffer = magicWandPostProcessingByteBuffer.Buffer.MemoryPtr;
      floodFillTask.FloodBoundsBufferPointer = magicWandFloodBoundsByteBuffer.Buffer.MemoryPtr;
      floodFillTask.ExpansionSize = Settings.MagicWandToolSettings.ExpansionSizeInPixel;
      floodFillTask.FillingHoleSize = Settings.MagicWandToolSettings.FillingHoleSizeInPixel;
      // Restricts the fill horizontally to the pixel span of the enabled lanes.
      floodFillTask.LeftMin = LaneLeftBorderWithoutDisabledBorderLanesInPixel;
      floodFillTask.RightMax = LaneRightBorderWithoutDisabledBorderLanesInPixel;
      var referenceBuffer = fullSizeSingleRepeatImage!.Lock();
      TraceResult(floodFillTask.Run(referenceBuffer.Scan0, magicWandByteBuffer.MemoryPtr, referenceBuffer.Stride, referenceBuffer.Width, referenceBuffer.Height));
      fullSizeSingleRepeatImage.Unlock(referenceBuffer);
      magicWandByteBuffer.Unlock();
      magicWandPostProcessingByteBuffer.Unlock();
      magicWandFloodBoundsByteBuffer.Unlock();

      if (!floodFillTask.ResultRegion.IsEmpty)
      {
        ZoneEditorUndoRedo.AddCommand(new DrawRegionCommand(floodFillTask.ResultRegion, zoneTypeId));

        DebugSaveImageFromBuffer(magicWandByteBuffer.Buffer, "MagicWandProcessing_AfterRun.bmp", true);
        DebugSaveImageFromRegion(floodFillTask.ResultRegion, "MagicWandProcessing_ResultRegion.bmp", true);
      }
    }

    /// <summary>
    /// Writes 0 into the flood-bounds buffer wherever userDrawnZonesImage already holds this zone
    /// type's pen color, on a background of 255.
    /// </summary>
    protected void PrepareFloodBoundsBuffer(int zoneTypeId)
    {
      magicWandFloodBoundsByteBuffer!.Clear(255);

      DebugSaveImageFromImage(userDrawnZonesImage!, "PrepareFloodBoundsBuffer_userDrawnZonesImage.bmp");
      parallelUserDataToFloodBoundsBufferTasks!.Tasks.ForEach(x => x.ColorsToCheck = new List<Color>() { DrawPenCommand.Pens[zoneTypeId].Color });

      var userDataBuffer = userDrawnZonesImage!.Lock();
      magicWandFloodBoundsByteBuffer.Lock();
      TraceResult(parallelUserDataToFloodBoundsBufferTasks.Process(userDataBuffer.Scan0, magicWandFloodBoundsByteBuffer.MemoryPtr, userDataBuffer.Stride, userDataBuffer.Width, userDataBuffer.Height));
      userDrawnZonesImage.Unlock(userDataBuffer);
      magicWandFloodBoundsByteBuffer.Unlock();
      DebugSaveImageFromBuffer(magicWandFloodBoundsByteBuffer.Buffer, "PrepareFloodBoundsBuffer_magicWandFloodBoundsByteBuffer.bmp", true);
    }

    /// <summary>
    /// Paints every pixel that is 0 in the magic wand buffer with the matrix pen color into the
    /// given zone image; other pixels stay unchanged.
    /// </summary>
    public void CopyFromMagicWand(Image zoneBufferImage)
    {
      var buffer = zoneBufferImage.Lock();
      magicWandByteBuffer!.Lock();
      var gtc = new GrayToColor() { Roi = new Rectangle(0, 0, buffer.Width, buffer.Height), TargetImageSize = new Size(buffer.Width, buffer.Height), GrayValuesToCheck = new List<byte>() { 0 }, ColorsToSet = new List<Color>() { DrawPenCommand.PenColorMatrix } };
      TraceResult(gtc.Run(magicWandByteBuffer.MemoryPtr, buffer.Scan0, magicWandByteBuffer.Stride, magicWandByteBuffer.Width, magicWandByteBuffer.Height));
      magicWandByteBuffer.Unlock();
      zoneBufferImage.Unlock(buffer);
    }

    #endregion

    #region Public utilitly methods

    /// <summary>
    /// Renders the reference, pixel map and auto matrix contours into the WPF overlay, then masks
    /// the disabled lanes; rectangleToUpdate, in overlay coordinates, limits the redraw, but the
    /// whole Roi is marked dirty.
    /// </summary>
    public void FillOverlayBuffer(Rectangle? rectangleToUpdate = null)
    {
      TraceMethodName(MethodBase.GetCurrentMethod()!.Name);

      lock (guiImageAccessSyncObject)
      {
        #region Pixel Mapping of Zone Data

        var referenceBuffer = fullSizeSingleRepeatImage!.Lock();
        var overlayBuffer = OverlayWriteableBitmap!;
        var roi = Roi;
        // With all zones selected the overlay draws the merged image built by
        // ChangeAllZonesSelectedState instead of the individual zones.
        Image pixelMapImageToUse = allZonesSelected ? cclLabelImage32bpp! : userDrawnZonesImage!;
        extractedLabelsByteBuffer!.Lock();

        DebugSaveImageFromImage(pixelMapImageToUse, $"FillOverlayBuffer.pixelMapImageToUse_{(allZonesSelected ? "cclLabelImage32bpp" : "userDrawnZonesImage")}.bmp");

        var roiSize = new Size(roi.Width, roi.Height);
        drawOverlayTask.ResultImagePointer = extractedLabelsByteBuffer.MemoryPtr;
        drawOverlayTask.OverlayOpaqueness = 1;
        drawOverlayTask.OverlayColors = allZonesSelected ? overlayColorsAllZonesSelected : overlayColors;
        drawOverlayTask.SourceImageOffset = new Point(LaneLeftBorderWithoutDisabledBorderLanesInPixel, 0);
        drawOverlayTask.TargetImageSize = roiSize;
        if (!rectangleToUpdate.HasValue)
        {
          drawOverlayTask.Roi = new Rectangle(new Point(), roiSize);
        }
        else
        {
          // Moves the Roi to overlay coordinates before clipping; with borders at 240 and width
          // 1600, a request at X 1550 and width 100 is clipped to width 50.
          var extendedRoi = RoiAsRectangle;
          extendedRoi.X -= LaneLeftBorderWithoutDisabledBorderLanesInPixel;
          var combinedRectange = Rectangle.Intersect(rectangleToUpdate.Value, extendedRoi);
          drawOverlayTask.Roi = combinedRectange;
        }
        var pixelMapBuffer = pixelMapImageToUse.Lock();
        drawOverlayTask.PixelMap = pixelMapBuffer.Scan0;

        DebugSaveImageFromWriteableBitmap(overlayBuffer, "FillOverlayBuffer.overlayBitmap_Before.bmp");

        overlayBuffer.Lock();
        TraceResult(drawOverlayTask.Run(referenceBuffer.Scan0, overlayBuffer.BackBuffer, referenceBuffer.Stride, referenceBuffer.Width, referenceBuffer.Height));

        if (Settings.AutoMatrixDetectionSettings.Enabled && !allZonesSelected)
        {
          // Show auto matrix labels
          AutoMatrixDataToZoneEditor(overlayBuffer.BackBuffer, overlayBuffer.PixelWidth, overlayBuffer.PixelHeight);
        }

        if (!allZonesSelected)
        {
          // Overlay disabled lanes 
          DisabledLanesToTarget(overlayBuffer.BackBuffer, overlayBuffer.BackBufferStride, roi.Width, roi.Height, 0, new AssignWithTransparencyUint(), Settings.MaskColor, false, true, true);
        }

        overlayBuffer.AddDirtyRect(new Int32Rect(0, 0, roi.Width, roi.Height));
        overlayBuffer.Unlock();

        extractedLabelsByteBuffer!.Unlock();
        pixelMapImageToUse.Unlock(pixelMapBuffer);
        fullSizeSingleRepeatImage.Unlock(referenceBuffer);

        DebugSaveImageFromWriteableBitmap(overlayBuffer, "FillOverlayBuffer.overlayBitmap_After.bmp");

        #endregion
      }
    }

    /// <summary>
    /// Adjusts a freshly drawn line to join nearby contours; if the configured distance is 0 or
    /// less the line is returned unchanged.
    /// </summary>
    public ImageUI.LineStruct PostProcessDrawnContour(ImageUI.LineStruct line, List<ImageUI.LineStruct> drawnEdges)
    {
      var maximumDistanceToConnectLines = Settings.AutoMatrixDetectionSettings.ContourNeighbourhoodDetectionMaximumDistanceInPixel;
      var result = line;
      if (maximumDistanceToConnectLines > 0)
      {
        // connect if near to existing contour
        result = GraphicCalculations.ConnectToClosestLine(line, drawnEdges, maximumDistanceToConnectLines);
        // Snapping to an existing drawn line failed, so both ends are moved toward the closest
        // foreground pixel of contourByteBuffer within the same distance.
        if (result == line)
        {
          // connect with pixel near to line
          var l = result;
          var x1 = l.X1;
          var y1 = l.Y1;
          var x2 = l.X2;
          var y2 = l.Y2;
          contourByteBuffer!.Lock();
          BinaryImageTask.GetClosestForegroundPixelToLine(ref x1, ref y1, ref x2, ref y2, maximumDistanceToConnectLines, contourByteBuffer.MemoryPtr, contourByteBuffer.Stride, contourByteBuffer.Width, contourByteBuffer.Height);
          contourByteBuffer.Unlock();
          result = new LineStruct(x1, y1, x2, y2);
        }
      }
      return result;
    }

    /// <summary>
    /// Sets the outer areas and each disabled lane in contourByteBuffer to 255; with no such
    /// rectangles the buffer is left untouched.
    /// </summary>
    public void ClearDisabledLanesFromContourBuffer()
    {
      var rectangles = GetLaneRectangles(fullWidth, 0);
      if (rectangles.Count < 1)
        return;
      var targetBuffer = contourByteBuffer!;
      parallelRectanglesToGray.Tasks.ForEach(x =>
      {
        x.Rectangles = rectangles;
        x.AssignOperator = new AssignEqualsByte();
        x.ColorToSet = 255;
      });
      targetBuffer.Lock();
      TraceResult(parallelRectanglesToGray.Process(targetBuffer.MemoryPtr, IntPtr.Zero, targetBuffer.Stride, targetBuffer.Width, targetBuffer.Height));
      targetBuffer.Unlock();
    }

    public void ClearMagicWandBuffer()
    {
      magicWandByteBuffer!.Clear(255);
    }

    /// <summary>
    /// The drag offset is baked into the pixel map before saving, so the saved file holds the
    /// shifted zones.
    /// </summary>
    public void CompleteEditing()
    {
      ClearMagicWandBuffer();
      ApplyPixelMapShiftToUserDrawnZones();
      GD.SaveZonePixelMap(userDrawnZonesImage!);
    }

    public Image ImageFromZonePixelMap()
    {
      return new Image(GD.Memory.mZonePixelMap.ToBitmap(false), "temp");
    }

    /// <summary>
    /// Takes ownership of image and disposes the previous one.
    /// </summary>
    public void SetNewUserDrawnImage(Image image)
    {
      userDrawnZonesImage?.Dispose();
      userDrawnZonesImage = image;
    }

    /// <summary>
    /// Selecting builds cclLabelImage32bpp as one matrix-colored picture of every pixel-map zone
    /// and every given shape; shapesToMove must be non-null then. Deselecting only clears the flag,
    /// and FillOverlayBuffer switches back to userDrawnZonesImage.
    /// </summary>
    public void ChangeAllZonesSelectedState(bool selected, List<nqShape>? shapesToMove = null)
    {
      if (selected)
      {
        userDrawnZonesImage!.CopyTo(cclLabelImage32bpp!);

        DebugSaveImageFromImage(cclLabelImage32bpp!, $"ChangeAllZonesSelectedState.cclImage_BeforeFillShapes.bmp");
        DebugSaveImageFromImage(UserDrawnZonesImage!, $"ChangeAllZonesSelectedState.userDrawnZones.bmp");

        var userDrawnZonesBuffer = userDrawnZonesImage!.Lock();
        var cclBuffer = cclLabelImage32bpp!.Lock();

        // During this conversion cclBuffer will be cleared before results are copied into it.
        ImageTask.FillImageData(cclBuffer.Scan0, 255, cclBuffer.Stride * cclBuffer.Height);

        TraceResult(parallelUserDrawnZonesToAllZonesSelected.Process(userDrawnZonesBuffer.Scan0, cclBuffer.Scan0, userDrawnZonesBuffer.Stride, userDrawnZonesBuffer.Width, userDrawnZonesBuffer.Height));

        cclLabelImage32bpp!.Unlock(cclBuffer);
        userDrawnZonesImage!.Unlock(userDrawnZonesBuffer);

        DebugSaveImageFromImage(cclLabelImage32bpp!, $"ChangeAllZonesSelectedState.cclImage_AfterUserDrawnZonesAdded.bmp");

        foreach (var shape in shapesToMove!)
        {
          if (shape is nqShapeRectangle)
          {
            // Shape coordinates include the rotation offset; the image does not, so each box is
            // moved left by it.
            cclLabelImage32bpp!.FillRectangle(DrawPenCommand.BrushMatrix, BoundingBoxConsiderBufferXOffsetRotation(shape));
          }
          else if (shape is nqShapeEllipse)
          {
            cclLabelImage32bpp!.FillEllipse(DrawPenCommand.BrushMatrix, BoundingBoxConsiderBufferXOffsetRotation(shape));
          }
          else if (shape is nqShapePolygon)
          {
            cclLabelImage32bpp!.FillPolygon(DrawPenCommand.BrushMatrix, PolygonPointsConsiderBufferXOffsetRotation(shape));
          }
        }
        DebugSaveImageFromImage(cclLabelImage32bpp!, $"ChangeAllZonesSelectedState.cclImage_AfterShapesAdded.bmp");
      }
      allZonesSelected = selected;
    }

    /// <summary>
    /// A box at X 300 becomes X 252 when BufferXOffsetRotation is 48.
    /// </summary>
    Rectangle BoundingBoxConsiderBufferXOffsetRotation(nqShape shape)
    {
      var boundingBox = shape.BoundingBox;
      boundingBox.X -= BufferXOffsetRotation;
      return boundingBox;
    }

    Point[] PolygonPointsConsiderBufferXOffsetRotation(nqShape shape)
    {
      // ToArray yields a new array of value-type points, so shifting them leaves the shape's own
      // points unchanged.
      var points = (shape as nqShapePolygon)!.PolygonPoints.ToArray();
      for (int i = 0; i < points.Count(); i++)
      {
        points[i].X -= BufferXOffsetRotation;
      }
      return points;
    }

    /// <summary>
    /// Combines the shape boxes with the non-background extent found in cclLabelImage32bpp, limits
    /// it to the enabled lanes, stores it in BoundingBoxOfAllZones and reports whether it has a
    /// positive size.
    /// </summary>
    public bool DetermineCurrentZoneBoundaries(List<nqShape> shapes)
    {
      // fills BoundingBoxOfAllZones
      int left = Int32.MaxValue;
      int top = Int32.MaxValue;
      int right = 0;
      int bottom = 0;

      foreach (var shape in shapes)
      {
        var boundingBox = shape.BoundingBox;
        left = Math.Min(left, boundingBox.Left);
        top = Math.Min(top, boundingBox.Top);
        right = Math.Max(right, boundingBox.Right);
        bottom = Math.Max(bottom, boundingBox.Bottom);
      }

      var result = Rectangle.FromLTRB(left, top, right, bottom);

      var referenceBuffer = cclLabelImage32bpp!.Lock();
      boundingBoxFromUserDrawnZonesTask.Run(referenceBuffer.Scan0, IntPtr.Zero, referenceBuffer.Stride, referenceBuffer.Width, referenceBuffer.Height);

      var editorCoordinatesBoudingBox = boundingBoxFromUserDrawnZonesTask.Boundary;
      var allZonesBoundingBox = result;
      // The image extent is merged only when pixels were actually found.
      if (editorCoordinatesBoudingBox.Width > 0 && editorCoordinatesBoudingBox.Height > 0)
      {
        allZonesBoundingBox = Rectangle.Union(result, editorCoordinatesBoudingBox);
      }

      // Raises X to the left lane border and caps the width at the lane span; the width is not
      // reduced when X moves.
      allZonesBoundingBox.X = Math.Max(LaneLeftBorderWithoutDisabledBorderLanesInPixel, allZonesBoundingBox.X);
      allZonesBoundingBox.Width = Math.Min(LaneRightBorderWithoutDisabledBorderLanesInPixel - LaneLeftBorderWithoutDisabledBorderLanesInPixel, allZonesBoundingBox.Width);
      cclLabelImage32bpp!.Unlock(referenceBuffer);
      BoundingBoxOfAllZones = allZonesBoundingBox;
      return allZonesBoundingBox.Width > 0 && allZonesBoundingBox.Height > 0;
    }

    #endregion

    #region Private utility methods

    /// <summary>
    /// Bakes the drag offset into the pixel map: the shifted part of userDrawnZonesImage is copied
    /// into the cleared map, the offset reset to 0 and the image rebuilt from the map. Does nothing
    /// when the offset is zero.
    /// </summary>
    private void ApplyPixelMapShiftToUserDrawnZones()
    {
      var offset = new Point((int)-PixelMapShift.X, (int)-PixelMapShift.Y);
      if (offset == new Point())
        return;

      lock (guiImageAccessSyncObject)
      {
        var dstBuffer = GD.Memory.mZonePixelMap;
        dstBuffer.Clear(255);

        DebugSaveImageFromImage(userDrawnZonesImage!, "ApplyPixelMapShiftToUserDrawnZones_1_userDrawnZonesImage.bmp");

        var srcBuffer = userDrawnZonesImage!.Lock();

        dstBuffer.Lock();

        // A shift of 20 gives offset -20: the copy reads from column 20 on, with the width reduced
        // by 20, and writes to column 0.
        var roiX = -offset.X;
        var roiY = -offset.Y;
        var roiWidth = srcBuffer.Width;
        var roiHeight = srcBuffer.Height;
        Get1DValidRange(ref roiX, ref roiWidth);
        Get1DValidRange(ref roiY, ref roiHeight);

        var copy = new CopyImagePart()
        {
          Roi = new Rectangle(roiX, roiY, roiWidth, roiHeight),
          TargetImageSize = new Size(srcBuffer.Width, srcBuffer.Height),
          TargetImageOffset = offset,
        };

        TraceResult(copy.Run(srcBuffer.Scan0, dstBuffer.MemoryPtr, srcBuffer.Stride, srcBuffer.Width, srcBuffer.Height));

        dstBuffer.Unlock();
        userDrawnZonesImage.Unlock(srcBuffer);
        drawOverlayTask.PixelMapOffset = new System.Windows.Point(0, 0);
        SetNewUserDrawnImage(ImageFromZonePixelMap());
        DebugSaveImageFromImage(userDrawnZonesImage, "ApplyPixelMapShiftToUserDrawnZones_2_userDrawnZonesImage.bmp");
      }
    }

    /// <summary>
    /// Clips a range to start at 0: start 20 and extent 1000 give 20 and 980, start -20 gives 0 and
    /// 980.
    /// </summary>
    void Get1DValidRange(ref int start, ref int extension)
    {
      if (start > 0)
      {
        extension -= start;
      }
      else
      {
        extension += start;
        start = 0;
      }
    }
    #endregion

    #region Zone Editor Image Handling

    /// <summary>
    /// Rebuilds userDrawnZonesImage from the stored pixel map with the undo/redo history replayed
    /// onto it; beforeLabelExtraction chooses which replay the history performs.
    /// </summary>
    public void UpdateDrawnObjectsInZoneEditor(bool beforeLabelExtraction)
    {
      // The shift will be applied later when rendering the overlay image and when saving to the file system.
      var zoneBufferImage = ImageFromZonePixelMap();
      DebugSaveImageFromImage(zoneBufferImage, "UpdateDrawnObjectsInZoneEditor.zoneBufferImagInit.bmp");

      DebugSaveImageFromImage(zoneBufferImage, "UpdateDrawnObjectsInZoneEditor.zoneBufferImageWithMagicWandAreas.bmp");

      DebugSaveImageFromImage(this.UserDrawnZonesImage!, "UpdateDrawnObjectsInZoneEditor.UserDrawnZonesImage_BeforeUpdate.bmp");
      // The image shift will be applied later when rendering the overlay image and when saving to the file system.
      using (var graphics = Graphics.FromImage(zoneBufferImage.Bitmap))
      {
        if (beforeLabelExtraction)
          ZoneEditorUndoRedo.DoBeforeLabelExtraction(graphics);
        else
          ZoneEditorUndoRedo.Do(graphics);
      }
      SetNewUserDrawnImage(zoneBufferImage);

      DebugSaveImageFromImage(this.UserDrawnZonesImage!, "UpdateDrawnObjectsInZoneEditor.UserDrawnZonesImage_AfterUpdate.bmp");
    }

    /// <summary>
    /// Paints zones onto a main-window image: auto matrix contours first unless hidden, then the
    /// pixel-map zones over them, then disabled lanes on top.
    /// </summary>
    public void DynamicDataToMainWindow(Image targetImage, bool hideAutoMatrix)
    {
      if (!Enabled)
        return;

      var settings = Settings;
      // With rotation the camera offset counts from the bottom: repeat 1000 and camera Y 300 give
      // 700.
      var targetOffsetY = GD.Settings.RotateLiveImage ? repeatHeight - GD.Production.CameraRepeatY : GD.Production.CameraRepeatY;

      var roi = RoiAsRectangle;
      // Pen colors of the pixel map map to the configured display colors in the same order:
      // matrix, secondary, mask.
      var task = new ColorToColor()
      {
        Roi = roi,
        TargetImageSize = new Size(targetImage.Width, targetImage.Height),
        TargetImageOffset = new Point(0, targetOffsetY), // The plc settings for the camera offset are used.
        AssignOperator = new AssignWithTransparencyUint(),
        CompareOperator = new CompareEqualsColor(),
        ColorsToCheck = zoneColorsPixelMap,
        ColorsToSet = new List<Color>() { settings.MatrixColor, settings.SecondaryZoneColor, settings.MaskColor }
      };

      lock (guiImageAccessSyncObject)
      {
        var targetBuffer = targetImage.Lock();
        var zoneBuffer = userDrawnZonesImage!.Lock();

        if (!hideAutoMatrix)
        {
          // Show auto matrix labels
          AutoMatrixDataToMainWindow(targetBuffer.Scan0, targetBuffer.Width, targetBuffer.Height, targetOffsetY);
        }

        task.Execute(zoneBuffer.Scan0, targetBuffer.Scan0, zoneBuffer.Stride, zoneBuffer.Width, zoneBuffer.Height);

        userDrawnZonesImage.Unlock(zoneBuffer);

        DebugSaveImageFromImage(targetImage, "DynamicDataToMainWindow.targetImage_0-initial.bmp");
        DebugSaveImageFromBuffer(contourByteBuffer!.Buffer, "DynamicDataToMainWindow.contourByteBuffer.bmp", true);
        DebugSaveImageFromImage(targetImage, "DynamicDataToMainWindow.targetImage_1-autoMatrix_.bmp");

        // Overlay disabled lanes 
        DisabledLanesToTarget(targetBuffer.Scan0, targetBuffer.Stride, targetBuffer.Width, targetBuffer.Height, targetOffsetY, new AssignWithTransparencyUint(), GD.SystemSettings.ZoneProcessingConfiguration.MaskColor);

        targetImage.Unlock(targetBuffer);
        DebugSaveImageFromImage(targetImage, "DynamicDataToMainWindow.targetImage_2-disabledLanes.bmp");
      }
    }

    void AutoMatrixDataToZoneEditor(IntPtr targetImagePointer, int targetWidth, int targetHeight)
    {
      // Overlay images start at the first enabled lane, so the source Roi starts there and the
      // target offset moves it back to column 0.
      contourToScreen.Roi = new Rectangle(LaneLeftBorderWithoutDisabledBorderLanesInPixel, 0, targetWidth, targetHeight);
      contourToScreen.TargetImageOffset = new Point(-LaneLeftBorderWithoutDisabledBorderLanesInPixel, 0);
      contourToScreen.TargetImageSize = new Size(targetWidth, targetHeight);
      AutoMatrixDataToTargetImage(targetImagePointer, contourToScreen);
    }

    /// <summary>
    /// Writes the auto matrix contours into an inspection zone buffer in the current zone type's
    /// color; with doRotate180 the buffer is turned before and turned back after, and the target is
    /// shifted by BufferXOffsetRotation.
    /// </summary>
    public void AutoMatrixDataToInspectionZones(ExclusiveNativeBuffer inspectionZones, bool doRotate180)
    {
      if (!Settings.AutoMatrixDetectionSettings.Enabled)
        return;

      inspectionZones.Lock();

      contourToInspectionZones.Roi = new Rectangle(0, 0, inspectionZones.ColumnsInUse, inspectionZones.RowsInUse);
      contourToInspectionZones.TargetImageSize = new Size(inspectionZones.ColumnsInUse, inspectionZones.RowsInUse);
      contourToInspectionZones.ColorsToSet = CurrentContourToInspectionZoneColorsToSet;
      contourToInspectionZones.AssignOperator = CurrentContourToInspectionZoneAssignOperator;
      contourToInspectionZones.TargetImageOffset = new Point(doRotate180 ? BufferXOffsetRotation : 0, 0);
      if (doRotate180)
        Rotate180(inspectionZones);
      AutoMatrixDataToTargetImage(inspectionZones.MemoryPtr, contourToInspectionZones, doRotate180);
      if (doRotate180)
        Rotate180(inspectionZones);

      inspectionZones.Unlock();
    }

    // The contours lie as the rotated, left-shifted reference shows them: they are drawn into the buffer turned the same way.
    static unsafe void Rotate180(ExclusiveNativeBuffer buffer)
    {
      uint* cells = (uint*)buffer.MemoryPtr;
      int columns = buffer.ColumnsInUse;
      int rows = buffer.RowsInUse;
      for (int i = 0, j = columns * rows - 1; i < j; i++, j--)
      {
        uint* a = cells + i / columns * buffer.Width + i % columns;
        uint* b = cells + j / columns * buffer.Width + j % columns;
        var swap = *a;
        *a = *b;
        *b = swap;
      }
    }

    /// <summary>
    /// Targets the full-width main image, so the Roi keeps its X and only the vertical camera
    /// offset is applied.
    /// </summary>
    void AutoMatrixDataToMainWindow(IntPtr targetImagePointer, int targetWidth, int targetHeight, int targetOffsetY)
    {
      contourToScreen.Roi = RoiAsRectangle;
      contourToScreen.TargetImageOffset = new Point(0, targetOffsetY);
      contourToScreen.TargetImageSize = new Size(targetWidth, targetHeight);
      contourToScreen.ColorsToSet = CurrentContourToScreenZoneColorsToSet;
      AutoMatrixDataToTargetImage(targetImagePointer, contourToScreen);
    }

    List<Color> CurrentContourToScreenZoneColorsToSet => Settings.AutoMatrixDetectionSettings.ZoneType switch { ZoneType.Mask => contourToScreenColorsMask, ZoneType.Secondary => contourToScreenColorsSecondary, _ => contourToScreenColorsMatrix };

    void AutoMatrixDataToTargetImage(IntPtr targetImagePointer, GrayToColor contourDrawingTask, bool doRotate180 = false)
    {
      DebugSaveImageFromBuffer(contourByteBuffer!.Buffer, "AutoMatrixDataToTargetImage_ContourBufferInput.bmp", true);

      contourByteBuffer.Lock();
      TraceResult(contourDrawingTask.Run(contourByteBuffer.MemoryPtr, targetImagePointer, contourByteBuffer.Stride, contourByteBuffer.Width, contourByteBuffer.Height));
      contourByteBuffer.Unlock();
    }

    /// <summary>
    /// Paints the rectangles from GetLaneRectangles in one color; returns early when there are
    /// none.
    /// </summary>
    void DisabledLanesToTarget(IntPtr targetImagePointer, int targetStride, int targetWidth, int targetHeight, int targetOffsetY, IAssignOperator<uint> assignOperator, Color colorToSet, bool applyXOffset = false, bool suppressOuterLaneAreas = false, bool firstEnabledLaneLeftToOrigin = false)
    {
      var rectangles = GetLaneRectangles(targetWidth, targetOffsetY, true, suppressOuterLaneAreas, firstEnabledLaneLeftToOrigin);
      if (rectangles.Count == 0)
        return;

      rectanglesToColorTask.Rectangles = rectangles;
      rectanglesToColorTask.AssignOperator = assignOperator;
      rectanglesToColorTask.ColorToSet = colorToSet;
      rectanglesToColorTask.Roi = new Rectangle(0, 0, targetWidth, targetHeight);
      TraceResult(rectanglesToColorTask.Run(targetImagePointer, IntPtr.Zero, targetStride, targetWidth, targetHeight));
    }

    /// <summary>
    /// Builds rectangles in pixels for the area left of lane 0, each disabled lane and the area
    /// right of the enabled lanes, all with the Roi height at targetOffsetY; enabled lanes are
    /// never added. lanes must hold an entry at index numberOfLanes.
    /// </summary>
    List<Rectangle> GetLaneRectangles(int targetImageWidth, int targetOffsetY, bool disabledLanesOnly = false, bool suppressOuterLaneAreas = false, bool firstEnabledLaneLeftToOrigin = false)
    {
      var lanes = GD.Settings.Lanes;
      var numberOfLanes = GD.Settings.NumberOfLanes;
      var result = new List<Rectangle>();
      var height = Roi.Height;
      var xOffset = 0;

      if (firstEnabledLaneLeftToOrigin)
      {
        // move rectangles, so that first enabled lane starts at zero
        var firstLaneOffset = 0;
        for (int i = 0; i < numberOfLanes; i++)
        {
          var lane = lanes[i];
          if (lane.enabled)
          {
            firstLaneOffset = GetScaledLanePosition(lane.left_pos);
            break;
          }
        }
        xOffset -= firstLaneOffset;
      }

      if (!suppressOuterLaneAreas && lanes[0].left_pos > 0)
      {
        result.Add(new Rectangle(xOffset, targetOffsetY, GetScaledLanePosition(lanes[0].left_pos), height));
      }

      var indexOfPreviousDisabledLane = Int32.MaxValue;

      for (int i = 0; i < numberOfLanes; i++)
      {
        var lane = lanes[i];
        if (disabledLanesOnly && lane.enabled)
          continue;

        var nextLane = lanes[i + 1];
        var isLastLane = i == numberOfLanes - 1;
        // The last lane reaches to the right border of the enabled lanes rather than to a
        // following entry.
        var width = !isLastLane ? nextLane.left_pos - lane.left_pos : LaneRightBorderWithoutDisabledBorderLanesOnScreen - lane.left_pos;
        if (!lane.enabled)
        {
          result.Add(new Rectangle(xOffset + GetScaledLanePosition(lane.left_pos), targetOffsetY, GetScaledLanePosition(width), height));
          // Rounding can leave a gap between consecutive disabled lanes; the previous rectangle is
          // widened to meet this one, e.g. by 1 when it ends at 300 and this lane starts at 301.
          if (indexOfPreviousDisabledLane == i - 1)
          {
            // there are more than one consecutively disabled lanes
            var index = result.Count - 2;
            var lastRectangle = result[index];
            var widthAdjustment = GetScaledLanePosition(lane.left_pos) - (lastRectangle.Right - xOffset);
            if (widthAdjustment > 0)
            {
              lastRectangle.Width += widthAdjustment;
              result[index] = lastRectangle;
            }
          }
          indexOfPreviousDisabledLane = i;
        }
      }

      if (!suppressOuterLaneAreas)
      {
        var rightLaneBoundaryInPixel = LaneRightBorderWithoutDisabledBorderLanesInPixel;
        if (rightLaneBoundaryInPixel < targetImageWidth)
        {
          result.Add(new Rectangle(xOffset + rightLaneBoundaryInPixel, targetOffsetY, targetImageWidth - rightLaneBoundaryInPixel, height));
        }
      }

      return result;
    }

    /// <summary>
    /// Rounds rather than truncates, and Math.Round rounds halves to even: 121 at ScaleX 0.4 gives
    /// 302.5 and thus 302.
    /// </summary>
    int GetScaledLanePosition(int lanePosition)
    {
      return (int)Math.Round(lanePosition / ScaleX);
    }

    #endregion

    #region Tracing

    private void TraceMethodName(string methodName)
    {
      if (tracingDisabled)
        return;

      InternalTrace.WriteLine("");
      InternalTrace.WriteLine(methodName);
      InternalTrace.WriteLine(new string('-', methodName.Length));
    }

    /// <summary>
    /// Returns the measured milliseconds, or 0 while tracing is disabled.
    /// </summary>
    double TraceResult(ImageTaskResult result)
    {
      if (tracingDisabled)
        return 0.0;

      double result1 = result.ProcessingTime.TotalMilliseconds;
      InternalTrace.WriteLine("'{0}' required {1} ms", result.TaskName, result1);

      return result1;
    }

    /// <summary>
    /// Returns the parallel milliseconds, or 0 while tracing is disabled.
    /// </summary>
    int TraceResult(ParallelTaskResult result)
    {
      if (tracingDisabled)
        return 0;

      int result1 = result.MillisecondsElapsedParallel;
      InternalTrace.WriteLine("{0} parallel tasks of '{1}' required {2} ms (instead of {3} ms)", result.NumberOfTasks, result.TaskName, result1, result.MillisecondsElapsedSequential);

      return result1;
    }
    #endregion

    #region Buffer And Task Initialization

    /// <summary>
    /// Rebuilds every task for the current size; the threshold and drawn-contour tasks take their
    /// size from edgeByteBuffer and userDrawnZonesImage, so InitializeBuffers must have run. The
    /// new drawOverlayTask does not inherit the previous instance's PixelMapOffset.
    /// </summary>
    void InitTasks(int fullWidth, int repeatHeight)
    {
      int sequentialNumberOfTasks = 3;
      int parallelNumberOfTasks = 3;

      parallelSmoothImage = new ParallelTaskManager<TubeBase.ImageProcessing.KernelProcessing>(sequentialNumberOfTasks, parallelNumberOfTasks, fullWidth, repeatHeight);
      parallelSmoothImage.Tasks.ForEach(x => { x.KernelProcessor = new MeanProcessor(); x.IsGray = true; });

      parallelFindEdges = new ParallelTaskManager<KernelProcessing>(sequentialNumberOfTasks, parallelNumberOfTasks, fullWidth, repeatHeight);
      parallelFindEdges.Tasks.ForEach(x => { x.KernelProcessor = new SobelProcessor(); x.IsGray = true; });

      parallelColorToGrayConversion = new ParallelTaskManager<ColorToGrayConversion>(sequentialNumberOfTasks, parallelNumberOfTasks, fullWidth, repeatHeight);
      parallelColorToGrayConversion.Tasks.ForEach(x => { x.Mode = ImageTask.ColorToGrayConversionMode.Maximum; });

      parallelUserDataToFloodBoundsBufferTasks = new ParallelTaskManager<ColorToGray>(sequentialNumberOfTasks, parallelNumberOfTasks, fullWidth, repeatHeight);
      parallelUserDataToFloodBoundsBufferTasks.Tasks.ForEach(x =>
      {
        x.GrayValuesToSet = new List<byte>() { 0 };
        x.CompareOperator = new CompareEqualsColor();
      });

      // Tasks start with the current auto matrix threshold; the AutoMatrixThreshold setter
      // refreshes them later.
      parallelContourFromEdges = new ParallelTaskManager<Thresholding>(sequentialNumberOfTasks, parallelNumberOfTasks, edgeByteBuffer!.Width, edgeByteBuffer.Height);
      parallelContourFromEdges.Tasks.ForEach(x => { x.Thresholds = AutoMatrixColorThreshold; });

      parallelContourDrawnByUser = new ParallelTaskManager<ColorToGray>(sequentialNumberOfTasks, parallelNumberOfTasks, userDrawnZonesImage!.Width, userDrawnZonesImage!.Height);
      parallelContourDrawnByUser.Tasks.ForEach(x =>
      {
        x.ColorsToCheck = drawnContourColorsFromOverlay;
        x.GrayValuesToSet = drawnContourGrayValuesToSet;
      });

      contourBasedLabelExtractionTask.IsExclusionCriterionWidthOrHeight = Settings.AutoMatrixDetectionSettings.LabelExtractionBlobExclusionCriterionWidthOrHeight;
      contourBasedLabelExtractionTask.MinimumSize = Settings.AutoMatrixDetectionSettings.LabelExtractionBlobMinimumSize;

      parallelInvert = new ParallelTaskManager<BinaryInvert>(sequentialNumberOfTasks, parallelNumberOfTasks, fullWidth, repeatHeight);

      contourOfLabelsTask = new BinaryContour();
      parallelGrayToGray = new ParallelTaskManager<GrayToGray>(sequentialNumberOfTasks, parallelNumberOfTasks, fullWidth, repeatHeight);
      parallelGrayToGray.Tasks.ForEach(x =>
      {
        x.CheckTargetPixelForBackground = true;
        x.GrayValuesToCheck = new List<byte>() { 0 };
        x.GrayValuesToSet = new List<byte>() { Settings.PixelMapOverlayTransparency };
      });

      // Colors in the order matrix, secondary, mask, all-zones-selected, with the pixel-map
      // transparency value and 0.5 as further parameters.
      drawOverlayTask = new OverlayFromThreshold(new Color[] { Settings.MatrixColor, Settings.SecondaryZoneColor, Settings.MaskColor, Settings.AllZonesSelectedColor }, Settings.PixelMapOverlayTransparency, 0.5);

      parallelRectanglesToGray = new ParallelTaskManager<RectanglesToGray>(sequentialNumberOfTasks, parallelNumberOfTasks, fullWidth, repeatHeight);
      rectanglesToColorTask = new RectanglesToColor();

      parallelUserDrawnZonesToAllZonesSelected = new ParallelTaskManager<ColorToColor>(sequentialNumberOfTasks, parallelNumberOfTasks, fullWidth, repeatHeight);
      parallelUserDrawnZonesToAllZonesSelected.Tasks.ForEach(x =>
      {
        x.AssignOperator = new AssignEqualsUint();
        x.ColorsToCheck = zoneColorsPixelMap;
        x.ColorsToSet = zoneColorsMatrix3;
        x.TargetImageSize = new Size(fullWidth, repeatHeight);
      });

      // Matrix and secondary pen colors become their inspection zone colors; the keep-blue assign
      // operator is used for them.
      paralleCopyMatrixAndSecondaryZonesToInspectionBuffer = new ParallelTaskManager<ColorToColor>(sequentialNumberOfTasks, parallelNumberOfTasks, fullWidth, repeatHeight);
      paralleCopyMatrixAndSecondaryZonesToInspectionBuffer.Tasks.ForEach(x =>
      {
        x.AssignOperator = new AssignEqualsUintKeepBlue();
        x.ColorsToCheck = zoneColorsMatrixAndSecondary;
        x.ColorsToSet = zoneColorsMatrixAndSecondaryInspectionZoneBuffer;
        x.TargetImageSize = new Size(fullWidth, repeatHeight);
      });

      // Mask pen color becomes the inspection mask color with a plain assign, and it runs after
      // the copy above, so mask pixels replace what was written before.
      paralleClearMaskInInspectionBuffer = new ParallelTaskManager<ColorToColor>(sequentialNumberOfTasks, parallelNumberOfTasks, fullWidth, repeatHeight);
      paralleClearMaskInInspectionBuffer.Tasks.ForEach(x =>
      {
        x.AssignOperator = new AssignEqualsUint();
        x.ColorsToCheck = zoneColorsMaskOnly;
        x.ColorsToSet = zoneColorsMaskOnlyInspectionZoneBuffer;
        x.TargetImageSize = new Size(fullWidth, repeatHeight);
      });

      paralleClearMaskedPixelFromPixelMapInInspectionBuffer = new ParallelTaskManager<ColorToColor>(sequentialNumberOfTasks, parallelNumberOfTasks, fullWidth, repeatHeight);
      paralleClearMaskedPixelFromPixelMapInInspectionBuffer.Tasks.ForEach(x =>
      {
        x.AssignOperator = new AssignEqualsUint();
        x.ColorsToCheck = zoneColorsMaskOnlyInspectionZoneBuffer;
        x.ColorsToSet = zoneColorMask;
        x.TargetImageSize = new Size(fullWidth, repeatHeight);
      });
    }

    /// <summary>
    /// On a size change the pixel map is reloaded and the label image recreated; otherwise an
    /// existing label image is cleared to 255. The byte buffers are rewrapped for the new height
    /// each call, but only the contour and magic wand buffers are cleared here.
    /// </summary>
    void InitializeBuffers(int fullWidth, int repeatHeight, bool sizeHasChanged)
    {
      var clearConnectedComponentLabelingImage = false;

      if (sizeHasChanged)
      {
        ZonePixelMapFromFile();
        cclLabelImage32bpp?.Dispose();
        clearConnectedComponentLabelingImage = true;
      }
      else if (cclLabelImage32bpp == null)
      {
        clearConnectedComponentLabelingImage = true;
      }
      else
      {
        cclLabelImage32bpp.Clear(255);
      }

      DebugSaveImageFromImage(userDrawnZonesImage!, "InitializeBuffers.userDrawnZonesImage.bmp");

      if (clearConnectedComponentLabelingImage)
        cclLabelImage32bpp = new Image(fullWidth, repeatHeight, false, "cclLabelImage", false);

      edgeByteBuffer = new ByteImageBuffer(GD.Memory.mZoneEditingEdgesByteBuffer, repeatHeight);
      contourByteBuffer = new ByteImageBuffer(GD.Memory.mZoneEditingContourByteBuffer, repeatHeight);
      contourByteBuffer.Clear(255);

      extractedLabelsByteBuffer = new ByteImageBuffer(GD.Memory.mZoneEditingExtractedLabelByteBuffer, repeatHeight);

      magicWandByteBuffer = new ByteImageBuffer(GD.Memory.mZoneEditingMagicWandByteBuffer, repeatHeight);
      magicWandPostProcessingByteBuffer = new ByteImageBuffer(GD.Memory.mZoneEditingMagicWandPostProcessingByteBuffer, repeatHeight);
      magicWandFloodBoundsByteBuffer = new ByteImageBuffer(GD.Memory.mZoneEditingMagicWandFloodBoundsByteBuffer, repeatHeight);
      magicWandByteBuffer.Clear(255);
    }

    /// <summary>
    /// Writes the pixel map's zones into an inspection buffer in two passes, matrix and secondary
    /// first and mask second, shifted right by BufferXOffsetRotation; both buffers stay locked
    /// across the passes.
    /// </summary>
    public void CopyZonesToInspectionBuffer(ExclusiveNativeBuffer inspectionBuffer)
    {
      var zoneBuffer = GD.Memory.mZonePixelMap;
      var offset = new Point(BufferXOffsetRotation, 0);
      DebugSaveImageFromBuffer(zoneBuffer, "CopyZonesToInspectionBuffer_zoneBuffer_#0.bmp");
      DebugSaveImageFromBuffer(inspectionBuffer, "CopyZonesToInspectionBuffer_inspectionBuffer_#0.bmp");
      zoneBuffer.Lock();
      inspectionBuffer.Lock();
      paralleCopyMatrixAndSecondaryZonesToInspectionBuffer.Tasks.ForEach(x => x.TargetImageOffset = offset);
      TraceResult(paralleCopyMatrixAndSecondaryZonesToInspectionBuffer.Process(zoneBuffer.MemoryPtr, inspectionBuffer.MemoryPtr, zoneBuffer.Stride, zoneBuffer.Width, zoneBuffer.RowsInUse));
      DebugSaveImageFromBuffer(zoneBuffer, "CopyZonesToInspectionBuffer_zoneBuffer_#1.bmp");
      DebugSaveImageFromBuffer(inspectionBuffer, "CopyZonesToInspectionBuffer_inspectionBuffer_#1.bmp");
      paralleClearMaskInInspectionBuffer.Tasks.ForEach(x => x.TargetImageOffset = offset);
      TraceResult(paralleClearMaskInInspectionBuffer.Process(zoneBuffer.MemoryPtr, inspectionBuffer.MemoryPtr, zoneBuffer.Stride, zoneBuffer.Width, zoneBuffer.RowsInUse));
      zoneBuffer.Unlock();
      inspectionBuffer.Unlock();
      DebugSaveImageFromBuffer(zoneBuffer, "CopyZonesToInspectionBuffer_zoneBuffer_#2.bmp");
      DebugSaveImageFromBuffer(inspectionBuffer, "CopyZonesToInspectionBuffer_inspectionBuffer_#2.bmp");
    }

    public void ResetAutoMatrixData()
    {
      contourByteBuffer!.Clear(255);
      extractedLabelsByteBuffer!.Clear();
    }

    ExclusiveNativeBuffer TempBuffer1 => GD.Memory.mZoneDataTempBuffer1;

    /// <summary>
    /// Removes the rotation offset from the reference in place, then converts it to gray in
    /// contourByteBuffer, smooths into TempBuffer1 and writes the edge image into edgeByteBuffer
    /// for ExtractLabels to threshold.
    /// </summary>
    void PreProcessImages(int fullWidth, int repeatHeight)
    {
      var referenceBuffer = fullSizeSingleRepeatImage!.Lock();

      DebugSaveImageFromImage(fullSizeSingleRepeatImage, "PreProcessImages.Reference_init.bmp");

      var offsetX = BufferXOffsetRotation;
      if (offsetX > 0)
      {
        // Copies columns from offsetX onward to column 0; with offset 48 and width 2048, columns
        // 48..2047 move to 0..1999.
        shiftRotationOffsetToLeft.Roi = new Rectangle(offsetX, 0, referenceBuffer.Width - offsetX, referenceBuffer.Height);
        shiftRotationOffsetToLeft.TargetImageSize = new Size(referenceBuffer.Width, referenceBuffer.Height);
        shiftRotationOffsetToLeft.TargetImageOffset = new Point(0, 0);
        TraceResult(shiftRotationOffsetToLeft.Run(referenceBuffer.Scan0, referenceBuffer.Scan0, referenceBuffer.Stride, referenceBuffer.Width, referenceBuffer.Height));
        DebugSaveImageFromImage(fullSizeSingleRepeatImage, "PreProcessImages.Reference_ShiftToLeft.bmp");
      }

      #region Extract edges from the gray scale image

      bool enableSmoothing = true;

      var tempBuffer1 = TempBuffer1;
      tempBuffer1.RowsInUse = repeatHeight;
      tempBuffer1.ColumnsInUse = fullWidth;

      tempBuffer1.Lock();
      edgeByteBuffer!.Lock();
      contourByteBuffer!.Lock();
      // contourByteBuffer serves only as scratch space here; ExtractLabels overwrites it with the
      // thresholded edges.
      parallelColorToGrayConversion.Process(referenceBuffer.Scan0, contourByteBuffer.MemoryPtr, contourByteBuffer.Stride, contourByteBuffer.Width, contourByteBuffer.Height);
      DebugSaveImageFromBuffer(contourByteBuffer.Buffer, "PreProcessImages.ImageToGray.bmp", true);

      if (enableSmoothing)
      {
        parallelSmoothImage.Process(contourByteBuffer.MemoryPtr, tempBuffer1.MemoryPtr, contourByteBuffer.Stride, contourByteBuffer.Width, contourByteBuffer.Height);
        DebugSaveImageFromBuffer(contourByteBuffer.Buffer, "PreProcessImages.GrayScaleSmoothed.bmp", true);
      }

      parallelFindEdges.Process(enableSmoothing ? tempBuffer1.MemoryPtr : contourByteBuffer.MemoryPtr, edgeByteBuffer.MemoryPtr, contourByteBuffer.Stride, contourByteBuffer.Width, contourByteBuffer.Height);
      DebugSaveImageFromBuffer(edgeByteBuffer.Buffer, "PreProcessImages.EdgesGray.bmp", true);

      fullSizeSingleRepeatImage.Unlock(referenceBuffer);
      tempBuffer1.Unlock();
      edgeByteBuffer.Unlock();
      contourByteBuffer!.Unlock();
      #endregion
    }

    /// <summary>
    /// Should nqZoneProcessing generate debug images?
    /// </summary>
    public bool DoSaveDebugImages
    {
      get
      {
        return GD.Settings.GenerateDebugImages || GD.StartParams.SaveZoneEditingDebugImageFiles;
      }
    }

    public void DebugSaveImageFromImage(Image image, string filename)
    {
      if (!DoSaveDebugImages)
        return;

      image.Bitmap.Save(Path.Combine(DebugImagePath, filename), ImageFormat.Bmp);
    }

    public void DebugSaveImageFromWriteableBitmap(WriteableBitmap writeable, string filename)
    {
      if (!DoSaveDebugImages)
        return;
      ImageFileWriter.SaveWriteable(writeable, Path.Combine(DebugImagePath, filename));
    }

    /// <summary>
    /// Converts the buffer as gray, optionally through inspectionZonePixelEvaluation; a locked
    /// buffer is unlocked for the conversion and locked again afterwards, keeping the caller's
    /// state.
    /// </summary>
    public void DebugSaveImageFromCompressedBuffer(ExclusiveNativeBuffer buffer, string filename, bool useInspectionZoneEvaluation = false)
    {
      if (!DoSaveDebugImages)
        return;
      var isLocked = buffer.IsLocked;
      if (isLocked)
        buffer.Unlock();
      var img = buffer.AsGrayscaleToBitmap(false);
      if (isLocked)
        buffer.Lock();

      if (useInspectionZoneEvaluation)
      {
        var image = new Image(img, "temp");
        var referenceBuffer = image.Lock();
        var newImage = ConditionalCopy(referenceBuffer.Scan0, referenceBuffer.Stride, referenceBuffer.Width, referenceBuffer.Height, inspectionZonePixelEvaluation);
        image.Unlock(referenceBuffer);
        image.Dispose();
        img = newImage;
      }
      img.Save(Path.Combine(DebugImagePath, filename), ImageFormat.Bmp);
      img.Dispose();
    }

    /// <summary>
    /// Always copies through inspectionZonePixelEvaluation before saving.
    /// </summary>
    public void DebugSaveImageFromPointer(IntPtr scan0, int stride, int width, int height, string filename, bool useInspectionZoneEvaluation = false)
    {
      if (!DoSaveDebugImages)
        return;
      var image = ConditionalCopy(scan0, stride, width, height, inspectionZonePixelEvaluation);
      image.Save(Path.Combine(DebugImagePath, filename), ImageFormat.Bmp);
      image.Dispose();
    }

    public void DebugSaveImageFromRegion(Region region, string filename, bool asGray = false, bool useInspectionZoneEvaluation = false)
    {
      if (!DoSaveDebugImages)
        return;
      var image = new Image(region, false, null, "fromRegion");
      DebugSaveImageFromImage(image, filename);
      image.Dispose();
    }

    /// <summary>
    /// The evaluation path needs the buffer locked to read its pointer, while the conversion path
    /// needs it unlocked because GrayScaleBufferToBitmap locks it itself; either way the caller's
    /// lock state is restored.
    /// </summary>
    public void DebugSaveImageFromBuffer(ExclusiveNativeBuffer buffer, string filename, bool asGray = false, bool useInspectionZoneEvaluation = false)
    {
      if (!DoSaveDebugImages)
        return;
      Bitmap? image = null;

      var isLocked = buffer.IsLocked;

      if (useInspectionZoneEvaluation)
      {
        if (!isLocked)
          buffer.Lock();
        image = ConditionalCopy(buffer.MemoryPtr, buffer.Stride, buffer.ColumnsInUse, buffer.RowsInUse, inspectionZonePixelEvaluation);
        if (!isLocked)
          buffer.Unlock();
      }
      else
      {
        if (isLocked)
          buffer.Unlock();
        image = asGray ? GrayScaleBufferToBitmap(buffer) : buffer.ToBitmap(false);
        if (isLocked)
          buffer.Lock();
      }
      image!.Save(Path.Combine(DebugImagePath, filename), ImageFormat.Bmp);
      image.Dispose();
    }

    /// <summary>
    /// Target is gray when stride and width differ by less than four bytes; the returned Bitmap
    /// belongs to the caller, which disposes it.
    /// </summary>
    Bitmap ConditionalCopy(IntPtr sourceImagePointer, int stride, int width, int height, Action<IntPtr, IntPtr> action)
    {
      var image = new Image(width, height, stride - width < 4, "conditionalCopyTarget", false);
      var imageBuffer = image.Lock();
      new ConditionalCopyTask() { Evaluate = action }.Run(sourceImagePointer, imageBuffer.Scan0, stride, width, height);
      image.Unlock(imageBuffer);
      return image.Bitmap;
    }

    Bitmap GrayScaleBufferToBitmap(ExclusiveNativeBuffer buffer)
    {
      // ColumnsInUse counts 32-bit cells, so each becomes four gray pixels: 500 columns give a
      // 2000-pixel-wide bitmap, read at a row pitch equal to that width.
      var width = buffer.ColumnsInUse * 4; // 4 bytes per pixel
      var height = buffer.RowsInUse;
      var image = new Image(width, height, true, "temp", false);
      var task = new CopyImagePart();
      task.TargetImageSize = new Size(width, height);

      var imageBuffer = image.Lock();
      buffer.Lock();
      task.Execute(buffer.MemoryPtr, imageBuffer.Scan0, width, width, height);

      image.Unlock(imageBuffer);
      buffer.Unlock();
      return image.Bitmap;
    }

    #endregion
  }
}
