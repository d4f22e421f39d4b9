using System;
using System.Collections.Concurrent;
using TubeHardware;
using TubeSpeedBaseAlgorithms;
using TubeTraverse;

namespace TubeBase
{
    // Summary: Attaches LED sensor information to an absolute line position
    public class tsTCProductionData:IDisposable
    {
        // Summary: Enables Soft Trigger on demand
        public bool SoftwareTriggerEnabled;   

        private bool disposed;
        public void Dispose()
        {
            this.Dispose(true);
            // No finalizer run is needed once the arrays have been released here.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes later calls a no-op, so the unmanaged arrays are released only once.
            // The finalizer path releases them too, since they are unmanaged and need no other
            // managed object.
            if (!this.disposed)
            {
                nqBaseAlgorithms.SafeDeleteUnmanagedArray(ref this.ReferenceImagePartialLineAverage);
                nqBaseAlgorithms.SafeDeleteUnmanagedArray(ref this.LiveImagePartialLineAverage);

                this.disposed = true;
            }
        }
        ~tsTCProductionData()
        {
            Dispose(false);
        }

        /// <summary>
        /// A ConcurrentQueue lets positions be enqueued and dequeued from different threads without
        /// a lock.
        /// </summary>
        public ConcurrentQueue<AbsLine_TopLine> TriggerAbsolutePositions_lines = new ConcurrentQueue<AbsLine_TopLine>();

        private tsProductionData productionData;

        /// <summary>
        /// u32
        /// </summary>
        public IntPtr ReferenceImagePartialLineAverage;

        /// <summary>
        /// u32
        /// </summary>
        public int ReferenceImagePartialLineAverage_Length = -1;

        /// <summary>
        /// u32
        /// </summary>
        public IntPtr LiveImagePartialLineAverage;

        /// <summary>
        /// u32
        /// </summary>
        public int LiveImagePartialLineAverage_Length = -1;

		/// <summary>
		/// u8: TRUE: quality on left side (right to left registration)
		/// </summary>
		public bool IsLedCodeOnLeftSide = true;

        /// <summary>
        /// u8: Indicates whether the last read trigger sensor box indicated to take a new sequence of reference images or not
        /// </summary>
        public bool IsContinuousTakeNewReferenceImageSequence = true;

        /// <summary>
        /// u8: Indicates whether to take one more reference image after this one
        /// </summary>
        public bool TakeNewReferenceImageSequence = true;

        /// <summary>
        /// Read from the settings on every access and never cached, so a settings change shows at
        /// once.
        /// </summary>
        public int TraversingCameraImageWidth => GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth;

        public int TraversingCameraImageHeight => GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight;

        public tsTCProductionData(tsProductionData aProductionData)
		{
			// Kept for RepeatCounterTotal. A null argument is not caught here; it fails only when
			// TriggerPosition_lines changes or the sequence length is first incremented.
			this.productionData = aProductionData;
		}

        /// <summary>
        /// u8:  
        /// </summary>
        private bool syncLedsRefreshThresholdsOnly = false;

        /// <summary>
        /// u8
        /// </summary>
        public bool SyncLedsRefreshThresholdsOnly
        {
            get 
            {
                return this.syncLedsRefreshThresholdsOnly;
            }
            set
            {
                // The event fires only on a real change; assigning the current value raises
                // nothing. The setters below follow the same rule.
                if (this.syncLedsRefreshThresholdsOnly != value)
                {
                    this.syncLedsRefreshThresholdsOnly = value;
                    GD.SystemProvider.TraversingCamera.RaiseSyncLedsRefreshThresholdsOnlyChangedEvent();
                }
            }
        }

        /// <summary>
        /// u8: 
        /// </summary>
        public bool ReadSyncLedsState
        {
            // There is no backing field: the value always comes from GD.Vision.LocateLedsLive and
            // cannot be set through this class.
            get { return GD.Vision.LocateLedsLive; }
        }

        /// <summary>
        /// i32: 
        /// </summary>
        private int cameraSyncLedsState = 0;

        /// <summary>
        /// i32
        /// </summary>
        public int CameraSyncLedsState
        {
            get 
            {
                return this.cameraSyncLedsState;
            }
            set
            {
                if (this.cameraSyncLedsState != value)
                {
                    this.cameraSyncLedsState = value;
                    GD.SystemProvider.TraversingCamera.RaiseSyncLedsStateChangedEvent(value);
                }
            }
        }

        /// <returns>Absolute Line position where the edge of the LED pattern is passed </returns>
        public long CurrentTriggerAbsolutePosition_lines { get; set; } 

        /// <summary>
        /// i32
        /// </summary>
        private int triggerPosition_lines;

        /// <summary>
        /// i32
        /// </summary>
        public int TriggerPosition_lines
        {
            get 
            {
                return this.triggerPosition_lines;
            }
            set
            {
                if (this.triggerPosition_lines != value)
                {
                    this.triggerPosition_lines = value;
                    // The event reads CurrentTriggerAbsolutePosition_lines at this moment, so set
                    // that property first or the event carries the previous absolute position.
                    // Writing the same trigger position again raises nothing, even if the absolute
                    // position has changed.
                    GD.SystemProvider.TraversingCamera.RaiseNewLedCodeEvent(CurrentTriggerAbsolutePosition_lines, value, this.repeatCounterRelativeOfSequenceStart, this.productionData.RepeatCounterTotal);
                }
            }
        }

        /// <summary>
        /// i32
        /// </summary>
        private int repeatCounterRelativeOfSequenceStart = 0;

        /// <summary>
        /// i32
        /// </summary>
        public int RepeatCounterRelativeOfSequenceStart
        {
            get
            {
                return this.repeatCounterRelativeOfSequenceStart;
            }
        }

        /// <param name="value"></param>
        public void RevertRepeatCounterRelativeOfSequenceStart(int value)
        {
            // Moves the recorded sequence start back by value with no bound; 500 and 3 gives 497.
            // A negative value moves it forward.
            this.repeatCounterRelativeOfSequenceStart -= value;
        }
        
        /// <summary>
        /// i32
        /// </summary>
        private int currentReferenceImageSequenceLength = 0;

        /// <summary>
        /// i32
        /// </summary>
        public int CurrentReferenceImageSequenceLength
        {
            get
            {
                return this.currentReferenceImageSequenceLength;
            }
        }

        public void ResetReferenceImageSequenceLength()
        {
            // Leaves repeatCounterRelativeOfSequenceStart as it is; the next
            // IncrementReferenceImageSequenceLength overwrites it.
            this.currentReferenceImageSequenceLength = 0;
        }

        public void IncrementReferenceImageSequenceLength()
        {
            if (this.currentReferenceImageSequenceLength == 0)
            {
                // Only the first increment after a reset records the sequence start. For example,
                // RepeatCounterTotal 500 at that call gives a start of 500, and later increments
                // keep it however long the sequence gets.
                this.repeatCounterRelativeOfSequenceStart = this.productionData.RepeatCounterTotal;
            }

            this.currentReferenceImageSequenceLength++;
        }

        /// <summary>
        /// u8
        /// </summary>
        private bool takeReferenceImage = false;

        /// <summary>
        /// u8: If TRUE, the system will grab the current live image into the reference image data area during the next periodc call of nqProdAcquisition.DoWork()
        /// </summary>
        public bool TakeReferenceImage
        {
            get 
            {
                return this.takeReferenceImage;
            }
            set
            {
                if (this.takeReferenceImage != value)
                {
                    this.takeReferenceImage = value;

                    GD.SystemProvider.TraversingCamera.RaiseTakeReferenceImageChangedEvent();
                }
            }
        }

        /// <summary>
        /// i32
        /// </summary>
        private int numberOfReferenceImagesTakenSinceLastProgramReset = 0;

        /// <summary>
        /// i32
        /// </summary>
        public int NumberOfReferenceImagesTakenSinceLastProgramReset
        {
            get
            {
                return this.numberOfReferenceImagesTakenSinceLastProgramReset;
            }
            set
            {
                if (numberOfReferenceImagesTakenSinceLastProgramReset != value)
                {
                    this.numberOfReferenceImagesTakenSinceLastProgramReset = value;
                    GD.SystemProvider.TraversingCamera.RaiseNumberOfReferenceImagesTakenSinceLastProgramResetChangedEvent();
                }
            }
        }

        public void ResetNumberOfReferenceImagesTakenSinceLastProgramReset()
        {
            // Writes the field directly, so unlike the setter this raises no change event.
            this.numberOfReferenceImagesTakenSinceLastProgramReset = 0;
        }

        /// <summary>
        /// u8: TRUE: an image shift will be applied in order to stabilize the current image relative against the reference image.
        /// </summary>
        private bool imageStabilizationEnabled = false;

        /// <summary>
        /// u8: TRUE: an image shift will be applied in order to stabilize the current image relative against the reference image.
        /// </summary>
        public bool ImageStabilizationEnabled
        {
            get 
            {
                return this.imageStabilizationEnabled;
            }
            set
            {
                if (this.imageStabilizationEnabled != value)
                {
                    this.imageStabilizationEnabled = value;
                    GD.SystemProvider.TraversingCamera.RaiseImageStabilizationEnabledChangedEvent();
                }
            }
        }
        
        /// <summary>
        /// s32
        /// </summary>
		private VisibleRegistrationImage activeVisibleRegistrationImage = VisibleRegistrationImage.Live;

        /// <summary>
        /// s32
        /// </summary>
		public VisibleRegistrationImage ActiveVisibleRegistrationImage
        {
            get 
            {
                return this.activeVisibleRegistrationImage;
            }
            set
            {
                if (this.activeVisibleRegistrationImage != value)
                {
                    this.activeVisibleRegistrationImage = value;
                    GD.SystemProvider.TraversingCamera.RaiseActiveVisibleRegistrationImageChangedEvent();
                }
            }
        }

        /// <summary>
        /// i32
        /// </summary>
        private int imageStabilizationRegistrationY = 0;

        /// <summary>
        /// i32
        /// </summary>
        public int ImageStabilizationRegistrationY
        {
            get 
            {
                return this.imageStabilizationRegistrationY;
            }
            set
            {
                if (this.imageStabilizationRegistrationY != value)
                {
                    this.imageStabilizationRegistrationY = value;
                    GD.SystemProvider.TraversingCamera.RaiseStabilizationRegistrationYChangedEvent();
                }
            }
        }

        /// <summary>
        /// u32
        /// </summary>
        private double imageStabilizationRegistrationQuality = 0;

        /// <summary>
        /// u32
        /// </summary>
        public double ImageStabilizationRegistrationQuality
        {
            get 
            {
                return this.imageStabilizationRegistrationQuality;
            }
            set
            {
                if (this.imageStabilizationRegistrationQuality != value)
                {
                    this.imageStabilizationRegistrationQuality = value;
                    GD.SystemProvider.TraversingCamera.RaiseImageStabilizationRegistrationQualityChangedEvent();
                }
            }
        }

        /// <summary>
        /// u32
        /// </summary>
        public int NumberOfImagesSinceLastReference = 0;

        public DateTime TimeStampOfReferenceImage;

        /// <summary>
        /// f64
        /// </summary>
        public double IpS
        {
            get
            {
                // Without this guard, a zero count read in the same clock tick as the reset would
                // give 0/0, which is NaN.
                if (this.NumberOfImagesSinceLastReference == 0)
                {
                    return 0;
                }
                else
                {
                    // Gives images per second since the last ResetImageStatistic; for example, 50
                    // images in 10 s gives 5. Before any reset the timestamp is DateTime.MinValue,
                    // so the rate is near zero. Counted images with no elapsed time give positive
                    // infinity.
                    return (double)this.NumberOfImagesSinceLastReference / (DateTime.Now - this.TimeStampOfReferenceImage).TotalSeconds;
                }
            }
        }

        public void IncrementNumberOfImages()
        {
            this.NumberOfImagesSinceLastReference++;
        }

        public void ResetImageStatistic()
        {
            this.NumberOfImagesSinceLastReference = 0;
            // The timestamp is set only here; IncrementNumberOfImages never touches it.
            this.TimeStampOfReferenceImage = DateTime.Now;
        }

        /// <summary>
        /// u8
        /// </summary>
        public bool SoundJokeModeOn = false;

		/// <summary>
		/// Live is the first member, so it is also the default value of this type.
		/// </summary>
		public enum VisibleRegistrationImage
        {
            Live,
            Reference
        }
    }
}
