using AuxiliaryFunctions;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Xml.Serialization;
using TubeContracts.Configuration.TraversingCamera;
using TubeContracts.Enums;
using TubeHardware.StepperMotor.Parameters;

namespace TubeBase
{
    /// <summary>
    /// Traversing camera settings. CreateInstance passes a null parent, while nqSystemSettings
    /// passes itself.
    /// </summary>
    public class nqSystemSettingTraversingCamera
    {
        public static nqSystemSettingTraversingCamera CreateInstance()
        {
            return new nqSystemSettingTraversingCamera(null);
        }

        protected internal nqSystemSettingTraversingCamera(nqSystemSettings aSystemSettingsParent)
        {
            parent = aSystemSettingsParent;
        }

        private nqSystemSettings parent;

        /// <summary>
        /// This only forwards to SyncLeds. X_mm and the pixel-valued Search* getters divide or
        /// multiply by the user settings' camera resolution, so they need this call before use.
        /// </summary>
        public void SetUserSettings(nqUserSettings aUserSettings)
        {
            SyncLeds.SetUserSettings(aUserSettings);
        }


        public nqUserInterface UserInterface = new nqUserInterface();

        public nqSyncLeds SyncLeds = new nqSyncLeds();

        public nqStepperMotor StepperMotor = new nqStepperMotor();

        public nqCameraImage CameraImage = new nqCameraImage();

        public nqViewWindow ViewWindow = new nqViewWindow();

        #region Nested Classes

        /// <summary>
        /// Only ProcessingAreaTransparencyPercentage is bounded. The other setters store what they
        /// are given.
        /// </summary>
        public class nqUserInterface
        {
            private int processingAreaTransparencyPercentage = 75;
            private bool showRepeatSeparators;
            private int referenceSequenceUpdateTimerIntervalInSeconds = 5;
            private bool allowRepeatNavigation;
            private bool cylinderLengthInputUnitIsTeeth;
            private int rotationToggleIndex;

            /// <summary>
            /// Returns or sets the transparency value as percentage of the fill of the processing areas for Type A defects.
            /// </summary>
            public int ProcessingAreaTransparencyPercentage { 
                get => processingAreaTransparencyPercentage;
                // Bounds 0..100, because the value is a percentage.
                set => processingAreaTransparencyPercentage = value.LimitValue(0, 100);
            }

            /// <summary>
            /// Returns or sets whether the separator lines between the repeat units (drawing instructions)
            /// should be visualized in the overlay.
            /// </summary>
            public bool ShowRepeatSeparators
            {
                get => showRepeatSeparators;
                set => showRepeatSeparators = value;
            }

            /// <summary>
            /// Returns or sets whether the continuity of the drawing instruction is to be checked.
            /// If this is activated, a warning will be given when already viewed locations have a
            /// higher index than the one currently selected.
            /// </summary>
            public bool AllowRepeatNavigation
            {
                get => allowRepeatNavigation;
                set => allowRepeatNavigation = value;
            }

            /// <summary>
            /// Returns or sets the interval time between two successive checks whether a new reference image
            /// was fetched.
            /// </summary>
            public int ReferenceSequenceUpdateTimerIntervalInSeconds
            {
                get => referenceSequenceUpdateTimerIntervalInSeconds;
                set => referenceSequenceUpdateTimerIntervalInSeconds = value;
            }

            /// <summary>
            /// Returns or sets whether the direct selection of cylinder locations in the location control is
            /// interpreted as teeth (<see langword="true"/>) or 
            /// millimeters (<see langword="false"/>).
            /// </summary>
            public bool CylinderLengthInputUnitIsTeeth
            {
                get => cylinderLengthInputUnitIsTeeth;
                set => cylinderLengthInputUnitIsTeeth = value;
            }

            /// <summary>
            /// Returns or sets the cylinder rotation direction which is generated when the cylinder is rotated by the
            /// next/previous buttons instead of the image. This only affects the displayed rotation direction in the
            /// overlay but does not change the rotation direction of the cylinder. 
            /// </summary>
            public int RotationToggleIndex
            {
                get => rotationToggleIndex;
                // Keeps only the two low bits, so the index is always 0..3. For example, 5 becomes
                // 1, 4 becomes 0, and -1 becomes 3.
                set => rotationToggleIndex = (value & 3);
            }

        }

        /// <summary>
        /// Four sync LEDs, indexed Left..Right as 0..3. Each per-LED array is sized 4 and indexed
        /// by these constants.
        /// </summary>
        public class nqSyncLeds
        {
            



            #region Leds indices

            /// <summary>
            /// BrightnessThreshold and PositionsValid index 0..3 without checks. Any array assigned
            /// to LedX, LedY, LedMaxOffBrightness or LedMinOnBrightness must hold at least four
            /// entries.
            /// </summary>
            public const int Left = 0;
            public const int MidLeft = 1;
            public const int MidRight = 2;
            public const int Right = 3;

            #endregion

            #region LED class

            /// <summary>
            /// One LED's position and brightness limits. It needs a non-null parent, because every
            /// setter notifies it.
            /// </summary>
            public class nqSyncLed
            {
                private nqSystemSettingTraversingCamera.nqSyncLeds parent;

                private int _x;
                private int _y;
                private byte _maxOffBrightness;
                private byte _minOnBrightness = 255;

                protected internal nqSyncLed(nqSystemSettingTraversingCamera.nqSyncLeds aLedsParent)
                {
                    parent = aLedsParent;
                }

                public int X
                {
                    get => _x;

                    // Raises LedsLocationsChanged on every set, even when the value is unchanged.
                    // The brightness setters raise only on a change.
                    set
                    {
                        _x = value;
                        parent.RaiseLedsLocationsChanged();
                    }
                }

                public int Y
                {
                    get => _y;

                    set
                    {
                        _y = value;
                        parent.RaiseLedsLocationsChanged();
                    }
                }

                /// <summary>
                /// A bright pixel will be recognized as part of a LED when this value is also present while scanning the line
                /// of the LED. If the search does not succeed, the search will go on with <see cref="MinOnBrightness"/> if this
                /// value is lower than 255.
                /// </summary>
                public byte MaxOffBrightness
                {
                    get => _maxOffBrightness;

                    set
                    {
                        // The equality check avoids a BrightnessThresholdChanged event when the
                        // same byte is written again.
                        if (_maxOffBrightness != value)
                        {
                            _maxOffBrightness = value;
                            parent.RaiseBrightnessThresholdChanged();
                        }
                    }
                }

                /// <summary>
                /// A bright pixel will be recognized as part of a LED in case previous algorithm using <see cref="MaxOffBrightness"/> failed.
                /// Values in the range of [0...255] are expected.
                /// </summary>
                public byte MinOnBrightness
                {
                    get => _minOnBrightness;

                    set
                    {
                        if (_minOnBrightness != value)
                        {
                            _minOnBrightness = value;
                            parent.RaiseBrightnessThresholdChanged();
                        }
                    }
                }
            }

            #endregion

            private nqUserSettings userSettings;

            private double _searchStart_mm;

            /// <summary>
            /// An X of 0 counts as "not located" in PositionsValid. An LED actually at pixel 0 is
            /// therefore reported as undefined.
            /// </summary>
            private int[] _ledX = new int[4];

            public int[] LedX
            {
                get { return _ledX; }
                set { _ledX = value; }
            }

            private int[] _ledY = new int[4];

            public int[] LedY
            {
                get { return _ledY; }
                set { _ledY = value; }
            }
            
            private byte[] _ledMaxOffBrightness = new byte[4];

            public byte[] LedMaxOffBrightness
            {
                get { return _ledMaxOffBrightness; }
                set { _ledMaxOffBrightness = value; }
            }

            private byte[] _ledMinOnBrightness = new byte[4];

            public byte[] LedMinOnBrightness
            {
                get { return _ledMinOnBrightness; }
                set { _ledMinOnBrightness = value; }
            }

            /// <summary>
            /// A bright pixel will be recognized as part of a LED in case previous algorithm using <see cref="LedsSearchBrightnessThreshold"/> failed.
            /// Predetermined threshold value calculated according to <see cref="MaxOffVsMinOnBrightnessWeight"/> and both
            /// <see cref="LedMaxOffBrightness"/> and <see cref="LedMinOnBrightness"/> arrays
            /// </summary>
            private byte[] _brightnessThreshold = new byte[4];

            /// <summary>
            /// XmlIgnore. The thresholds are recomputed on each get from the two stored brightness
            /// arrays and the weight.
            /// </summary>
            [XmlIgnore]
            public byte[] BrightnessThreshold
            {
                get
                {
                    // The array returned is the same instance each time. A later get overwrites
                    // values a caller still holds.
                    for (var index = 0; index < 4; index++)
                    {
                        var maxOffBrightness = _ledMaxOffBrightness[index];
                        var minOnBrightness = _ledMinOnBrightness[index];

                        // A linear mix weighted by MaxOffVsMinOnBrightnessWeight. Weight 0 gives
                        // maxOff, weight 1 gives minOn, and with 0.5, maxOff 40 and minOn 200 the
                        // result is 20 + 100 = 120.
                        var threshold = (byte)((1 - MaxOffVsMinOnBrightnessWeight) * maxOffBrightness + (MaxOffVsMinOnBrightnessWeight * minOnBrightness));

                        _brightnessThreshold[index] = threshold;
                    }

                    return _brightnessThreshold;
                }
            }

            public byte LedsSearchBrightnessThreshold = 128;

            private double _searchWidth_mm = 16;


            /// <summary>
            /// Needs SetUserSettings first. With a resolution of 0.3125 mm, pixel 100 maps to 31.25
            /// mm.
            /// </summary>
            public double X_mm(int ledIndex)
            {
                return _ledX[ledIndex] * userSettings.CameraResolution_mm;
            }

            public event Action SearchStart_mm_Changed;

            public double SearchStart_mm
            {
              get => _searchStart_mm;

              set
              {
                // Compares the raw value, not the bounded one. The event fires only when the
                // incoming value differs from the stored one.
                if (_searchStart_mm != value)
                {
                    if (userSettings != null)
                    {
                        // The upper bound is the stripe width minus the current search width, so
                        // start + width stays within one camera's stripe.
                        _searchStart_mm = value.LimitValue(0.0, userSettings.StripeWidthPerCamera_mm - SearchWidth_mm);
                    }
                    else
                    {
                      // No user settings yet, for example during loading, so the value is kept
                      // unbounded. The width setter behaves the same way.
                      _searchStart_mm = value;
                    }
                    if (SearchStart_mm_Changed != null)
                        SearchStart_mm_Changed();
                }
              }
            }

            /// <summary>
            /// The Search* pixel getters truncate each mm value on its own. SearchEnd comes from
            /// the mm sum, so it can exceed SearchStart + SearchWidth by one. At 0.3125 mm, a start
            /// of 0.25 mm gives 0, a width of 16 mm gives 51, and the end of 16.25 mm gives 52.
            /// </summary>
            protected internal void SetUserSettings(nqUserSettings aUserSettings)
            {
                userSettings = aUserSettings;
            }

            public event Action SearchWidth_mm_Changed;

            public double SearchWidth_mm
            {
              get => _searchWidth_mm;

              set
              {
                if (_searchWidth_mm != value)
                {
                    if (userSettings != null)
                    {
                        // Mirrors SearchStart_mm. The width is bounded by what remains of the
                        // stripe after the current start.
                        _searchWidth_mm = value.LimitValue(0.0, userSettings.StripeWidthPerCamera_mm - SearchStart_mm);
                    }
                    else
                    {
                        _searchWidth_mm = value;
                    }
                    if (SearchWidth_mm_Changed != null)
                        SearchWidth_mm_Changed();
                }
              }
            }

            public int StripeShowLeftPosition;

            public event SyncLedsParametersChangedDelegate LedsLocationsChanged;

            /// <summary>
            /// Declared protected internal so each nqSyncLed can raise it when X or Y changes.
            /// </summary>
            protected internal void RaiseLedsLocationsChanged()
            {
                LedsLocationsChanged?.Invoke(this);
            }

            public event SyncLedsParametersChangedDelegate BrightnessThresholdChanged;

            /// <summary>
            /// The nested nqSyncLed calls this private method, which C# allows from a nested type.
            /// </summary>
            private void RaiseBrightnessThresholdChanged()
            {
                BrightnessThresholdChanged?.Invoke(this);
            }

            public delegate void SyncLedsParametersChangedDelegate(nqSyncLeds aSynLeds);

            private double _maxOffVsMinOnBrightnessWeight = 0.5;

            /// <summary>
            /// Changing the weight changes every entry of BrightnessThreshold, so one event covers
            /// all four LEDs.
            /// </summary>
            public double MaxOffVsMinOnBrightnessWeight
            {
              get => _maxOffVsMinOnBrightnessWeight;

              set
              {
                if (_maxOffVsMinOnBrightnessWeight != value)
                {
                  _maxOffVsMinOnBrightnessWeight = value;
                  RaiseBrightnessThresholdChanged();
                }
              }
            }

            /// <summary>
            /// Returns the Sync-LED search start pixel index corresponding to the x-Coordinate in <see cref="SearchStart_mm"/>.
            /// </summary>
            [XmlIgnore]
            public int SearchStart => (int)(SearchStart_mm / userSettings.CameraResolution_mm);

            /// <summary>
            /// Returns the Sync-LED search start window width corresponding to the x-Coordinate in <see cref="SearchWidth_mm"/>.
            /// </summary>
            [XmlIgnore]
            public int SearchWidth => (int)(SearchWidth_mm / userSettings.CameraResolution_mm);

            /// <summary>
            /// Returns the end of the Sync-LED search window in mm.
            /// </summary>
            [XmlIgnore]
            public double SearchEnd_mm => SearchStart_mm + SearchWidth_mm;

            /// <summary>
            /// Returns the Sync-LED search end pixel index corresponding to the end of <see cref="SearchEnd_mm"/>.
            /// </summary>
            [XmlIgnore]
            public int SearchEnd => (int)(SearchEnd_mm / userSettings.CameraResolution_mm);

            /// <summary>
            /// The span from Left to Right holds three gaps between four LEDs, so this is the mean
            /// spacing. Left at 10 mm and Right at 40 mm gives 10 mm.
            /// </summary>
            [XmlIgnore]
            public double LedAverageWidth_mm => (X_mm(Right) - X_mm(Left)) / 3.0;

            /// <summary>
            /// Gets a value indicating wether all LED positions are defined or not (no X coordinate is 0).
            /// </summary>
            [XmlIgnore]
            public bool PositionsValid => _ledX[Right] != 0 && _ledX[MidRight] != 0 && _ledX[MidLeft] != 0 && _ledX[Left] != 0;
        }

        /// <summary>
        /// Traverse motor settings. Stall and Motor are the persisted fields, and StallParameters
        /// and MotorParameters are unserialized interface views of those same objects.
        /// </summary>
        public class nqStepperMotor : IStepperMotorConfiguration, nqIStepperMotorParameters
        {
            /// <summary>
            /// Default is one shared, mutable instance. Changing its fields changes it for everyone
            /// who reads Default.
            /// </summary>
            public static nqStepperMotor Default = new nqStepperMotor();

            /// <summary>
            /// Stall and motor settings kept separately for the forward and reverse directions. The
            /// setters store values unchecked, so the [0 - 15] ranges in the comments are not
            /// enforced here.
            /// </summary>
            public class nqStallParameters : nqIStallParameters
            {
                #region Stall definition

                private int absThr_Forward = 2;
                private int absThr_Reverse = 2;

                private int irun_Forward = 15;
                private int irun_Reverse = 15;

                /// <summary>
                /// Maximum speed [0 - 15]. Forward traverse (towards center)
                /// </summary>
                private int vmax_Forward = 12;

                /// <summary>
                /// Minimum speed [0 - 15]. Forward traverse (towards center)
                /// </summary>
                private int vmin_Forward = 1;

                /// <summary>
                /// Maximum speed[0 - 15]. Reverse traverse(towards park position)
                /// </summary>
                private int vmax_Reverse = 12;

                /// <summary>
                /// Minimum speed [0 - 15]. Reverse traverse (towards park position)
                /// </summary>
                private int vmin_Reverse = 1;

                /// <summary>
                /// Acceleration [0 - 15]. Forward traverse (towards center)
                /// </summary>
                private int acc_Forward = 2;

                /// <summary>
                /// Acceleration [0 - 15]. Reverse traverse (towards park position)
                /// </summary>
                private int acc_Reverse = 2;

                private int fS2StallEN_Forward = 7;

                private int fS2StallEN_Reverse = 7;

                private int delThr_Forward;

                private int delThr_Reverse;

                private int ihold_Forward;

                private int ihold_Reverse;

                private int accShape_Forward;

                private int accShape_Reverse;

                public int AbsThr_Forward
                {
                    get => absThr_Forward;

                    set => absThr_Forward = value;
                }

                public int AbsThr_Reverse
                {
                    get => absThr_Reverse;

                    set => absThr_Reverse = value;
                }

                public int DelThr_Forward
                {
                    get => delThr_Forward;

                    set => delThr_Forward = value;
                }

                public int DelThr_Reverse
                {
                    get => delThr_Reverse;

                    set => delThr_Reverse = value;
                }

                public int Irun_Forward
                {
                    get => irun_Forward;

                    set => irun_Forward = value;
                }

                public int Ihold_Forward
                {
                    get => ihold_Forward;

                    set => ihold_Forward = value;
                }

                public int Irun_Reverse
                {
                    get => irun_Reverse;

                    set => irun_Reverse = value;
                }

                public int Ihold_Reverse
                {
                    get => ihold_Reverse;

                    set => ihold_Reverse = value;
                }

                /// <summary>
                /// Maximum speed [0 - 15].
                /// </summary>
                public int Vmax_Forward
                {
                    get => vmax_Forward;

                    set => vmax_Forward = value;
                }

                /// <summary>
                /// Minimum speed [0 - 15].
                /// </summary>
                public int Vmin_Forward
                {
                    get => vmin_Forward;

                    set => vmin_Forward = value;
                }

                /// <summary>
                /// Maximum speed [0 - 15].
                /// </summary>
                public int Vmax_Reverse
                {
                    get => vmax_Reverse;

                    set => vmax_Reverse = value;
                }

                /// <summary>
                /// Minimum speed [0 - 15].
                /// </summary>
                public int Vmin_Reverse
                {
                    get => vmin_Reverse;

                    set => vmin_Reverse = value;
                }

                /// <summary>
                /// Acceleration [0 - 15].
                /// </summary>
                public int Acc_Forward
                {
                    get => acc_Forward;

                    set => acc_Forward = value;
                }

                /// <summary>
                /// Acceleration [0 - 15].
                /// </summary>
                public int Acc_Reverse
                {
                    get => acc_Reverse;

                    set => acc_Reverse = value;
                }

                public int FS2StallEN_Forward
                {
                    get => fS2StallEN_Forward;

                    set => fS2StallEN_Forward = value;
                }

                public int FS2StallEN_Reverse
                {
                    get => fS2StallEN_Reverse;

                    set => fS2StallEN_Reverse = value;
                }

                /// <summary>
                /// Acceleration shape: 0 - linear acceleration; 1 - quadratic acceleration
                /// </summary>
                public int AccShape_Forward
                {
                    get => accShape_Forward;

                    set => accShape_Forward = value;
                }

                /// <summary>
                /// Acceleration shape: 0 - linear acceleration; 1 - quadratic acceleration
                /// </summary>
                public int AccShape_Reverse
                {
                    get => accShape_Reverse;

                    set => accShape_Reverse = value;
                }
                #endregion
            }

            /// <summary>
            /// Same motor values as nqStallParameters, without the stall fields. These setters do
            /// no range checks either.
            /// </summary>
            public class nqMotorParameters : nqIMotorParameters
            {
                #region Motor definition

                private int irun_Forward = 15;

                private int irun_Reverse = 15;

                private int vmax_Forward = 12;

                private int vmin_Forward = 1;

                private int vmax_Reverse = 12;

                private int vmin_Reverse = 1;

                private int acc_Forward = 2;

                private int acc_Reverse = 2;

                private int ihold_Forward;

                private int ihold_Reverse;

                private int accShape_Forward;

                private int accShape_Reverse;
                #endregion

                public int Irun_Forward
                {
                    get => irun_Forward;

                    set => irun_Forward = value;
                }

                public int Ihold_Forward
                {
                    get => ihold_Forward;

                    set => ihold_Forward = value;
                }

                public int Irun_Reverse
                {
                    get => irun_Reverse;

                    set => irun_Reverse = value;
                }

                public int Ihold_Reverse
                {
                    get => ihold_Reverse;

                    set => ihold_Reverse = value;
                }

                /// <summary>
                /// Maximum speed [0 - 15].
                /// </summary>
                public int Vmax_Forward
                {
                    get => vmax_Forward;

                    set => vmax_Forward = value;
                }

                /// <summary>
                /// Minimum speed [0 - 15].
                /// </summary>
                public int Vmin_Forward
                {
                    get => vmin_Forward;

                    set => vmin_Forward = value;
                }

                /// <summary>
                /// Maximum speed [0 - 15].
                /// </summary>
                public int Vmax_Reverse
                {
                    get => vmax_Reverse;

                    set => vmax_Reverse = value;
                }

                /// <summary>
                /// Minimum speed [0 - 15].
                /// </summary>
                public int Vmin_Reverse
                {
                    get => vmin_Reverse;

                    set => vmin_Reverse = value;
                }

                /// <summary>
                /// Acceleration [0 - 15].
                /// </summary>
                public int Acc_Forward
                {
                    get => acc_Forward;

                    set => acc_Forward = value;
                }

                /// <summary>
                /// Acceleration [0 - 15].
                /// </summary>
                public int Acc_Reverse
                {
                    get => acc_Reverse;

                    set => acc_Reverse = value;
                }

                /// <summary>
                /// Acceleration shape: 0 - linear acceleration; 1 - quadratic acceleration
                /// </summary>
                public int AccShape_Forward
                {
                    get => accShape_Forward;

                    set => accShape_Forward = value;
                }

                /// <summary>
                /// Acceleration shape: 0 - linear acceleration; 1 - quadratic acceleration
                /// </summary>
                public int AccShape_Reverse
                {
                    get => accShape_Reverse;

                    set => accShape_Reverse = value;
                }
            }

            private short maxPositionX = 9000;

            /// <summary>
            /// LengthOfTraverse_mm is MaxPositionX × this value. With the defaults, 9000 × 0.0311…
            /// = 280 mm.
            /// </summary>
            private double traverseResolution_mm = 0.03111111111111111;

            private int safetyDistanceFromLimitsInSteps = 64;

            public short MaxPositionX
            {
                get => maxPositionX;

                set => maxPositionX = value;
            }

            /// <summary>
            /// Returns or sets the resolution [mm] of the traverse axis.
            /// </summary>
            public double TraverseResolution_mm
            {
                get => traverseResolution_mm;

                set => traverseResolution_mm = value;
            }

            /// <summary>
            /// Returns the length [mm] of the traverse.
            /// </summary>
            [XmlIgnore]
            public double LengthOfTraverse_mm => MaxPositionX * TraverseResolution_mm;

            public int SafetyDistanceFromLimitsInSteps
            {
                get => safetyDistanceFromLimitsInSteps;

                // Bounded to 0..32767, the range of the short step positions used by MaxPositionX.
                set => safetyDistanceFromLimitsInSteps = value.LimitValue(0, (int)short.MaxValue);
            }

            /// <summary>
            /// Returns or sets the additional stall parameters used when traversing the camera unit.
            /// </summary>
            [XmlIgnore]
            public nqIStallParameters StallParameters => Stall;

            /// <summary>
            /// Returns or sets the parameters defining the camera traverse motor.
            /// </summary>
            [XmlIgnore]
            public nqIMotorParameters MotorParameters => Motor;

            /// <summary>
            /// Returns or sets the additional stall parameters used when traversing the camera unit.
            /// </summary>
            public nqStallParameters Stall = new nqStallParameters();

            /// <summary>
            /// Returns or sets the parameters defining the camera traverse motor.
            /// </summary>
            public nqMotorParameters Motor = new nqMotorParameters();
        }

        /// <summary>
        /// ImageWidth and ImageHeight are XmlIgnore, so they are 0 after a load until the runtime
        /// sets them. The field-of-view and registration getters depend on them. For example, 2048
        /// px × 0.024 mm = 49.152 mm.
        /// </summary>
        public class nqCameraImage
        {
            /// <summary>
            /// Returns or sets the width of the camera field of view in pixels.
            /// </summary>
            [XmlIgnore]
            public int ImageWidth;

            /// <summary>
            /// Returns or sets the height of the camera field of view in pixels.
            /// </summary>
            [XmlIgnore]
            public int ImageHeight;

            /// <summary>
            /// Returns or sets the image resolution [mm] of the pixel matrix image of a ring. Thereby,
            /// a pixel exactly represents this amount of mm sampling the ring surface.
            /// </summary>
            public double Resolution_mm = 24.0 / 1000;

            /// <summary>
            /// Returns or sets the BayerFilter mode for the camera.
            /// The string should be one of the BayerFilter format constants of class AVT.VmbAPINET.BayerFilter
            /// </summary>
            [DefaultValue(null)]
            public string BayerFilter;

            /// <summary>
            /// Returns or sets the EdgeEnhancement mode for the camera.
            /// The string should be one of the EdgeEnhancement format constants of class AVT.VmbAPINET.EdgeEnhancement
            /// </summary>
            [DefaultValue(null)]
            public string EdgeEnhancement;

            public int ColorSaturationU = 100;

            public int ColorSaturationV = 130;
            public bool UseBlockingApproachForCylinderImageCopy = true;

            public nqImageStabilization Stabilization;

            public nqCameraImage()
            {
                // Stabilization and its children hold a back-reference to this image, so they read
                // the current ImageWidth and ImageHeight.
                Stabilization = new nqImageStabilization(this);
            }

            /// <summary>
            /// Returns the width of the camera field of view in mm.
            /// </summary>
            [XmlIgnore]
            public double FieldOfViewWidth_mm => ImageWidth * Resolution_mm;

            /// <summary>
            /// Returns the height of the camera field of view in mm.
            /// </summary>
            [XmlIgnore]
            public double FieldOfViewHeight_mm => ImageHeight * Resolution_mm;

            public class nqImageStabilization
            {
                private nqSystemSettingTraversingCamera.nqCameraImage parent;
                /// <summary>
                /// Returns or sets the pixel offset of the center of the fixed position area in which the registration pattern is searched.
                /// This center point is relative to the center of the camera sensor.
                /// </summary>
                public int CenterXOffset;

                /// <summary>
                /// XmlIgnore, so the margins always return to their defaults of 50 after a load.
                /// </summary>
                [XmlIgnore]
                public nqSkipMargin SkipMargin;

                public double MinRegistrationQuality = 0.999;

                public int NumberOfRegistrationQualityFailsBeforeTakingANewReferenceImage = 2;

                public int NumberOfColumns = 256;

                public bool AllowDynamicCalculationOfYRegistrationZone = true;

                public bool DynamicXOffsetCalculationMethodAveragingEnabled = true;

                public int AveragingGridElementWidth = 20;

                public int AveragingGridElementHeight = 20;

                public bool AveragingOptimizeXPosition = true;

                public double AveragingOptimizeXPositionMaximumAllowedQualityLossPercentage = 0.15;

                public double AveragingSimilarityThreshold = 0.85;

                public double SearchWindowHeightToImageHeightRatio = 1.0;

                public double ReferencePatternHeightToSearchWindowHeightRatio = 0.75;

                public nqSearchAreaParameters SearchAreaParameters;

                /// <summary>
                /// int.MinValue means no dynamic column has been set. FirstColumn then falls back
                /// to the centred offset.
                /// </summary>
                [XmlIgnore]
                public int FirstDynamicColumn = int.MinValue;

                protected internal nqImageStabilization(nqSystemSettingTraversingCamera.nqCameraImage aCameraImageParent)
                {
                    parent = aCameraImageParent;
                    SkipMargin = new nqSkipMargin(this);
                    SearchAreaParameters = new nqSearchAreaParameters(this);
                }

                /// <summary>
                /// Truncates. An ImageHeight of 1000 with the 1.0 ratio gives 1000, and
                /// ReferencePatternHeight then gives 750.
                /// </summary>
                [XmlIgnore]
                public int SearchWindowHeight => (int)(parent.ImageHeight * SearchWindowHeightToImageHeightRatio);

                [XmlIgnore]
                public int ReferencePatternHeight => (int)(SearchWindowHeight * ReferencePatternHeightToSearchWindowHeightRatio);

                /// <summary>
                /// Always the full image height, NumberOfColumns wide, starting at FirstColumn.
                /// </summary>
                [XmlIgnore]
                public Rectangle RegistrationArea => new Rectangle(FirstColumn, 0, NumberOfColumns, parent.ImageHeight);

                [XmlIgnore]
                public int FirstColumn
                {
                    get
                    {
                        // Centres the NumberOfColumns band on the sensor, then shifts it left by
                        // CenterXOffset. With a width of 2048, 256 columns and an offset of 0,
                        // this gives 896.
                        var offset = (parent.ImageWidth - NumberOfColumns) / 2 - CenterXOffset;

                        // After bounding the band to fit inside the image, >> 5 << 5 rounds down
                        // to a multiple of 32. An offset of 10 gives 886, which becomes 864.
                        // Rounding down keeps the band inside the image.
                        return ((AllowDynamicCalculationOfYRegistrationZone && FirstDynamicColumn != int.MinValue) ? FirstDynamicColumn : offset).LimitValue(0, parent.ImageWidth - NumberOfColumns) >> 5 << 5;
                    }
                }
            }

            public class nqSkipMargin
            {
                private nqSystemSettingTraversingCamera.nqCameraImage.nqImageStabilization parent;

                /// <summary>
                /// Returns or sets the length of the left margin of the image that should not be tack into account as
                /// patterns in the margin are not valid. Use value -1 if margins won't be skipped.
                /// </summary>
                public int Left = 50;

                /// <summary>
                /// Returns or sets the length of the right margin of the image that should not be tack into account as
                /// patterns in the margin are not valid. Use value -1 if margins won't be skipped.
                /// </summary>
                public int Right = 50;

                /// <summary>
                /// Returns or sets the length of the top margin of the image that should not be tack into account as
                /// patterns in the margin are not valid. Use value -1 if margins won't be skipped.
                /// </summary>
                public int Top = 50;

                /// <summary>
                /// Returns or sets the length of the bottom margin of the image that should not be tack into account as
                /// patterns in the margin are not valid. Use value -1 if margins won't be skipped.
                /// </summary>
                public int Bottom = 50;
                protected internal nqSkipMargin(nqImageStabilization aParent)
                {
                    parent = aParent;
                }

            }

            public class nqSearchAreaParameters
            {
                private nqSystemSettingTraversingCamera.nqCameraImage.nqImageStabilization parent;
                public int LeftFromMidpointPx = 750;

                public int RightFromMidpointPx = 750;

                protected internal nqSearchAreaParameters(nqImageStabilization aParent)
                {
                    parent = aParent;
                }
            }
        }

        /// <summary>
        /// Stores UI viewer window parameters.
        /// </summary>
        public class nqViewWindow
        {
            public bool ViewEnabled = true;

            /// <summary>
            /// Returns or sets the initial zoom of the camera image. The zoom can range from 0-100% (0f-1f).
            /// </summary>
            public double ViewZoom = 1.0;

            /// <summary>
            /// Returns or sets the maximum frame rate of the display window view.
            /// </summary>
            public int MaxFps = 2;

            /// <summary>
            /// Returns or sets the zoom factor of the area of interest that is generated according to the defined
            /// scan area parameters. Regardless what scan area parameters have been set up, <see cref="AoiZoom"/>
            /// 
            /// is generally regarded as relative to the defined scan area parameters. This means that explicit AOI
            /// positions will not be based on the image height.
            /// </summary>
            public double AoiZoom = 1.0;

            public int ViewLocationX;

            public int ViewLocationY;

            public double ZoomCenterX = 0.5;

            public double ZoomCenterY = 0.5;

            public int ZoomLeft;

            public int ZoomTop;

            public int ZoomWidth;

            public int ZoomHeight;

            /// <summary>
            /// The ratio of view zoom to AOI zoom. ViewZoom 1.0 with AoiZoom 0.5 gives 2.0, and an
            /// AoiZoom of 0 gives an infinite or NaN double.
            /// </summary>
            [XmlIgnore]
            public double ViewVsAoiZoom => ViewZoom / AoiZoom;

            /// <summary>
            /// True exactly when ViewVsAoiZoom is below 1.
            /// </summary>
            [XmlIgnore]
            public bool CanZoomOut => AoiZoom > ViewZoom;
        }

        #endregion
    }


    
}
