/*
 * Locates a traversing camera's sync LEDs and reads their on/off state as a 4-bit number, and
 * stabilizes the camera by registering live images against a reference image. For calibration,
 * SearchSyncLeds finds LED positions from an off image and an on image, and
 * RefreshSyncLedsThresholds records the off and on brightness at those positions;
 * ReadTraversingCameraSyncLedsState later thresholds live frames at the same positions.
 * TakeTraversingCameraSyncLedsImage copies a window of a frame into a buffer with mirroring
 * undone, in the layout the search and refresh methods index. LocateTraversingCamera compares
 * queued trigger line positions with the center of the current dynamic repeat and stores the
 * distance in GD.TCProduction. RegisterTraversingCameraImage computes reference line averages,
 * then live line averages, then the registration, which shifts the trigger offset when quality is
 * sufficient; state is shared through the GD globals and the singleton's failure counter and
 * message flag.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Native;
using TubeInterop;
using TubeSpeedBaseAlgorithms;
using AuxiliaryFunctions.Convert;

namespace TubeBase
{
    /// <summary>
    /// Implements the traversing camera business logic.
    /// </summary>
    public class nqTraversingCameraCode
    {
        /// <summary>
        /// Signature of ShowMessageEvent handlers; the message passed is the same text that is
        /// written to the error log.
        /// </summary>
        public delegate void ShowMessageEventHandler(string message);
        /// <summary>
        /// Format arguments {0} to {3} are the sync LED rows measured from the stripe top, Led3
        /// first, and {4} is the stripe height, so a row outside 0..height-1 shows which LED left
        /// the view.
        /// </summary>
        private const string traversingCameraSyncLedOutOfFieldOfViewMessageFormat = "uEyeThread.ReadTraversingCameraSyncLedsState: At least one traversing camera sync LED is out of field of view. syncLed3YAbsolute = {0}; syncLed2YAbsolute = {1}; syncLed1YAbsolute = {2}; syncLed0YAbsolute = {3}; cameraStripeHeight = {4}.";

        /// <summary>
        /// Counts registrations whose quality fell below the minimum since the last reference
        /// image; it is reset only in ComputeTraversingCameraReferenceImage, not on a successful
        /// registration, so failures need not be consecutive to trigger a new reference.
        /// </summary>
        private int numberOfRegistrationQualityFails = 0;

        // For showing errors to the user.
        public event ShowMessageEventHandler ShowMessageEvent;
        // Whether to show in the GUI the message that a traversing camera sync LED is out of the field of view?
        private bool showTraversingCameraSyncLedOutOfFieldOfViewMessage = true;

        /// <summary>
        /// Both image size properties read the production settings on every access, so a size
        /// change takes effect at the next computation; a changed height also makes the reference
        /// step reallocate its line average arrays.
        /// </summary>
        private int imageWidth => GD.TCProduction.TraversingCameraImageWidth;
        private int imageHeight => GD.TCProduction.TraversingCameraImageHeight;

        /// <summary>
        /// This class is a singleton because it contains internal fields like showTraversingCameraSyncLedOutOfFieldOfViewMessage, 
        /// which are required to avoid that the same error is given several times.
        /// </summary>
        public static readonly nqTraversingCameraCode Instance = new nqTraversingCameraCode();

        /// <summary>
        /// Protected because it is a singleton. See also ReadTraversingCameraSyncLedsState.
        /// </summary>
        protected nqTraversingCameraCode()
        {
        }

        /// <summary>
        /// Read the traversing camera sync LEDs state from the brightness measured at the 
        /// configured sync LED positions.
        /// </summary>
        protected internal unsafe int ReadTraversingCameraSyncLedsState(
            IntPtr inputData,
            nqSystemSettingTraversingCamera.nqSyncLeds aSyncLeds,
            int aMasterCameraStripeHeight,
            int aMasterCameraStripeOffset)
        {
            // Returns a 4-bit code: Led3 is bit 3 (8), Led2 bit 2 (4), Led1 bit 1 (2), Led0 bit 0
            // (1); for example Led3 and Led0 lit gives 9. The result is 0 both when no LED is lit
            // and when any LED lies outside the stripe, so the return value alone does not
            // separate those cases.
            int readTraversingCameraSyncLedsState = 0;
            int stripeWidth = GD.Production.StripeWidthPerCamera;
            int cameraStripeHeight = aMasterCameraStripeHeight;
            int stripeOffset = aMasterCameraStripeOffset;
            int halfCameraStripeHeight = cameraStripeHeight / 2;
            // Pointer offset of the stripe's middle row; LED indices are added to it with signed
            // row offsets, so a negative Y_image reads above the middle. With height 100 and width
            // 2000 this is 50 * 2000 = 100000 pixels.
            int cameraStripeStart = halfCameraStripeHeight * stripeWidth;

            int syncLed3X_image;
            int syncLed2X_image;
            int syncLed1X_image;
            int syncLed0X_image;

            // With left-right mirroring the configured column is reflected within the stripe: with
            // width 2000, X = 10 becomes column 1989.
            if (GD.Settings.bLeftRightMirror)
            {
                syncLed3X_image = stripeWidth - 1 - aSyncLeds.Led3.X;
                syncLed2X_image = stripeWidth - 1 - aSyncLeds.Led2.X;
                syncLed1X_image = stripeWidth - 1 - aSyncLeds.Led1.X;
                syncLed0X_image = stripeWidth - 1 - aSyncLeds.Led0.X;
            }
            else
            {
                syncLed3X_image = aSyncLeds.Led3.X;
                syncLed2X_image = aSyncLeds.Led2.X;
                syncLed1X_image = aSyncLeds.Led1.X;
                syncLed0X_image = aSyncLeds.Led0.X;
            }
            int syncLed3Y_image;
            int syncLed2Y_image;
            int syncLed1Y_image;
            int syncLed0Y_image;
            // Configured Y values are relative to the stripe middle after subtracting the stripe
            // offset; with up-down mirroring the row is reflected around the middle, so Y = 0 with
            // offset 0 becomes -1, the row just above the middle.
            if (GD.Settings.bUpDownMirror)
            {
                syncLed3Y_image = -aSyncLeds.Led3.Y - 1 + stripeOffset;
                syncLed2Y_image = -aSyncLeds.Led2.Y - 1 + stripeOffset;
                syncLed1Y_image = -aSyncLeds.Led1.Y - 1 + stripeOffset;
                syncLed0Y_image = -aSyncLeds.Led0.Y - 1 + stripeOffset;
            }
            else
            {
                syncLed3Y_image = aSyncLeds.Led3.Y - stripeOffset;
                syncLed2Y_image = aSyncLeds.Led2.Y - stripeOffset;
                syncLed1Y_image = aSyncLeds.Led1.Y - stripeOffset;
                syncLed0Y_image = aSyncLeds.Led0.Y - stripeOffset;
            }
            // Rows counted from the stripe top, used for the range check and the error message.
            // Example: height 100 and Y_image -10 give 40, in range; Y_image 60 gives 110, out of
            // range.
            int syncLed3YAbsolute = halfCameraStripeHeight + syncLed3Y_image;
            int syncLed2YAbsolute = halfCameraStripeHeight + syncLed2Y_image;
            int syncLed1YAbsolute = halfCameraStripeHeight + syncLed1Y_image;
            int syncLed0YAbsolute = halfCameraStripeHeight + syncLed0Y_image;

            // All four LEDs must be in range before any pixel is read; a single LED out of range
            // skips the whole read and the method returns 0.
            if (0 <= syncLed3YAbsolute && syncLed3YAbsolute < cameraStripeHeight &&
                0 <= syncLed2YAbsolute && syncLed2YAbsolute < cameraStripeHeight &&
                0 <= syncLed1YAbsolute && syncLed1YAbsolute < cameraStripeHeight &&
                0 <= syncLed0YAbsolute && syncLed0YAbsolute < cameraStripeHeight)
            {
                // A successful read rearms the GUI message, so the next time an LED leaves the
                // view the user is told again.
                showTraversingCameraSyncLedOutOfFieldOfViewMessage = true;
                uint* inputData32 = (uint*)inputData.ToPointer();

                uint* cameraStripeCenter = inputData32 + cameraStripeStart;
                int syncLed3Index = syncLed3Y_image * stripeWidth + syncLed3X_image;
                int syncLed2Index = syncLed2Y_image * stripeWidth + syncLed2X_image;
                int syncLed1Index = syncLed1Y_image * stripeWidth + syncLed1X_image;
                int syncLed0Index = syncLed0Y_image * stripeWidth + syncLed0X_image;
                // Brightness is taken from bits 8 to 15 of the 32-bit pixel; for example pixel
                // 0x00A37F10 yields 0x7F = 127.
                byte syncLed3BrightnessReadFromImage = (byte)((*(cameraStripeCenter + syncLed3Index) & 0x0000FF00) >> 8);
                byte syncLed2BrightnessReadFromImage = (byte)((*(cameraStripeCenter + syncLed2Index) & 0x0000FF00) >> 8);
                byte syncLed1BrightnessReadFromImage = (byte)((*(cameraStripeCenter + syncLed1Index) & 0x0000FF00) >> 8);
                byte syncLed0BrightnessReadFromImage = (byte)((*(cameraStripeCenter + syncLed0Index) & 0x0000FF00) >> 8);

                // An LED counts as on when its brightness reaches its own threshold; equality
                // counts as on.
                bool syncLed3On = syncLed3BrightnessReadFromImage >= aSyncLeds.Led3.BrightnessThreshold;
                bool syncLed2On = syncLed2BrightnessReadFromImage >= aSyncLeds.Led2.BrightnessThreshold;
                bool syncLed1On = syncLed1BrightnessReadFromImage >= aSyncLeds.Led1.BrightnessThreshold;
                bool syncLed0On = syncLed0BrightnessReadFromImage >= aSyncLeds.Led0.BrightnessThreshold;

                if (syncLed3On)
                {
                    readTraversingCameraSyncLedsState += 8;
                }
                if (syncLed2On)
                {
                    readTraversingCameraSyncLedsState += 4;
                }
                if (syncLed1On)
                {
                    readTraversingCameraSyncLedsState += 2;
                }
                if (syncLed0On)
                {
                    readTraversingCameraSyncLedsState += 1;
                }
            }
            else
            {
                // Logged on every out-of-range call, while the GUI message below is shown only
                // once until a later successful read.
                string message = string.Format(traversingCameraSyncLedOutOfFieldOfViewMessageFormat,
                    syncLed3YAbsolute,
                    syncLed2YAbsolute,
                    syncLed1YAbsolute,
                    syncLed0YAbsolute,
                    cameraStripeHeight);
                nqLog.LogError(message);

                // Copying the event to a local keeps a handler removed by another thread between
                // the null check and the call from causing a null invocation.
                ShowMessageEventHandler showMessageEvent = ShowMessageEvent;
                if (showTraversingCameraSyncLedOutOfFieldOfViewMessage && showMessageEvent != null)
                {
                    showMessageEvent(message);
                    showTraversingCameraSyncLedOutOfFieldOfViewMessage = false; // Do not show the message several times.
                }
            }
            return readTraversingCameraSyncLedsState;
        }

        /// <summary>
        /// After calibrating the maximum of the image with the traversing camera sync LEDs turned off and the result of the
        /// SearchSyncLeds, RefreshSyncLedsThresholds calibrate the minimum of the image with the camera's sync LEDs in the position
        /// determined in the previous step.
        /// </summary>
        protected internal unsafe void RefreshSyncLedsThresholds(
            nqSystemSettingTraversingCamera.nqSyncLeds aSyncLeds,
            ExclusiveNativeBuffer aOffImage,
            ExclusiveNativeBuffer aOnImage,
            int aMasterCameraStripeHeight,
            int aMasterCameraStripeOffset)
        {
            // Stores, for each LED, the brightness of the off image as MaxOffBrightness and of the
            // on image as MinOnBrightness, sampled at the single pixel of the LED position. Both
            // buffers are indexed with the off image's width, so they must share one layout;
            // positions are expected in the form SearchSyncLeds writes.
            int searchStart = aSyncLeds.SearchStart;
            int cameraStripeHeight = aMasterCameraStripeHeight;
            int stripeOffset = aMasterCameraStripeOffset;
            int bufferWidth = aOffImage.Width;
            // Buffer row of setting Y = 0: Y + height/2 - offset is the inverse of the Y formula
            // in SearchSyncLeds. Example: height 100 and offset 4 give 46, so Y = -6 maps to row
            // 40.
            int halfCameraStripeHeight = cameraStripeHeight / 2 - stripeOffset;

            /// These coordinates are relative to the image corner in the case of a mirror or flipped image.
            int syncLed3X_image = aSyncLeds.Led3.X - searchStart;
            int syncLed3Y_image = aSyncLeds.Led3.Y + halfCameraStripeHeight;
            int syncLed2X_image = aSyncLeds.Led2.X - searchStart;
            int syncLed2Y_image = aSyncLeds.Led2.Y + halfCameraStripeHeight;
            int syncLed1X_image = aSyncLeds.Led1.X - searchStart;
            int syncLed1Y_image = aSyncLeds.Led1.Y + halfCameraStripeHeight;
            int syncLed0X_image = aSyncLeds.Led0.X - searchStart;
            int syncLed0Y_image = aSyncLeds.Led0.Y + halfCameraStripeHeight;

            // Linear pixel index in the buffer; X minus SearchStart undoes the offset
            // SearchSyncLeds adds, so with SearchStart 200 and X 236 the column is 36.
            int syncLed3Index = syncLed3Y_image * bufferWidth + syncLed3X_image;
            int syncLed2Index = syncLed2Y_image * bufferWidth + syncLed2X_image;
            int syncLed1Index = syncLed1Y_image * bufferWidth + syncLed1X_image;
            int syncLed0Index = syncLed0Y_image * bufferWidth + syncLed0X_image;

            try
            {
                // Both buffers stay locked only while reading; the finally block releases them
                // even when a read throws.
                aOffImage.Lock();
                aOnImage.Lock();
                uint* offImageData32 = (uint*)aOffImage.MemoryPtr.ToPointer();
                uint* onImageData32 = (uint*)((IntPtr)aOnImage.MemoryPtr).ToPointer();

                aSyncLeds.Led3.MaxOffBrightness = (byte)((*(offImageData32 + syncLed3Index) & 0x0000FF00) >> 8);
                aSyncLeds.Led3.MinOnBrightness = (byte)((*(onImageData32 + syncLed3Index) & 0x0000FF00) >> 8);
                aSyncLeds.Led2.MaxOffBrightness = (byte)((*(offImageData32 + syncLed2Index) & 0x0000FF00) >> 8);
                aSyncLeds.Led2.MinOnBrightness = (byte)((*(onImageData32 + syncLed2Index) & 0x0000FF00) >> 8);
                aSyncLeds.Led1.MaxOffBrightness = (byte)((*(offImageData32 + syncLed1Index) & 0x0000FF00) >> 8);
                aSyncLeds.Led1.MinOnBrightness = (byte)((*(onImageData32 + syncLed1Index) & 0x0000FF00) >> 8);
                aSyncLeds.Led0.MaxOffBrightness = (byte)((*(offImageData32 + syncLed0Index) & 0x0000FF00) >> 8);
                aSyncLeds.Led0.MinOnBrightness = (byte)((*(onImageData32 + syncLed0Index) & 0x0000FF00) >> 8);
            }
            finally
            {
                aOffImage.TryUnlock();
                aOnImage.TryUnlock();
            }
        }

        /// <summary>
        /// aSearchStart - start index of the computed traversing camera sync LEDs image
        /// aSearchWidth - width of the computed traversing camera sync LEDs image
        /// </summary>
        protected internal unsafe void TakeTraversingCameraSyncLedsImage(ExclusiveNativeBuffer destinationBuffer, IntPtr inputData, int aSearchStart, int aSearchWidth)
        {
            // Copies, for every row of the stripe, searchWidth pixels starting at column
            // searchStart into destinationBuffer, undoing left-right and up-down mirroring so the
            // destination is in configured orientation. Destination rows are spaced by the buffer
            // width, and ColumnsInUse and RowsInUse record the filled area.
            int searchStart = aSearchStart;
            int searchWidth = aSearchWidth;
            int numberOfColumns = GD.Production.StripeWidthPerCamera;
            int numberOfRows = GD.Production.CameraStripeHeight_lines;

            destinationBuffer.Lock();
            int destinationBufferWidth = destinationBuffer.Width;

            int inputDataStart = 0;
            int inputDataColumnInc_pixel = 1;
            int inputDataRowInc_pixel = 1;

            if (GD.Settings.bLeftRightMirror)
            {
                inputDataColumnInc_pixel = -1;
                // With left-right mirroring, reading starts at the last column and walks left.
                inputDataStart = inputDataStart + numberOfColumns - 1;
            }

            if (GD.Settings.bUpDownMirror)
            {
                inputDataRowInc_pixel = -1;
                // With up-down mirroring, reading starts at the last row and walks up. Example:
                // 1000 columns, 800 rows and both mirrors give a start of 999 + 799 * 1000 =
                // 799999.
                inputDataStart = inputDataStart + (numberOfRows - 1) * numberOfColumns;
            }

            // The window start moves in the reading direction: unmirrored, searchStart 100 begins
            // at column 100; mirrored with 1000 columns it begins at column 899.
            inputDataStart = inputDataStart + inputDataColumnInc_pixel * searchStart;

            uint* inputData32 = (uint*)inputData.ToPointer() + inputDataStart;
            uint* destinationBuffer32 = (uint*)((IntPtr)destinationBuffer.MemoryPtr).ToPointer();

            for (int row = 0; row < numberOfRows; row++)
            {
                uint* tempInputData32 = inputData32;
                uint* tempDestinationBuffer32 = destinationBuffer32;
                for (int column = 0; column < searchWidth; column++)
                {
                    // Wirte to the destination buffer:
                    *tempDestinationBuffer32 = *tempInputData32;

                    tempInputData32 = tempInputData32 + inputDataColumnInc_pixel;
                    tempDestinationBuffer32 = tempDestinationBuffer32 + 1;
                }
                // Input advances one full stripe row, forward or backward, while the destination
                // advances its own width, which may be wider than searchWidth.
                inputData32 = inputData32 + inputDataRowInc_pixel * numberOfColumns;
                destinationBuffer32 = destinationBuffer32 + destinationBufferWidth;
            }

            destinationBuffer.ColumnsInUse = searchWidth;
            destinationBuffer.RowsInUse = numberOfRows;
            destinationBuffer.Unlock();
        }


        /// <summary>
        /// WARNING: this looks for the portion of image that has value from sync leds.  This doesn't guarantee that the sync leds
        /// that correspond to the value is that specific sync led.  Since sync led detection is just a threshold.  There
        /// is no guarantee that specific one cannot be used in another part of the image.
        /// </summary>
        protected internal unsafe void SearchSyncLeds(
            nqSystemSettingTraversingCamera.nqSyncLeds aSyncLeds,
            ExclusiveNativeBuffer aOffImage,
            ExclusiveNativeBuffer aOnImage,
            int aMasterCameraStripeHeight,
            int aMasterCameraStripeOffset)
        {
            // Finds up to four sync LEDs as pixels at least LedsSearchBrightnessThreshold brighter
            // in the on image than in the off image. Positions are cleared first, so an LED that
            // is not found keeps X = 0 and Y = 0. A first pass finds the bounding box of all such
            // pixels; a second pass scans that box column by column, treating each run of adjacent
            // columns with detections as one LED and assigning runs from left to right to Led3,
            // Led2, Led1 and Led0.
            aSyncLeds.Led3.X = 0;
            aSyncLeds.Led3.Y = 0;
            aSyncLeds.Led2.X = 0;
            aSyncLeds.Led2.Y = 0;
            aSyncLeds.Led1.X = 0;
            aSyncLeds.Led1.Y = 0;
            aSyncLeds.Led0.X = 0;
            aSyncLeds.Led0.Y = 0;
            int searchStart = aSyncLeds.SearchStart;
            int searchWidth = aSyncLeds.SearchWidth;
            int cameraStripeHeight = aMasterCameraStripeHeight;
            int stripeOffset = aMasterCameraStripeOffset;
            byte ledsSearchBrightnessThreshold = aSyncLeds.LedsSearchBrightnessThreshold;
            // The on image is indexed with the off image's width, so both must share one layout.
            int bufferWidth = aOffImage.Width;

            aOffImage.Lock();
            aOnImage.Lock();
            // Box limits start at opposite extremes so the first detection sets them; Bottom holds
            // the smallest row and Top the largest.
            int syncLeds2SearchBoundsLeft = int.MaxValue;
            int syncLeds2SearchBoundsBottom = int.MaxValue;
            int syncLeds2SearchBoundsRight = 0;
            int syncLeds2SearchBoundsTop = 0;
            {
                uint* offImage32Row = (uint*)aOffImage.MemoryPtr.ToPointer();
                uint* onImage32Row = (uint*)((IntPtr)aOnImage.MemoryPtr).ToPointer();

                for (int row = 0; row < cameraStripeHeight; row++)
                {
                    uint* offImage32 = offImage32Row;
                    uint* onImage32 = onImage32Row;
                    for (int column = 0; column < searchWidth; column++)
                    {
                        byte brightnessOff = (byte)((*offImage32 & 0x0000FF00) >> 8);
                        byte brightnessOn = (byte)((*onImage32 & 0x0000FF00) >> 8);
                        // Only brightening counts; a darker on pixel gives 0 instead of a wrapped
                        // byte value.
                        byte diff = (brightnessOn > brightnessOff) ? (byte)(brightnessOn - brightnessOff) : (byte)0;
                        if (diff >= ledsSearchBrightnessThreshold)
                        {
                            syncLeds2SearchBoundsLeft = Math.Min(syncLeds2SearchBoundsLeft, column);
                            syncLeds2SearchBoundsBottom = Math.Min(syncLeds2SearchBoundsBottom, row);
                            syncLeds2SearchBoundsRight = Math.Max(syncLeds2SearchBoundsRight, column);
                            syncLeds2SearchBoundsTop = Math.Max(syncLeds2SearchBoundsTop, row);
                        }
                        offImage32 = offImage32 + 1;
                        onImage32 = onImage32 + 1;
                    }
                    offImage32Row = offImage32Row + bufferWidth;
                    onImage32Row = onImage32Row + bufferWidth;
                }
            }
            // Inclusive extents: columns 30 to 45 give a width of 16.
            int syncLeds2SearchBoundsWidth = syncLeds2SearchBoundsRight + 1 - syncLeds2SearchBoundsLeft;
            int syncLeds2SearchBoundsHeight = syncLeds2SearchBoundsTop + 1 - syncLeds2SearchBoundsBottom;

            // Index of the next LED to fill, counting down from Led3; after four runs it drops
            // below 0, where the switch has no case, so further runs are ignored.
            int resultCounter = 3;
            bool syncLedOnDetectedInPreviousColumns = false;

            // Column range and row range of the sync LED currently scanned inside the search bounds.
            int syncLedXBegin = int.MaxValue;
            int syncLedYBegin = int.MaxValue;
            int syncLedXEnd = 0;
            int syncLedYEnd = 0;

            int syncLedOff_start_index = syncLeds2SearchBoundsBottom * bufferWidth + syncLeds2SearchBoundsLeft;
            uint* syncLedOff_start = (uint*)aOffImage.MemoryPtr.ToPointer() + syncLedOff_start_index;
            uint* syncLedOn_start = (uint*)((IntPtr)aOnImage.MemoryPtr).ToPointer() + syncLedOff_start_index;
            // The loop runs one column past the box width so a run that reaches the box's right
            // edge is closed by the following column and recorded.
            for (int column = 0; column <= syncLeds2SearchBoundsWidth; column++)
            {
                uint* syncLedOffColumn = syncLedOff_start;
                uint* syncLedOnColumn = syncLedOn_start;
                bool syncLedOnDetectedInColumn = false;
                for (int row = 0; row < syncLeds2SearchBoundsHeight; row++)
                {
                    byte syncLedOffBrightness = (byte)((*syncLedOffColumn & 0x0000FF00) >> 8);
                    byte syncLedOnBrightness = (byte)((*syncLedOnColumn & 0x0000FF00) >> 8);
                    byte diff = (syncLedOnBrightness > syncLedOffBrightness) ? (byte)(syncLedOnBrightness - syncLedOffBrightness) : (byte)0;
                    if (diff >= ledsSearchBrightnessThreshold)
                    {
                        syncLedOnDetectedInColumn = true;
                        syncLedYBegin = Math.Min(syncLedYBegin, row);
                        syncLedYEnd = Math.Max(syncLedYEnd, row);
                    }
                    syncLedOffColumn = syncLedOffColumn + bufferWidth;
                    syncLedOnColumn = syncLedOnColumn + bufferWidth;
                }
                // A run ends at the first column without a detection; its last column is the
                // previous one.
                if (syncLedOnDetectedInPreviousColumns)
                {
                    if (!syncLedOnDetectedInColumn)
                    {
                        syncLedXEnd = column - 1;
                        // The LED center is the midpoint of the run's column range and of the row
                        // range seen over the run, with integer division. Example: columns 4 to 8
                        // and rows 2 to 6 give (6, 4) relative to the box.
                        int syncLedX_image = (syncLedXBegin + syncLedXEnd) / 2;
                        int syncLedY_image = (syncLedYBegin + syncLedYEnd) / 2;
                        // Converts box-relative coordinates back to setting coordinates: with
                        // SearchStart 200 and box left 30, x 6 gives X = 236; with height 100,
                        // offset 0 and box bottom 40, y 4 gives Y = -50 + 44 = -6, the row offset
                        // from the stripe middle.
                        int syncLedsX = searchStart + syncLeds2SearchBoundsLeft + syncLedX_image;
                        int syncLedsY = -(cameraStripeHeight / 2) + stripeOffset + syncLeds2SearchBoundsBottom + syncLedY_image;
                        switch (resultCounter)
                        {
                            case 3:
                                {
                                    aSyncLeds.Led3.X = syncLedsX;
                                    aSyncLeds.Led3.Y = syncLedsY;
                                    break;
                                }
                            case 2:
                                {
                                    aSyncLeds.Led2.X = syncLedsX;
                                    aSyncLeds.Led2.Y = syncLedsY;
                                    break;
                                }
                            case 1:
                                {
                                    aSyncLeds.Led1.X = syncLedsX;
                                    aSyncLeds.Led1.Y = syncLedsY;
                                    break;
                                }
                            case 0:
                                {
                                    aSyncLeds.Led0.X = syncLedsX;
                                    aSyncLeds.Led0.Y = syncLedsY;
                                    break;
                                }
                        }
                        resultCounter = resultCounter - 1;

                        /// Reset temporary variables
                        syncLedOnDetectedInPreviousColumns = false;
                        syncLedXBegin = int.MaxValue;
                        syncLedYBegin = int.MaxValue;
                        syncLedXEnd = 0;
                        syncLedYEnd = 0;
                    }
                }
                else if (syncLedOnDetectedInColumn)
                {
                    // A run starts at the first column with a detection; rows seen in this column
                    // already count toward the run's row range.
                    syncLedOnDetectedInPreviousColumns = true;
                    syncLedXBegin = column;
                }
                syncLedOff_start = syncLedOff_start + 1;
                syncLedOn_start = syncLedOn_start + 1;
            }
            aOffImage.Unlock();
            aOnImage.Unlock();
        }

        /// <summary>
        /// Drops queued trigger line positions that lie before the current dynamic repeat, then
        /// picks, from up to three candidates (previous, current, next), the one nearest the repeat
        /// center and stores its signed distance in mm. When sync LED reading is off the queue is
        /// emptied first, and when no candidate falls inside the repeat the stored value is left
        /// unchanged.
        /// </summary>
        public void LocateTraversingCamera(int dynamicRepeatHeight_lines)
        {
            if (!GD.TCProduction.TraversingCameraReadSyncLedsState)
            {
                GD.TCProduction.TraversingCameraTriggerAbsolutePositions_lines.Clear();
            }

            #region Locate the traversing camera
            if (GD.TCProduction.TraversingCameraTriggerAbsolutePositions_lines.Count > 0)
            {
                // The repeat spans [start, end) in absolute lines, with start = processed lines
                // plus the Y registration.
                long dynamicRepeatStart_lines = GD.Statistic.ProcessedLines + GD.Production.RegistrationXY.RegY;
                long dynamicRepeatEnd_lines = (long)dynamicRepeatHeight_lines + dynamicRepeatStart_lines;

                // Remove all the unneded elements in the queue.  The queue will either contain the first ledgers
                // after or before the current dynamic repeat start line.
                long current = Int64.MinValue;
                long previous = Int64.MinValue;
                long next = (long)GD.TCProduction.TraversingCameraTriggerAbsolutePositions_lines.Peek();
                // Each pass shifts the window and dequeues the current position when it is before
                // the start. The loop stops once current reaches the start, the queue is empty
                // (next is then set equal to current), or next is at or past the end. Example:
                // queue 100, 200, 300 with start 150 and end 250 dequeues 100 and stops with
                // previous 100, current 200, next 200.
                do
                {
                    previous = current;
                    current = next;
                    if (current < dynamicRepeatStart_lines)
                    {
                        GD.TCProduction.TraversingCameraTriggerAbsolutePositions_lines.Dequeue();
                    }

                    if (GD.TCProduction.TraversingCameraTriggerAbsolutePositions_lines.Count > 0)
                    {
                        next = (long)GD.TCProduction.TraversingCameraTriggerAbsolutePositions_lines.Peek();
                    }
                    else
                    {
                        next = current;
                    }
                } while ((current < dynamicRepeatStart_lines) && (current != next) && (next < dynamicRepeatEnd_lines));

                // Marker for a candidate outside the repeat; its distance to any realistic center
                // is far larger than that of a candidate inside the repeat.
                double invalidDifference_mm = -1e11;
                // Each candidate is converted to mm only when it lies inside [start, end); in the
                // example above, previous 100 becomes the marker while current and next 200 stay
                // valid.
                double previousDifference_mm = (previous >= dynamicRepeatStart_lines) && (previous < dynamicRepeatEnd_lines) ? 
                    previous * GD.Settings.CameraResolution_mm
                    : invalidDifference_mm;
                double currentDifference_mm = (current >= dynamicRepeatStart_lines) && (current < dynamicRepeatEnd_lines) ? 
                    current * GD.Settings.CameraResolution_mm
                     : invalidDifference_mm;
                double nextDifference_mm = (next >= dynamicRepeatStart_lines) && (next < dynamicRepeatEnd_lines) ? 
                    next * GD.Settings.CameraResolution_mm
                    : invalidDifference_mm;
                if (previousDifference_mm != invalidDifference_mm || currentDifference_mm != invalidDifference_mm || nextDifference_mm != invalidDifference_mm)
                {
                    // Target position in mm: the repeat's middle line times the camera resolution,
                    // plus the configured traversing camera center offset. Example: start 1000,
                    // height 400, resolution 0.1 mm and offset 5 mm give 1200 * 0.1 + 5 = 125 mm.
                    double dynamicRepeatCenter_mm = ((double)dynamicRepeatStart_lines + dynamicRepeatHeight_lines / 2.0) * GD.Settings.CameraResolution_mm + GD.Settings.TraversingCameraCenterPositionY_mm;
                    double difference1_mm = Math.Abs(dynamicRepeatCenter_mm - previousDifference_mm);
                    double difference2_mm = Math.Abs(dynamicRepeatCenter_mm - currentDifference_mm);
                    double difference3_mm = Math.Abs(dynamicRepeatCenter_mm - nextDifference_mm);
                    double closestDifference_mm = invalidDifference_mm;
                    // Pick the middle in case of equal distance.
                    if (difference1_mm < difference2_mm && difference1_mm <= difference3_mm)
                    {
                        // Previous wins only when strictly closer than current; a tie between
                        // previous and next alone goes to previous, and any tie involving current
                        // goes to current.
                        closestDifference_mm = previousDifference_mm;
                    }
                    else if (difference2_mm <= difference1_mm && difference2_mm <= difference3_mm)
                    {
                        closestDifference_mm = currentDifference_mm;
                    }
                    else
                    {
                        closestDifference_mm = nextDifference_mm;
                    }
                    // Signed result: positive when the chosen trigger lies after the repeat
                    // center.
                    double differenceBetweenRealAndDesiredTriggerPosition_mm = (closestDifference_mm - dynamicRepeatCenter_mm);
                     
                    nqLog.LogTraceInfo("TubeScanMain.LocateTraversingCamera: differenceBetweenRealAndDesiredTriggerPosition_mm = {0}", differenceBetweenRealAndDesiredTriggerPosition_mm);
                    GD.TCProduction.TraversingCameraDifferenceBetweenRealAndDesiredTriggerPosition_mm = (double)differenceBetweenRealAndDesiredTriggerPosition_mm;
                }
            }
            #endregion 
        }

        /// <summary>
        /// When a new reference is requested, copies the image into the shared reference buffer
        /// under its lock and computes reference line averages over the middle 75% of rows,
        /// restricted to the stabilization columns; height 1000 gives 750 rows starting at row 125.
        /// It then clears the request, counts the reference, resets the failure counter and enables
        /// stabilization, so the live step that follows in RegisterTraversingCameraImage runs on
        /// the same image.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ComputeTraversingCameraReferenceImage(ExclusiveNativeBuffer newTraversingCameraImage)
        {
            if (GD.TCProduction.TakeTraversingCameraReferenceImage)
            {
                try
                {
                    lock (GD.Memory.TraversingCameraReferenceImageLock)
                    {
                        GD.Memory.TraversingCameraReferenceImage.CopyContent(newTraversingCameraImage);
                    }
                    GD.TCProduction.ResetImageStatistic();

                    // Compute averages per line
                    var traversingCamerImageHeight = (int)(0.75 * imageHeight);
                    var traversingCamerImagePaddingTop = (imageHeight - traversingCamerImageHeight) / 2;
                    var traversingCamerImageFirstColumn = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.FirstColumn;
                    var traversingCamerImageNumberOfColumns = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.NumberOfColumns;

                    // The reference averages hold only the central band, while the live averages
                    // cover every row so registration can shift the band over them; both arrays
                    // are reallocated only when their required length changes.
                    if (GD.TCProduction.TraversingCameraReferenceImagePartialLineAverage_Length != traversingCamerImageHeight)
                    {
                        nqBaseAlgorithms.SafeDeleteUnmanagedArray(ref GD.TCProduction.TraversingCameraReferenceImagePartialLineAverage);
                        GD.TCProduction.TraversingCameraReferenceImagePartialLineAverage = nqBaseAlgorithms.CreateUnmanagedInt32Array(traversingCamerImageHeight);
                        GD.TCProduction.TraversingCameraReferenceImagePartialLineAverage_Length = traversingCamerImageHeight;
                    }

                    if (GD.TCProduction.TraversingCameraLiveImagePartialLineAverage_Length != imageHeight)
                    {
                        nqBaseAlgorithms.SafeDeleteUnmanagedArray(ref GD.TCProduction.TraversingCameraLiveImagePartialLineAverage);
                        GD.TCProduction.TraversingCameraLiveImagePartialLineAverage = nqBaseAlgorithms.CreateUnmanagedInt32Array(imageHeight);
                        GD.TCProduction.TraversingCameraLiveImagePartialLineAverage_Length = imageHeight;
                    }

                    if (GD.Settings.GenerateDebugImages && nqLog.LogTraceDebugs)
                    {
                        var newTraversingCameraImageFilename = nqFile.TraverseCameraReferenceImageFileName;
                        // Marks the whole buffer as used before saving so the debug image contains
                        // every row and column.
                        newTraversingCameraImage.ColumnsInUse = newTraversingCameraImage.Width;
                        newTraversingCameraImage.RowsInUse = newTraversingCameraImage.Height;
                        nqUtilities.SaveBuffer(newTraversingCameraImage, nqDirectory.pathDebug, newTraversingCameraImageFilename);
                    }

                    newTraversingCameraImage.Lock();
                    {
                        var newTraversingCameraImageMemoryPointer = newTraversingCameraImage.MemoryPtr;
                        // timing: computing the partial line averages
                        long computingReferenceImageStartTimestamp = Stopwatch.GetTimestamp();

                        // compute average of each image line
                        nqBaseAlgorithms.ComputePartialLineAverages(newTraversingCameraImageMemoryPointer,
                                            GD.TCProduction.TraversingCameraReferenceImagePartialLineAverage,
                                            imageWidth,
                                            traversingCamerImagePaddingTop,
                                            traversingCamerImageHeight,
                                            traversingCamerImageFirstColumn,
                                            traversingCamerImageNumberOfColumns);
                        long computingReferenceImageEndTimestamp = Stopwatch.GetTimestamp();
                        long computingReferenceImageDiff = computingReferenceImageEndTimestamp - computingReferenceImageStartTimestamp;
                        double computingReferenceImageDiff_usecs = Time.FromTicksToMicroseconds(computingReferenceImageDiff);
                        nqLog.LogTraceTiming("TraversingCameraWindowWPF.GD_Vision_NewTraversingCameraImageEvent: Computing GD.Production.TraversingCameraReferenceImagePartialLineAverage took {0} µs.", computingReferenceImageDiff_usecs);

                        // save teaching data as intersted in offline analysis
                        if (nqLog.LogTraceDebugs)
                        {
                            var traverseCameraReferenceComputationFileName = nqFile.TraverseCameraReferenceComputationFileName;
                            nqUtilities.SaveInt32Array(newTraversingCameraImageMemoryPointer, nqDirectory.pathDebug, traverseCameraReferenceComputationFileName, traversingCamerImagePaddingTop, traversingCamerImageHeight);
                        }

                        // A fresh reference clears the failure count, so the next reference
                        // request needs a full new set of failures.
                        numberOfRegistrationQualityFails = 0;
                        GD.TCProduction.TakeTraversingCameraReferenceImage = false;
                        GD.TCProduction.TraversingCameraNumberOfReferenceImagesTakenSinceLastProgramReset++;

                        // Enable live image stabilization
                        GD.TCProduction.TraversingCameraImageStabilizationEnabled = true;
                    }
                }
                finally
                {
                    newTraversingCameraImage.TryUnlock();
                }
            }
        }

        /// <summary>
        /// When stabilization is enabled, computes line averages over every row of the image with
        /// the same column window as the reference, filling the array the registration searches.
        /// The image lock is released in the finally block even if averaging throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ComputeTraversingCameraLiveImage(ExclusiveNativeBuffer newTraversingCameraImage)
        {
            if (GD.TCProduction.TraversingCameraImageStabilizationEnabled)
            {
                try
                {
                    if (GD.Settings.GenerateDebugImages && nqLog.LogTraceDebugs)
                    {
                        var newTraversingCameraImageFilename = nqFile.TraverseCameraLiveImageFileName;
                        newTraversingCameraImage.ColumnsInUse = newTraversingCameraImage.Width;
                        newTraversingCameraImage.RowsInUse = newTraversingCameraImage.Height;
                        nqUtilities.SaveBuffer(newTraversingCameraImage, nqDirectory.pathDebug, newTraversingCameraImageFilename);
                    }

                    newTraversingCameraImage.Lock();
                    {
                        var newTraversingCameraImageMemory = newTraversingCameraImage.MemoryPtr;

                        var traversingCamerImageHeight = (int)(0.75 * imageHeight);
                        var traversingCamerImagePaddingTop = (imageHeight - traversingCamerImageHeight) / 2;
                        var traversingCamerImageFirstColumn = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.FirstColumn;
                        var traversingCamerImageNumberOfColumns = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.NumberOfColumns;

                        long computingLiveImageStartTimestamp = Stopwatch.GetTimestamp();
                        nqBaseAlgorithms.ComputePartialLineAverages(newTraversingCameraImageMemory,
                                    GD.TCProduction.TraversingCameraLiveImagePartialLineAverage,
                                    imageWidth,
                                    0,
                                    imageHeight,
                                    traversingCamerImageFirstColumn,
                                    traversingCamerImageNumberOfColumns);
                        long computingLiveImageEndTimestamp = Stopwatch.GetTimestamp();
                        long computingLiveImageDiff = computingLiveImageEndTimestamp - computingLiveImageStartTimestamp;
                        double computingLiveImageDiff_usecs = Time.FromTicksToMicroseconds(computingLiveImageDiff);
                        nqLog.LogTraceTiming("TraversingCameraWindowWPF.GD_Vision_NewTraversingCameraImageEvent: Computing GD.Production.TraversingCameraLiveImagePartialLineAverage took {0} µs.", computingLiveImageDiff_usecs);

                    }
                }
                finally
                {
                    newTraversingCameraImage.TryUnlock();
                }
            }
        }

        /// <summary>
        /// Returns the row shift between reference and live averages, or Int32.MinValue when
        /// stabilization is disabled or quality is below MinRegistrationQuality. Once stabilization
        /// is enabled, shift and quality are stored in GD.TCProduction whether or not quality is
        /// reached.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int ComputeTraversingCameraRegistration()
        {
            int traversingCameraStabilisationRegistrationY = Int32.MinValue;
            if (GD.TCProduction.TraversingCameraImageStabilizationEnabled)
            {
                double registrationQuality = Double.NaN;
                int resultRegistrationY = Int32.MinValue;

                var traversingCamerImageHeight = (int)(0.75 * imageHeight);
                var traversingCamerImagePaddingTop = (imageHeight - traversingCamerImageHeight) / 2;

                // timing: computing the registration
                long computingRegistrationStartTimestamp = Stopwatch.GetTimestamp();

                // Compute diff between averages of each line
                nqBaseAlgorithms.ComputeRegistration(
                                    GD.TCProduction.TraversingCameraReferenceImagePartialLineAverage,
                                    GD.TCProduction.TraversingCameraLiveImagePartialLineAverage,
                                    imageHeight, traversingCamerImagePaddingTop, traversingCamerImageHeight,
                                    out resultRegistrationY, out registrationQuality);
                long computingRegistrationEndTimestamp = Stopwatch.GetTimestamp();
                long computingRegistrationDiff = computingRegistrationEndTimestamp - computingRegistrationStartTimestamp;
                double computingRegistrationDiff_usecs = Time.FromTicksToMicroseconds(computingRegistrationDiff);
                nqLog.LogTraceTiming("TraversingCameraWindowWPF.GD_Vision_NewTraversingCameraImageEvent: Computing registrationY took {0} µs.", computingRegistrationDiff_usecs);

                GD.TCProduction.TraversingCameraImageStabilizationRegistrationY = resultRegistrationY;
                GD.TCProduction.TraversingCameraImageStabilizationRegistrationQuality = registrationQuality;
                nqLog.LogTraceInfo("TraversingCamera: registration Y = {0}", resultRegistrationY);
                nqLog.LogTraceInfo("TraversingCamera: registration quality = {0}", registrationQuality);

                // registration quality reached?
                if (registrationQuality >= GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.MinRegistrationQuality)
                {
                    // Adjust traversing camera trigger offset
                    var traversingCameraUpDownMirror = (GD.SystemSettings.TraversingCameraConfiguration.CameraPosition.OppositeYOrientations ^ GD.Settings.TraversingCameraUpDownMirror);
                    // The sign is +1 when the XOR of the orientation flag and the mirror flag is
                    // true, else -1. Example: shift 3, resolution 0.05 mm and sign -1 lower the
                    // trigger offset by 0.15 mm before it is sent.
                    var traversingCameraTriggerOffsetPositiveSign = traversingCameraUpDownMirror == true ? 1 : -1;
                    GD.TCProduction.TraversingCameraTriggerOffset_mm += traversingCameraTriggerOffsetPositiveSign * resultRegistrationY * GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Resolution_mm;
                    GD.TCProduction.TraversingCameraSendTriggerOffsetFromSystem();

                    traversingCameraStabilisationRegistrationY = resultRegistrationY;

                    // Copy the snippet of the live line averages that has been used 
                    // in the registration to the reference line averages.
                    unsafe
                    {
                        // The reference becomes the live band at the matched shift:
                        // traversingCamerImageHeight Int32 values starting at row padding + shift,
                        // for example 750 values (3000 bytes) from row 128 with padding 125 and
                        // shift 3, so the next registration measures against the latest matched
                        // lines.
                        MSVCRT.MemCpy(
                            GD.TCProduction.TraversingCameraReferenceImagePartialLineAverage,
                            new IntPtr((Int32*)GD.TCProduction.TraversingCameraLiveImagePartialLineAverage + traversingCamerImagePaddingTop + resultRegistrationY),
                            (ulong)traversingCamerImageHeight * sizeof(Int32));
                    }
                }
                else
                {
                    // Once enough failures have accumulated since the last reference, a new
                    // reference is requested; it is taken at the next
                    // RegisterTraversingCameraImage call.
                    numberOfRegistrationQualityFails++;
                    if (numberOfRegistrationQualityFails >= GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.NumberOfRegistrationQualityFailsBeforeTakingANewReferenceImage)
                    {
                        GD.TCProduction.TakeTraversingCameraReferenceImage = true;
                    }
                }
            }
            return traversingCameraStabilisationRegistrationY;
        }

        /// <summary>
        /// Processes one slot of the shared image array: tries the slot's read lock without
        /// waiting, and when it cannot be taken skips the frame, logs a warning and returns
        /// Int32.MinValue. Reference and then live averages are computed while the lock is held;
        /// registration runs after release because it reads only the average arrays. When a
        /// reference was just taken, the live averages come from the same image.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected internal int RegisterTraversingCameraImage(Int32 newTraversingCameraImageIndex)
        {
            int traversingCameraImageStabilisationRegistrationY = Int32.MinValue;

            if (GD.Memory.TraversingCameraImageReaderWriterLockSlims[newTraversingCameraImageIndex].TryEnterReadLock(0))
            {
                try
                {
                    ComputeTraversingCameraReferenceImage(GD.Memory.TraversingCameraImages[newTraversingCameraImageIndex]);
                    ComputeTraversingCameraLiveImage(GD.Memory.TraversingCameraImages[newTraversingCameraImageIndex]);
                }
                finally
                {
                    GD.Memory.TraversingCameraImageReaderWriterLockSlims[newTraversingCameraImageIndex].ExitReadLock();
                }
                traversingCameraImageStabilisationRegistrationY = ComputeTraversingCameraRegistration();
            }
            else
            {
                nqLog.LogTraceWarning("Traversing camera image with index {0} can't belocked and processed inside TraversingCameraWindowWPF.RegisterTraversingCameraImage", newTraversingCameraImageIndex);
            }
            return traversingCameraImageStabilisationRegistrationY;
        }
    }
}
