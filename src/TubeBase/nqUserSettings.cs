/*
 * Holds the operator-level settings of the inspection system and derives from them the geometry
 * for stripe cameras, lanes, the registration zone, defect and target distances and the traversing
 * camera. Named profiles for color, light, defect, scan mode, sharpening, illumination and web
 * viewing live in collections passed to the constructor. Only their key names are XML-serialized,
 * and each key setter resolves the matching profile object by its upper-cased key. Setters push
 * changes out through events and through GD.Production.UpdateRepeatConfig, and several skip those
 * side effects while the ICustomDeserializable flag is set. InitAfterLoad and
 * InitAfterCameraInitialization advance an InitializationStates value, and that value decides
 * whether camera ID order, mirrored paddings and accumulated production values are recomputed when
 * a setting changes.
 */
using AuxiliaryFunctions;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Media;
using System.Xml.Serialization;
using TubeStorage.Xml;

namespace TubeBase
{
    public class nqUserSettings : ICustomDeserializable
    {
        #region constants
        /// <summary>
        /// Default key for the color, light, HR color, HR light, scan mode and web viewing key
        /// names. It is also the fallback web viewing key in the constructor and during
        /// deserialization.
        /// </summary>
        public const string ScanModeNormalSettingsKeyName = "NORMAL";
        #endregion

        /// <summary>
        /// The collections below come from the constructor and are kept out of XML. Each key setter
        /// looks its profile up in one of them, so they must be assigned before any key setter
        /// runs.
        /// </summary>
        [XmlIgnore]
        public readonly nqSystemSettings mSystemSettings;
        [XmlIgnore]
        public readonly tsStartParams mStartParams;
        [XmlIgnore]
        public readonly nqLightInspectionSettings mLRLightSettings;
        [XmlIgnore]
        public readonly nqLightInspectionSettings mHRLightSettings;
        [XmlIgnore]
        public readonly nqColorInspectionSettings mLRColorSettings;
        [XmlIgnore]
        public readonly nqColorInspectionSettings mHRColorSettings;
        [XmlIgnore]
        public readonly nqDefectInspectionSettings mLRDefectSettings;
        [XmlIgnore]
        public readonly nqHRDefectInspectionSettings mHRDefectSettings;
        [XmlIgnore]
        public readonly nqScanModeInspectionSettings mScanModeSettings;
        [XmlIgnore]
        public readonly nqSharpenVisualSettings mSharpenVisualSettings;
        [XmlIgnore]
        public readonly nqIlluminationSettings mIlluminationSettings;
        [XmlIgnore]
        public readonly nqMeasurementSettings mMeasurementSettings;
        [XmlIgnore]
        public readonly nqWebViewingSettings mWebViewingSettings;

        public string SettingsDlgCode = "N27T";

        /// <summary>
        /// Written through ICustomDeserializable.IsDeserializing. While it is true, an unknown web
        /// viewing key falls back to NORMAL, CameraResolution_mm skips re-clamping
        /// WebMovementXMax_mm, the alarm setters skip RaiseDeactivateInspectionEvent, and the zone
        /// setters skip the reference image refresh.
        /// </summary>
        bool isDeserializing;
        bool ICustomDeserializable.IsDeserializing{get{ return isDeserializing;} set { isDeserializing = value; }}

        public nqUserSettings(nqSystemSettings aSystemSettings, tsStartParams aStartParams,
            nqLightInspectionSettings aLRLightSettings, nqLightInspectionSettings aHRLightSettings, nqColorInspectionSettings aLRColorSettings, nqColorInspectionSettings aHRColorSettings, nqDefectInspectionSettings aLRDefectSettings,
            nqHRDefectInspectionSettings aHRDefectSettings, nqScanModeInspectionSettings aScanModeSettings, nqSharpenVisualSettings aSharpenVisualSettings, nqIlluminationSettings aIlluminationSettings, nqMeasurementSettings aMeasurementSettings
            , nqWebViewingSettings aWebViewingSettings
            )
        {
            // The collections are stored before the key reassignments below, because those setters
            // index into them.
            mSystemSettings = aSystemSettings;
            mStartParams = aStartParams;
            mLRLightSettings = aLRLightSettings;
            mHRLightSettings = aHRLightSettings;
            mLRColorSettings = aLRColorSettings;
            mHRColorSettings = aHRColorSettings;
            mLRDefectSettings = aLRDefectSettings;
            this.mHRDefectSettings = aHRDefectSettings;
            mScanModeSettings = aScanModeSettings;
            mSharpenVisualSettings = aSharpenVisualSettings;
            mIlluminationSettings = aIlluminationSettings;
            mMeasurementSettings = aMeasurementSettings;
            this.mWebViewingSettings = aWebViewingSettings;

            // Each key property is assigned its own field value so that its setter runs and fills
            // the matching resolved-setting field. Field initializers have already put the default
            // keys in place before this body runs. HRSecondaryDefectInspectionSettingKeyName and
            // HRMatrixDefectInspectionSettingKeyName are not reassigned here, so those two
            // settings keep their freshly constructed objects until their keys are set.
            ColorInspectionSettingKeyName = mColorInspectionSettingKeyName;
            LightInspectionSettingKeyName = mLightInspectionSettingKeyName;
            DefectInspectionSettingKeyName = mDefectInspectionSettingKeyName;
            HRColorInspectionSettingKeyName = mHRColorInspectionSettingKeyName;
            HRLightInspectionSettingKeyName = mHRLightInspectionSettingKeyName;
            HRDefectInspectionSettingKeyName = mHRDefectInspectionSettingKeyName;
            ScanModeInspectionSettingKeyName = mScanModeInspectionSettingKeyName;
            SharpenVisualSettingKeyName = mSharpenVisualSettingKeyName;
            IlluminationSettingKeyName = mIlluminationSettingKeyName;
            EagleViewIlluminationSettingKeyName = mEagleViewIlluminationSettingKeyName;
            // The web viewing key is checked here because its setter only substitutes NORMAL while
            // deserializing. At construction, an unknown stored key is replaced by NORMAL before
            // the lookup takes place.
            if (!mWebViewingSettings.ContainsKey(mWebViewingSettingKeyName))
            {
                WebViewingSettingKeyName = ScanModeNormalSettingsKeyName;
            }
            else
            {
                WebViewingSettingKeyName = mWebViewingSettingKeyName;
            }
        }

        public bool UseCoarseInspection = true; // pass2_2
        public bool UseFineInspection;

        bool useDynamicRollMap = true;
        public bool UseDynamicRollMap { get { return useDynamicRollMap; } set { useDynamicRollMap = value; } }

        public bool EdgeTolerantMode;
        public bool EnableBackgroundForegroundSeparation = true;
        public int NumberOfParallelFeedsInAlgorithms = 2;
        public int NoOfStripeBuffers = 512;
        public int NumberOfCameraDriverImageBuffersForTraversingCamera = 16;
        public int NumberOfTubeScanImageBuffersForTraversingCamera = 4;
        
        #region Stopping
        int totalRepeatCountStop = 1000;
        public int TotalRepeatCountStop { get { return totalRepeatCountStop; } set { totalRepeatCountStop = value; } }
        bool totalRepeatCountStopEnabled;
        public bool TotalRepeatCountStopEnabled { get { return totalRepeatCountStopEnabled; } set { totalRepeatCountStopEnabled = value; } }
        bool goodCountStopEnabled;
        public bool GoodCountStopEnabled { get { return goodCountStopEnabled; } set { goodCountStopEnabled = value; } }
        bool defectStopEnabled;
        public bool DefectStopEnabled { get { return defectStopEnabled; } set { defectStopEnabled = value; } }
        #endregion

        #region ShowCountInsteadOfRepeatCount
        /// <summary>
        /// Raised by each of the four counter display setters below on every assignment. This
        /// includes assignments of an unchanged value and assignments made while deserializing.
        /// </summary>
        public event Action CountModeChanged;
        bool useLabelCountInsteadOfRepeatCount;
        public bool UseLabelCountInsteadOfRepeatCount
        {
            get { return useLabelCountInsteadOfRepeatCount; }
            set
            {
                useLabelCountInsteadOfRepeatCount = value;
                if (CountModeChanged != null)
                {
                    CountModeChanged();
                }
            }
        }
        bool showLengthInsteadOfRepeatCount;
        public bool ShowLengthInsteadOfRepeatCount
        {
            get { return showLengthInsteadOfRepeatCount; }
            set
            {
                showLengthInsteadOfRepeatCount = value;
                if (CountModeChanged != null)
                {
                    CountModeChanged();
                }
            }
        }
        bool showGoodCounterInsteadOfDefectiveCounter;
        public bool ShowGoodCounterInsteadOfDefectiveCounter
        {
            get { return showGoodCounterInsteadOfDefectiveCounter; }
            set
            {
                showGoodCounterInsteadOfDefectiveCounter = value;
                if (CountModeChanged != null)
                {
                    CountModeChanged();
                }
            }
        }
        bool countLabelsAsBadWhenInspectionIsOff;
        public bool CountLabelsAsBadWhenInspectionIsOff
        {
            get { return countLabelsAsBadWhenInspectionIsOff; }
            set
            {
                countLabelsAsBadWhenInspectionIsOff = value;
                if (CountModeChanged != null)
                {
                    CountModeChanged();
                }
            }
        }
        int defectRepeatAccumulation;
        public int DefectRepeatAccumulation { get { return defectRepeatAccumulation; } set { defectRepeatAccumulation = value; } }

        public bool AskToCreateAndShowPdfReport;
        public bool UseLoginScreen;
        public int YTQCapacity = 5;
        public double YTQStartAcceptableTolerance = 25.0;
        public int YTQSwitchCount = 1;
        public double YTQMedianAcceptableTolerance = 5.0;
        public int XTQCapacity = 5;
        public double XTQStartAcceptableTolerance = 20.0;
        public int XTQSwitchCount = 2;
        public double XTQMedianAcceptableTolerance = 20.0;
        public bool GenerateDebugImages;
        /// <summary>
        /// Sixteen entries, matching CameraSerialNumberOfCameraIDMinus1, LeftPaddings and the
        /// used-pixels array created in InitAfterCameraInitialization.
        /// </summary>
        public int[] StripeOffsets = new int[16];
        public bool bDeSkew;
        public bool bWhiteBalance = true;
        public int FlashDurationIndex = 3;

        /// <summary>
        /// Not serialized here, because the value lives in the currently selected web viewing
        /// profile. Selecting another WebViewingSettingKeyName changes what this property returns.
        /// </summary>
        [XmlIgnore]
        public bool MirrorLeftRight
        {
            get { return webViewingSetting.MirrorLeftRight; }
            set
            {
                // Only a real change triggers RefreshCameraSequence, so assigning the same value
                // leaves the copy-stripe arrays untouched.
                if (webViewingSetting.MirrorLeftRight != value)
                {
                    webViewingSetting.MirrorLeftRight = value;
                    RefreshCameraSequence();
                }
            }
         }

        /// <summary>
        /// Rebuilds both the camera ID order and the left paddings for copying, but only once
        /// InitAfterCameraInitialization has completed. Before that, the Init methods build these
        /// arrays themselves. StripeWidthNumberOfUsedPixelsArray, which the mirrored padding reads,
        /// may still be null at that point.
        /// </summary>
        public void RefreshCameraSequence()
        {
            if (initializationState == InitializationStates.InitializedAfterCameraInitialization)
            {
                UpdateCameraIDSequenceForCopyStripe();
                UpdateLeftPaddingsForCopyStripe();
            }
        }
        #endregion

        #region Appearance Properties

        /// <summary>
        /// Stored in the web viewing profile like MirrorLeftRight, but its setter triggers no
        /// recomputation and no event.
        /// </summary>
        [XmlIgnore]
        public bool MirrorUpDown
        {
            get { return webViewingSetting.MirrorUpDown; }
            set
            {
                webViewingSetting.MirrorUpDown = value;
            }
        }

        public event Action RotateLiveImageChanged;
        [XmlIgnore]
        public bool RotateLiveImage
        {
            get { return webViewingSetting.RotateLiveImage; }
            set
            {
                // On a real change, RotateLiveImageChanged fires before
                // GD.Production.UpdateRepeatConfig. LeftOffsetInReferenceImage then switches
                // between zero and StripeWidthTotalNumberOfUnusedPixels.
                if (webViewingSetting.RotateLiveImage != value)
                {
                    webViewingSetting.RotateLiveImage = value;
                    if(RotateLiveImageChanged != null)
                    {
                        RotateLiveImageChanged();
                    }
                    if (GD.Production != null) GD.Production.UpdateRepeatConfig();
                }
            }
        }

        /// <summary>
        /// A direct pass-through to the selected web viewing profile, with no side effects.
        /// </summary>
        [XmlIgnore]
        public bool InvertEncoderDirection
        {
            get { return webViewingSetting.InvertEncoderDirection; }
            set
            {
                webViewingSetting.InvertEncoderDirection = value;
            }
        }
        #endregion
        #region ColorInspectionSetting

        string mColorInspectionSettingKeyName = ScanModeNormalSettingsKeyName;
        nqColorInspectionSetting colorInspectionSetting;

        public string ColorInspectionSettingKeyName
        {
            get { return mColorInspectionSettingKeyName; }
            set
            {
                mColorInspectionSettingKeyName = value;
                // The key is stored exactly as given and is only upper-cased for the lookup. For
                // example, "normal" is kept as typed while the NORMAL entry of mLRColorSettings is
                // used. The other key properties follow this pattern, with the variations noted at
                // each.
                ColorInspectionSetting = mLRColorSettings[mColorInspectionSettingKeyName.ToUpper()];
            }
        }

        /// <summary>
        /// Callers cannot assign this directly; it only changes through
        /// ColorInspectionSettingKeyName, which keeps the object and its key together.
        /// </summary>
        [XmlIgnore]
        public nqColorInspectionSetting ColorInspectionSetting
        {
            get { return colorInspectionSetting; }
            private set { colorInspectionSetting = value; }
        }

        #endregion
        #region LightInspectionSetting

        string mLightInspectionSettingKeyName = ScanModeNormalSettingsKeyName;
        nqLightInspectionSetting lightInspectionSetting;

        public string LightInspectionSettingKeyName
        {
            get { return mLightInspectionSettingKeyName; }
            set
            {
                mLightInspectionSettingKeyName = value;
                LightInspectionSetting = mLRLightSettings[mLightInspectionSettingKeyName.ToUpper()];
            }
        }

        [XmlIgnore]
        public nqLightInspectionSetting LightInspectionSetting
        {
            get { return lightInspectionSetting; }
            private set { lightInspectionSetting = value; }
        }

        #endregion
        #region DefectInspectionSetting

        /// <summary>
        /// Defect and sharpening keys default to MEDIUM, while color, light, scan mode and web
        /// viewing keys default to NORMAL.
        /// </summary>
        string mDefectInspectionSettingKeyName = "MEDIUM";
        nqDefectInspectionSetting defectInspectionSetting;

        public string DefectInspectionSettingKeyName
        {
            get { return mDefectInspectionSettingKeyName; }
            set
            {
                mDefectInspectionSettingKeyName = value;
                DefectInspectionSetting = mLRDefectSettings[mDefectInspectionSettingKeyName.ToUpper()];
            }
        }

        [XmlIgnore]
        public nqDefectInspectionSetting DefectInspectionSetting
        {
            get { return defectInspectionSetting; }
            private set { defectInspectionSetting = value; }
        }

        #endregion
        int lrDefectWindowReferenceImageOpacityInPercent = 70; // opacity of reference image when showing defects in lr-inspection-defect-window

        #region ColorInspectionSetting
        string mHRColorInspectionSettingKeyName = ScanModeNormalSettingsKeyName;
        nqColorInspectionSetting hrColorInspectionSetting;

        /// <summary>
        /// The HR keys resolve against the separate high-resolution collections, so one key name
        /// can select different objects for LR and HR inspection.
        /// </summary>
        public string HRColorInspectionSettingKeyName
        {
            get { return mHRColorInspectionSettingKeyName; }
            set
            {
                mHRColorInspectionSettingKeyName = value;
                HRColorInspectionSetting = mHRColorSettings[mHRColorInspectionSettingKeyName.ToUpper()];
            }
        }

        [XmlIgnore]
        public nqColorInspectionSetting HRColorInspectionSetting
        {
            get { return hrColorInspectionSetting; }
            private set { hrColorInspectionSetting = value; }
        }
        #endregion

        /// <summary>
        /// half edge length of a gaussian kernel for smoothing edge detection (multiplied by 2 plus 1 gives actual kernel size)
        /// </summary>
        public int HRInspectionEdgeDetectionGaussianMaskSize = 5;
        /// <summary>
        /// sigma value for the calculation of the gaussian kernel
        /// </summary>
        public float HRInspectionEdgeDetectionSigmaForGaussianKernel = 1.0f;

        /// <summary>
        /// maximum edge enhancement ( parameter for Canny edge enhancement )
        /// </summary>
        public float HRInspectionEdgeDetectionMaxHysteresisThreshold = 7.0f;
        /// <summary>
        /// minimum edge enhancement ( parameter for Canny edge enhancement ); smaller than 0 means obsolete parameter
        /// </summary>
        public float HRInspectionEdgeDetectionMinHysteresisThreshold = 7.0f;
        public bool HRInspectionEdgeDetectionPerformEdgeDilationTwice = true;  // smooth jitters in source image, diagonal lines with slight deviations are more likely to precisely match in reference image and source


        #region Light inspection settings
        string mHRLightInspectionSettingKeyName = ScanModeNormalSettingsKeyName;
        nqLightInspectionSetting hrLightInspectionSetting;
        string mHRDefectInspectionSettingKeyName = "MEDIUM";
        /// <summary>
        /// The three HR defect settings start as newly constructed objects rather than null, so
        /// they can be read before any key is resolved. The constructor replaces only the primary
        /// one.
        /// </summary>
        nqHRDefectInspectionSetting hrDefectInspectionSetting = new nqHRDefectInspectionSetting();
        string mHRSecondaryDefectInspectionSettingKeyName = "MEDIUM";
        nqHRDefectInspectionSettingSecondary hrSecondaryDefectInspectionSetting = new nqHRDefectInspectionSettingSecondary();
        string mHRMatrixDefectInspectionSettingKeyName = "MEDIUM";
        nqHRDefectInspectionSettingMatrix hrMatrixDefectInspectionSetting = new nqHRDefectInspectionSettingMatrix();

        public string HRLightInspectionSettingKeyName
        {
            get { return mHRLightInspectionSettingKeyName; }
            set
            {
                mHRLightInspectionSettingKeyName = value;
                HRLightInspectionSetting = mHRLightSettings[mHRLightInspectionSettingKeyName.ToUpper()];
            }
        }

        [XmlIgnore]
        public nqLightInspectionSetting HRLightInspectionSetting
        {
            get { return hrLightInspectionSetting; }
            private set { hrLightInspectionSetting = value; }
        }

        public string HRDefectInspectionSettingKeyName
        {
            get { return mHRDefectInspectionSettingKeyName; }
            set
            {
                mHRDefectInspectionSettingKeyName = value;
                HRDefectInspectionSetting = mHRDefectSettings[mHRDefectInspectionSettingKeyName.ToUpper()];
            }
        }

        [XmlIgnore]
        public nqHRDefectInspectionSetting HRDefectInspectionSetting
        {
            get { return hrDefectInspectionSetting; }
            private set { hrDefectInspectionSetting = value; }
        }

        public string HRSecondaryDefectInspectionSettingKeyName
        {
            get { return mHRSecondaryDefectInspectionSettingKeyName; }
            set
            {
                mHRSecondaryDefectInspectionSettingKeyName = value;
                // Secondary and matrix settings are sub-objects of an entry in the same
                // mHRDefectSettings collection. Each has its own key, so it can be taken from a
                // different entry than the primary HR defect setting.
                HRSecondaryDefectInspectionSetting = mHRDefectSettings[mHRSecondaryDefectInspectionSettingKeyName.ToUpper()].SecondarySettings;
            }
        }

        [XmlIgnore]
        public nqHRDefectInspectionSettingSecondary HRSecondaryDefectInspectionSetting
        {
            get { return hrSecondaryDefectInspectionSetting; }
            private set { hrSecondaryDefectInspectionSetting = value; }
        }

        public string HRMatrixDefectInspectionSettingKeyName
        {
            get { return mHRMatrixDefectInspectionSettingKeyName; }
            set
            {
                mHRMatrixDefectInspectionSettingKeyName = value;
                HRMatrixDefectInspectionSetting = mHRDefectSettings[mHRMatrixDefectInspectionSettingKeyName.ToUpper()].MatrixSettings;
            }
        }

        [XmlIgnore]
        public nqHRDefectInspectionSettingMatrix HRMatrixDefectInspectionSetting
        {
            get { return hrMatrixDefectInspectionSetting; }
            private set { hrMatrixDefectInspectionSetting = value; }
        }
        #endregion

        #region ScanModeInspectionSetting

        string mScanModeInspectionSettingKeyName = ScanModeNormalSettingsKeyName;
        nqScanModeInspectionSetting scanModeInspectionSetting;

        public string ScanModeInspectionSettingKeyName
        {
            get { return mScanModeInspectionSettingKeyName; }
            set
            {
                mScanModeInspectionSettingKeyName = value;
                // The resolved scan mode setting feeds the stripe geometry:
                // CameraStripeHeight_lines, the encoder stripe pulses,
                // StripeCamera_StaticStripeCorrectionFactor and, through these, the corrected
                // repeat heights. Its placement offset also enters the target and defect
                // distances.
                ScanModeInspectionSetting = mScanModeSettings[mScanModeInspectionSettingKeyName.ToUpper()];
            }
        }

        [XmlIgnore]
        public nqScanModeInspectionSetting ScanModeInspectionSetting
        {
            get { return scanModeInspectionSetting; }
            private set { scanModeInspectionSetting = value; }
        }

        #endregion
        #region SharpenVisualSetting

        string mSharpenVisualSettingKeyName = "MEDIUM";
        nqSharpenVisualSetting sharpenVisualSetting;

        public string SharpenVisualSettingKeyName
        {
            get { return mSharpenVisualSettingKeyName; }
            set
            {
                mSharpenVisualSettingKeyName = value;
                // Any spelling of DEFAULT, such as "Default", is looked up as NONE, and all other
                // keys are upper-cased. The stored key keeps the spelling it was given.
                var keyName = mSharpenVisualSettingKeyName.Equals("DEFAULT", StringComparison.InvariantCultureIgnoreCase) ? "NONE" : mSharpenVisualSettingKeyName.ToUpper();
                SharpenVisualSetting = mSharpenVisualSettings[keyName];
            }
        }

        [XmlIgnore]
        public nqSharpenVisualSetting SharpenVisualSetting
        {
            get { return sharpenVisualSetting; }
            private set { sharpenVisualSetting = value; }
        }

        #endregion
        #region IlluminationSetting

        string mIlluminationSettingKeyName = nqIlluminationSettings.DefaultSettingsName;
        nqIlluminationSetting illuminationSettingsDigitalStrobe;

        public string IlluminationSettingKeyName
        {
            get { return mIlluminationSettingKeyName; }
            set
            {
                mIlluminationSettingKeyName = value;
                IlluminationSettingsDigitalStrobe = mIlluminationSettings[mIlluminationSettingKeyName.ToUpper()];
            }
        }

        [XmlIgnore]
        public nqIlluminationSetting IlluminationSettingsDigitalStrobe
        {
            get { return illuminationSettingsDigitalStrobe; }
            private set { illuminationSettingsDigitalStrobe = value; }
        }

        string mEagleViewIlluminationSettingKeyName = nqIlluminationSettings.EagleViewSettingsName;
        nqIlluminationSetting illuminationSettingsEagleView;

        public string EagleViewIlluminationSettingKeyName
        {
            get { return mEagleViewIlluminationSettingKeyName; }
            set
            {
                mEagleViewIlluminationSettingKeyName = value;
                var keyName = mEagleViewIlluminationSettingKeyName.ToUpper();
                // An unknown key is handled by adding a new nqIlluminationSetting to the shared
                // mIlluminationSettings under the upper-cased key. Later lookups of that key, here
                // or through IlluminationSettingKeyName, then return that same object.
                if (mIlluminationSettings.ContainsKey(keyName))
                {
                    IlluminationSettingsEagleView = mIlluminationSettings[keyName];
                }
                else
                {
                    mIlluminationSettings.Add(keyName, new nqIlluminationSetting());
                    IlluminationSettingsEagleView = mIlluminationSettings[keyName];
                }
            }
        }

        [XmlIgnore]
        public nqIlluminationSetting IlluminationSettingsEagleView
        {
            get { return illuminationSettingsEagleView; }
            private set { illuminationSettingsEagleView = value; }
        }
        #endregion

        #region WebViewingSetting

        string mWebViewingSettingKeyName = ScanModeNormalSettingsKeyName;
        nqWebViewingSetting webViewingSetting;

        public string WebViewingSettingKeyName
        {
            get { return mWebViewingSettingKeyName; }
            set
            {
                // ContainsKey receives the key as given, and the substitution only happens while
                // deserializing. Outside deserialization, the key goes straight to the upper-cased
                // lookup.
                if (isDeserializing && !mWebViewingSettings.ContainsKey(value)) // when the START/WEBVIEWING setting in tubeuser.cfg is broken, then ScanModeSettings werde disregarded. Just assume Normal
                {
                    value = ScanModeNormalSettingsKeyName;
                }

                mWebViewingSettingKeyName = value;
                WebViewingSetting = mWebViewingSettings[mWebViewingSettingKeyName.ToUpper()];
            }
        }

        [XmlIgnore]
        public nqWebViewingSetting WebViewingSetting
        {
            get { return webViewingSetting; }
            private set { webViewingSetting = value; }
        }

        #endregion

        #region Color Saturation
        int colorSaturationU = 100; // initial setting is with no change
        int colorSaturationV = 130;

        public int ColorSaturationU
        {
            get { return colorSaturationU; }
            // Clamped to 0..200, so 250 is stored as 200 and -5 as 0. The same limits apply to
            // ColorSaturationV.
            set { colorSaturationU = AuxMath.LimitValue(value, 0, 200); }
        }

        public int ColorSaturationV
        {
            get { return colorSaturationV; }
            set { colorSaturationV = AuxMath.LimitValue(value, 0, 200); }
        }

        #endregion

        #region ReferenceImageViewSetting

        public int LRDefectWindowReferenceImageOpacityInPercent
        {
            get { return lrDefectWindowReferenceImageOpacityInPercent; }
            set { lrDefectWindowReferenceImageOpacityInPercent = value; }
        }

        /// <summary>
        /// Kept out of XML. Color_LRDefectWindowDefectImageMonoColor below is the serialized form;
        /// it converts to and from this value and passes null through in both directions.
        /// </summary>
        [XmlIgnore]
        public uint? LRDefectWindowDefectImageMonoColor = 0xFFFF0000; // nullable to have the same format as TubeGUIStorage

        public Color? Color_LRDefectWindowDefectImageMonoColor
        {
            get { return LRDefectWindowDefectImageMonoColor == null ? (Color?)null : AuxiliaryFunctions.Convert.Color.FromUIntToColor((uint) LRDefectWindowDefectImageMonoColor); }
            set { LRDefectWindowDefectImageMonoColor = value == null ? (uint?)null : AuxiliaryFunctions.Convert.Color.FromColorToUInt((Color)value); }
        }

        #endregion

        // StatisticsGuiTimer
        public int StatisticsGuiUpdateInterval = 50;

        // HistogramW
        public int HistogramW = 32;

        // RegistrationSampleZone
        public int RegistrationSampleZoneX; // in camera pixels
        public int RegistrationSampleZoneY; // in camera pixels



        public bool EnableRegistrationFineTuning = true;

        #region WhitebalanceAverage
        public int WhiteBalRedAverage = 240;
        public int WhiteBalGreenAverage = 240;
        public int WhiteBalBlueAverage = 240;
        #endregion

        #region Skew
        public int leftSkewPercentage = 20;
        public int rightSkewPercentage = 20;
        #endregion

        #region Number of cameras

        /// <summary>
        /// Counts every expected camera, including a traversing camera when one is expected.
        /// NumberOfStripeCamerasExpected subtracts that camera again.
        /// </summary>
        int numberOfCamerasExpected = 1;
        public int NumberOfCamerasExpected
        {
            get { return numberOfCamerasExpected; }
            set
            {
                numberOfCamerasExpected = value;
                // Only the camera ID order is rebuilt here, and only after camera initialization.
                // Before that, InitAfterLoad builds the order.
                if (initializationState == InitializationStates.InitializedAfterCameraInitialization)
                {
                    UpdateCameraIDSequenceForCopyStripe();
                }
            }
        }

        /// <summary>
        /// Adds one simulated traversing camera when the system expects none but TcGuiSimulation is
        /// set, so 2 expected becomes 3. Otherwise it returns the configured count unchanged.
        /// </summary>
        public int GetFullNumberOfCamerasExpected()
        {
            if (!mSystemSettings.TraversingCameraExpected && mStartParams.TcGuiSimulation)
            {
                return numberOfCamerasExpected + 1;
            }
            return numberOfCamerasExpected;
        }
        #endregion

        public delegate void CameraIDsSwappedEventHandler(int cameraID1, int cameraID2);
        public event CameraIDsSwappedEventHandler CameraIDsSwappedEvent;

        /// <summary>
        /// Invokes CameraIDsSwappedEvent with the two IDs if any handler is attached. Nothing in
        /// this class reorders cameras in response.
        /// </summary>
        public void RaiseCameraIDsSwappedEvent(int cameraID1, int cameraID2)
        {
            if (CameraIDsSwappedEvent != null)
            {
                CameraIDsSwappedEvent(cameraID1, cameraID2);
            }
        }

        #region CameraSerialNumbers
        // Is set in SmCameraInterface::IsTraversingCameraPresent.
        // StripeCameraIDs in  or-service and io-service
        public string[] CameraSerialNumberOfCameraIDMinus1 = Enumerable.Repeat("0000000000", 16).ToArray();
        /// <summary>
        /// Together with the simulated field below, this backs
        /// CameraSerialNumberOfTraversingCamera. Only that property reaches the XML.
        /// </summary>
        [XmlIgnore]
        public string cameraSerialNumberOfTraversingCamera = "0000000000";
        [XmlIgnore]
        private string simulatedCameraSerialNumberOfTraversingCamera = "TC00000001";
        public string CameraSerialNumberOfTraversingCamera
        {
            // Both accessors use the simulated serial when no traversing camera is expected and
            // TcGuiSimulation is set, and the real serial otherwise. The getter's condition is the
            // negation of the setter's, so a written value reads back unchanged. On
            // deserialization, the stored serial lands in whichever field the current system
            // settings select.
            get { return mSystemSettings.TraversingCameraExpected || !mStartParams.TcGuiSimulation ? cameraSerialNumberOfTraversingCamera : simulatedCameraSerialNumberOfTraversingCamera; }
            set
            {
                if (!mSystemSettings.TraversingCameraExpected && mStartParams.TcGuiSimulation)
                {
                    simulatedCameraSerialNumberOfTraversingCamera = value;
                }
                else
                {
                    cameraSerialNumberOfTraversingCamera = value;
                }
            }
        }
        #endregion
        #region LeftPaddings

        /// <summary>
        /// Sixteen paddings of 60 pixels. With a 1024-pixel stripe and the 1024 - 120 = 904 used
        /// pixels that InitAfterCameraInitialization creates by default, this leaves 60 pixels on
        /// each side of each stripe.
        /// </summary>
        public int[] LeftPaddings = Enumerable.Repeat(60, 16).ToArray();

        /// <summary>
        /// Screen scale factors set by the UI. The registration zone properties divide by them to
        /// get camera pixels and multiply by them to get screen pixels, so they must not be zero.
        /// </summary>
        [XmlIgnore]
        public float UserControlWindowScaleHeight = 1;
        [XmlIgnore]
        public float UserControlWindowScaleWidth = 1;
        [XmlIgnore]
        public int UserControlWindowWidth;

        /// <summary>
        /// Raises no event itself. It recomputes LeftPaddingsForCopyStripe, which reads
        /// StripeWidthNumberOfUsedPixelsArray when mirrored, so it belongs after camera
        /// initialization.
        /// </summary>
        public void RaiseLeftPaddingsChangedEvent()
        {
            UpdateLeftPaddingsForCopyStripe();
        }
        #endregion
        /// <summary>
        /// Null until InitAfterLoad. Afterwards it holds camera IDs 1..N in copy order, reversed
        /// when MirrorLeftRight is set.
        /// </summary>
        [XmlIgnore]
        public int[] CameraIDSequenceForCopyStripe { get; private set; }
        /// <summary>
        /// When not mirrored, this is the same array object as LeftPaddings, so later edits to
        /// LeftPaddings show through. When mirrored, it is a separate array with one entry per
        /// stripe camera.
        /// </summary>
        [XmlIgnore]
        public int[] LeftPaddingsForCopyStripe;

        #region RegistrationSampleZone Scaling
        [XmlIgnore]
        public const int RegistrationSampleZoneWidth = 64;
        [XmlIgnore]
        public const int RegistrationSampleZoneHeight = 64;
        /// <summary>
        /// Converts the UI width in millimetres to camera pixels and splits what exceeds the
        /// 64-pixel sample between the two sides, rounding up and never going below zero. For
        /// example, 20 mm at 4 px/mm and scale 1 gives 80, and (80 - 64) / 2 = 8. A UI width
        /// smaller than the sample gives 0.
        /// </summary>
        [XmlIgnore]
        public int RegistrationSampleZoneBorderWidth
        {
            get
            {
                double scaledBorderWidth = mSystemSettings.RegistrationSampleZoneUIWidth_mm * nqPresentation.RealPrimaryMonitor_X_px_mm / UserControlWindowScaleWidth - RegistrationSampleZoneWidth;
                return Math.Max(0, (int)Math.Ceiling(scaledBorderWidth / 2));
            }
        }
        [XmlIgnore]
        public int RegistrationSampleZoneBorderHeight
        {
            get
            {
                double scaledBorderHeight = mSystemSettings.RegistrationSampleZoneUIHeight_mm * nqPresentation.RealPrimaryMonitor_Y_px_mm / UserControlWindowScaleHeight - RegistrationSampleZoneHeight;
                return Math.Max(0, (int)Math.Ceiling(scaledBorderHeight / 2));
            }
        }
        /// <summary>
        /// The UIScaled variants multiply camera-pixel values by the window scale for drawing, so a
        /// border of 8 at scale 1.5 is drawn as 12.
        /// </summary>
        [XmlIgnore]
        public float RegistrationSampleZoneBorderWidthUIScaled { get { return RegistrationSampleZoneBorderWidth * UserControlWindowScaleWidth; } }
        [XmlIgnore]
        public float RegistrationSampleZoneBorderHeightUIScaled { get { return RegistrationSampleZoneBorderHeight * UserControlWindowScaleHeight; } }
        /// <summary>
        /// Treats RegistrationSampleZoneX as the left edge of the 64-pixel sample, so the whole
        /// zone, border included, starts one border earlier: with X = 300 and a border of 8 it
        /// starts at 292.
        /// </summary>
        [XmlIgnore]
        public int RegistrationZoneLeftInCameraPixel { get { return RegistrationSampleZoneX - RegistrationSampleZoneBorderWidth; } }
        [XmlIgnore]
        public int RegistrationZoneTopInCameraPixel { get { return RegistrationSampleZoneY - RegistrationSampleZoneBorderHeight; } }
        [XmlIgnore]
        public float RegistrationZoneLeftInScreenPixel { get { return RegistrationZoneLeftInCameraPixel * UserControlWindowScaleWidth; } }
        [XmlIgnore]
        public float RegistrationZoneTopInScreenPixel { get { return RegistrationZoneTopInCameraPixel * UserControlWindowScaleHeight; } }
        [XmlIgnore]
        public float RegistrationSampleZoneWidthUIScaled { get { return RegistrationSampleZoneWidth * UserControlWindowScaleWidth; } }
        [XmlIgnore]
        public float RegistrationSampleZoneHeightUIScaled { get { return RegistrationSampleZoneHeight * UserControlWindowScaleHeight; } }
        /// <summary>
        /// The sample plus a border on each side: 64 + 2 × 8 = 80.
        /// </summary>
        [XmlIgnore]
        public int RegistrationSampleZoneOnScreenWidth { get { return RegistrationSampleZoneWidth + 2 * RegistrationSampleZoneBorderWidth; } }
        [XmlIgnore]
        public int RegistrationSampleZoneOnScreenHeight { get { return RegistrationSampleZoneHeight + 2 * RegistrationSampleZoneBorderHeight; } }
        [XmlIgnore]
        public float RegistrationSampleZoneOnScreenWidthUIScaled { get { return RegistrationSampleZoneOnScreenWidth * UserControlWindowScaleWidth; } }
        [XmlIgnore]
        public float RegistrationSampleZoneOnScreenHeightUIScaled { get { return RegistrationSampleZoneOnScreenHeight * UserControlWindowScaleHeight; } }
        #endregion
        /// <summary>
        /// Centres a histogram of width HistogramW inside the sample. With the default 32, it
        /// starts 16 pixels right of RegistrationSampleZoneX. Integer division drops the half pixel
        /// for odd widths.
        /// </summary>
        [XmlIgnore]
        public int HistogramX { get { return RegistrationSampleZoneX + (RegistrationSampleZoneWidth - HistogramW) / 2; } }

        #region Stripe Width

        /// <summary>
        /// Set from outside once the cameras are known. InitAfterCameraInitialization uses it to
        /// build the default used-pixels array, so it must be set before that call.
        /// </summary>
        [XmlIgnore]
        public int StripeWidthPerCamera;
        /// <summary>
        /// When a traversing camera is expected, one of the NumberOfCamerasExpected cameras is not
        /// a stripe camera, so 3 expected gives 2 stripe cameras.
        /// </summary>
        [XmlIgnore]
        public int NumberOfStripeCamerasExpected { get { return mSystemSettings.TraversingCameraExpected ? NumberOfCamerasExpected - 1 : NumberOfCamerasExpected; } }
        [XmlIgnore]
        public double StripeWidthPerCamera_mm { get { return StripeWidthPerCamera * stripeCamera_cameraResolution_mm; } }
        /// <summary>
        /// Raw width across all stripe cameras before paddings are removed, for example 2 × 1024 =
        /// 2048 pixels.
        /// </summary>
        [XmlIgnore]
        public int StripeWidthTotal { get { return NumberOfStripeCamerasExpected * StripeWidthPerCamera; } }
        [XmlIgnore]
        public int CameraSensorHeightOfStripeCameras; // Is overwritten with the real camera sensor height in function SelectCameraControlFile() during the init.

        int stripeWidthTotalNumberOfUsedPixels;
        [XmlIgnore]
        public int StripeWidthTotalNumberOfUsedPixels
        {
            get { return stripeWidthTotalNumberOfUsedPixels; }
            // Only UpdateStripeWidthTotalNumberOfUsedPixels assigns this.
            // GD.Production.UpdateRepeatConfig runs only when the sum actually changes.
            private set
            {
                if (stripeWidthTotalNumberOfUsedPixels != value)
                {
                    stripeWidthTotalNumberOfUsedPixels = value;
                    if (GD.Production != null) GD.Production.UpdateRepeatConfig();
                }
            }
        }
        /// <summary>
        /// Raw total minus used total, for example 2048 - 1808 = 240. It is recomputed together
        /// with the used total.
        /// </summary>
        [XmlIgnore]
        public int StripeWidthTotalNumberOfUnusedPixels { get; private set; }

        [XmlIgnore]
        public int MasterCameraStripeOffset { get { return 0; } }
        /// <summary>
        /// With rotation, the reference image is offset by all unused pixels (240 in the example
        /// above). Without rotation, it starts at 0.
        /// </summary>
        [XmlIgnore]
        public int LeftOffsetInReferenceImage { get { return RotateLiveImage ? StripeWidthTotalNumberOfUnusedPixels : 0; } }
        /// <summary>
        /// Stripe height in encoder pulses, rounded to the nearest pulse. For example, 12.5 mm at
        /// an encoder resolution of 0.0625 mm gives 200 pulses.
        /// </summary>
        [XmlIgnore]
        protected int StripeCamera_EncoderStripeHeight_pulses { get { return (int)Math.Round(CameraPhysicalStripeHeight_mm / mSystemSettings.StripeCamera_EncoderResolution_mm); } }
        /// <summary>
        /// Adds the scan mode's pulse offset, so a 10-pulse offset turns 200 into 210.
        /// </summary>
        [XmlIgnore]
        public int StripeCamera_EncoderStripeHeightWithOffset_pulses { get { return StripeCamera_EncoderStripeHeight_pulses + ScanModeInspectionSetting.StripeCamera_EncoderStripeOffset_pulses; } }

        /// <summary>
        /// One minus the offset share of the stripe, divided by the scan mode's compensation
        /// factor. For example, (1 - 10 / 200) / 1.0 = 0.95. Every corrected line count in this
        /// class is multiplied by this factor.
        /// </summary>
        [XmlIgnore]
        public double StripeCamera_StaticStripeCorrectionFactor
        {
            // depends on the CameraPhysicalStripeHeight_mm, which depends on ScanModeInspectionSetting
            // depends on StripeCamera_EncoderStripeHeight_pulses, which depends on CameraPhysicalStripeHeight_mm, which depends on ScanModeInspectionSetting
            get { return (1 - (double)ScanModeInspectionSetting.StripeCamera_EncoderStripeOffset_pulses / StripeCamera_EncoderStripeHeight_pulses) / ScanModeInspectionSetting.HeightCompensationFactor; }
        }

        // depends on ScanModeInspectionSetting through StripeCamera_EncoderStripeHeightWithOffset_pulses
        [XmlIgnore]
        public double StripeCamera_EncoderStripeHeightWithOffset_mm_per_stripe => StripeCamera_EncoderStripeHeightWithOffset_pulses * mSystemSettings.StripeCamera_EncoderResolution_mm;
        // always 40 due to the fact that camera shutter is synchronized with webspeed. This is the gross stripe height without considering correction factor.
        [XmlIgnore]
        public double StripeCamera_EncoderStripeHeightWithOffset_lines => StripeCamera_EncoderStripeHeightWithOffset_pulses * mSystemSettings.StripeCamera_EncoderResolution_mm / stripeCamera_cameraResolution_mm;
        // Is set from ScanModeInspectionSetting settings of in tube-jobstart.cfg START/SCANMODE/NORMAL
        [XmlIgnore]
        public int CameraStripeHeight_lines => (int)Math.Round(ScanModeInspectionSetting.PhysicalStripeHeight_mm / stripeCamera_cameraResolution_mm) >> 1 << 1;

        /// <summary>
        /// CameraStripeHeight_lines above rounds to the nearest line and then clears the lowest bit
        /// to force an even count. For example, 12.8 mm at 0.3125 mm is 40.96, which rounds to 41
        /// and becomes 40. This property turns the count back into millimetres: 40 × 0.3125 = 12.5.
        /// </summary>
        [XmlIgnore]
        public double CameraPhysicalStripeHeight_mm => CameraStripeHeight_lines * stripeCamera_cameraResolution_mm;
        /// <summary>
        /// Truncated, so a 500 mm maximum at 0.3125 mm gives 1600 lines.
        /// </summary>
        [XmlIgnore]
        public int MaxCameraRepeatHeight_lines => (int)(mSystemSettings.MaxPhysicalRepeatHeight_mm / stripeCamera_cameraResolution_mm);

        // depends on ScanModeInspectionSetting through StripeCamera_StaticStripeCorrectionFactor
        [XmlIgnore]
        public int CameraRepeatHeightCorrected_lines_simple => (int)Math.Round(PhysicalRepeatHeight_mm / stripeCamera_cameraResolution_mm * StripeCamera_StaticStripeCorrectionFactor);

        /// <summary>
        /// Stripe-camera systems scale PhysicalRepeatHeight_mm by the correction factor: 62 /
        /// 0.3125 = 198.4, and × 0.95 = 188.48, which rounds to 188. Systems with a traversing
        /// camera use the label repeat height derived from the cylinder instead.
        /// </summary>
        [XmlIgnore]
        public int CameraRepeatHeightCorrected_lines => mSystemSettings.TraversingCameraExpected ? (int)Math.Round(TraversingCamera_CorrectedLabelRepeatHeight_linesDouble) : (int)Math.Round(PhysicalRepeatHeight_mm / stripeCamera_cameraResolution_mm * StripeCamera_StaticStripeCorrectionFactor);
        /// <summary>
        /// Divides the running average repeat height from GD.Production by ImagesPerLane and rounds
        /// halves away from zero. GD.Production must exist when this is read.
        /// </summary>
        [XmlIgnore]
        public long ImageHeight_lines => (long)Math.Round(GD.Production.DynRepeatHeight.AverageValue / ImagesPerLane, MidpointRounding.AwayFromZero);

        nqCylinderSetting _currentCylinderSetting;
        [XmlIgnore]
        public nqCylinderSetting CurrentCylinderSetting
        {
            // Resolved lazily from TraversingCameraSelectedCylinderName on first read. If the
            // lookup yields null, the field stays null and the lookup is repeated on every read.
            get { return _currentCylinderSetting ?? (_currentCylinderSetting = mSystemSettings.CylinderSettings.ElementFromName(TraversingCameraSelectedCylinderName)); /* warn set null to update or init. */ }
            protected internal set { _currentCylinderSetting = value; }
        }

        /// <summary>
        /// Describes the ratio between the static label repeat height measured in stripe lines and the physical camera sensor height. 
        /// A stripe consists of three camera lines. Because of the readout cycle of the camera, there is a small time that the 
        /// camera does not record. This time value is static, see camera specification. Due to the fact, that the cilinder can rotate
        /// very fast ( web speed * 2 ), it can happen, that one feature ( for example the registration marker is hit twice because the 
        /// camera has still picture from the old feature and now the new feature passe the camera FOV. One solution in activeExposure 
        /// mode ( happens only on high web speed = RPS > MaxRepeatStartSpeed) was to trigger the camera just not from the 
        /// EncoderHeight input, but add a fixed amount of encoder ticks. But the actual cilinder height is usually variable or aspect 
        /// ratio changes. So the encoder height can not be adjusted. The solution was to add an offset line by line on its real 
        /// occurrence. Stripe_lines_Corrected=Stripe_lines_baseHeight-(offsetNumberOfLines+defectiveNumberOfLines)
        /// </summary>
        [XmlIgnore]
        public double CameraRepeatHeightCorrectedVsCameraStripeHeightRatio => (double)CameraRepeatHeightCorrected_lines / CameraStripeHeight_lines;
        /// <summary>
        /// Used width of the reference image in millimetres, for example 1808 × 0.3125 = 565 mm.
        /// </summary>
        [XmlIgnore]
        public double ReferenceImageWidth_mm => StripeWidthTotalNumberOfUsedPixels * stripeCamera_cameraResolution_mm;
        #endregion

        /// <summary>
        /// Used pixels per stripe camera. It has no initializer, so it is null unless loaded, until
        /// InitAfterCameraInitialization creates it. Only the first NumberOfStripeCamerasExpected
        /// entries count toward the used total.
        /// </summary>
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        public int[] StripeWidthNumberOfUsedPixelsArray;

        public int CameraIntersectionExclusionRegionRadius = 0;


        #region LaneSetting
        int imagesPerLane = 1;
        int numberOfLanes = 1;
        /// <summary>
        /// Twenty-one lanes are preallocated. Lane 0 starts at 0 with width 1023 and is enabled;
        /// the other 20 start disabled at position 1023 with width 0. The field is volatile, so a
        /// new array assigned through Lanes is seen by readers on other threads without a lock.
        /// </summary>
        volatile LANEstruc[] _lanes = Enumerable.Range(0, 21).Select(i => new { i, firstLane = i == 0 }).Select(a => new LANEstruc { left_pos = a.firstLane ? (short)0 : (short)1023, width = a.firstLane ? (short)1023 : (short)0, enabled = a.firstLane }).ToArray();

        /// <summary>
        /// A deferred Select over the array that was current when CreateILanes ran. Each
        /// enumeration reads the enabled flags at that moment, but a later assignment to Lanes is
        /// only seen after CreateILanes runs again.
        /// </summary>
        volatile IEnumerable<bool> _ilanes;

        /// <summary>
        /// Checks indices 0..19 of Lanes. With the default lanes, the result is [0].
        /// </summary>
        [XmlIgnore]
        public int[] ActiveLanes => Enumerable.Range(0, 20).Where(i => Lanes[i].enabled).ToArray();

        /// <summary>
        /// A change refreshes the repeat configuration in GD.Production. ImageHeight_lines also
        /// divides by this value.
        /// </summary>
        public int ImagesPerLane
        {
            get { return imagesPerLane; }
            set
            {
                if (imagesPerLane != value)
                {
                    imagesPerLane = value;
                    if (GD.Production != null) GD.Production.UpdateRepeatConfig();
                }
            }
        }
        public event Action LanePositionsChanged;
        public void RaiseLanePositionsChangedEvent()
        {
            if (LanePositionsChanged != null)
            {
                LanePositionsChanged();
            }
        }
        public event Action NumberOfLanesChanged;
        public int NumberOfLanes
        {
            get { return numberOfLanes; }
            set
            {
                // This setter raises LanePositionsChanged, then NumberOfLanesChanged, then
                // refreshes the repeat configuration. It does so on every assignment, including an
                // unchanged value and assignments during deserialization.
                numberOfLanes = value;
                RaiseLanePositionsChangedEvent();
                if (NumberOfLanesChanged != null)
                {
                    NumberOfLanesChanged();
                }
                if (GD.Production != null) GD.Production.UpdateRepeatConfig();
            }
        }
        public LANEstruc[] Lanes
        {
            get { return _lanes; }
            set
            {
                // Replaces the whole array and rebuilds ILanes. Editing an entry of the existing
                // array does not pass through this setter.
                _lanes = value;
                CreateILanes();
            }
        }

        private void CreateILanes()
        {
            _ilanes = Lanes.Select(lane => lane.enabled);
        }

        [XmlIgnore]
        public IEnumerable<bool> ILanes
        {
            get
            {
                // Built on first read when Lanes was never assigned through its setter, as with
                // the default array.
                if (_ilanes == null)
                {
                    CreateILanes();
                }
                return _ilanes;
            }
        }


        /** 
         * Setting the UserSettings.Lanes property alone will not apply the settings!
         * Use both TUBUser.GetDeepLanesCopy and TUBUser.Lanes.
         */
        public LANEstruc[] GetDeepLanesCopy()
        {
            // Always returns 21 entries. When Lanes is shorter, the remaining entries stay as new
            // LANEstruc() entries; when it is longer, Array.CopyTo throws an ArgumentException.
            var newLanes = Enumerable.Range(0, 21).Select(i => new LANEstruc()).ToArray();
            Lanes.CopyTo(newLanes, 0);
            return newLanes;
        }
        /// <summary>
        /// The defaults match the span of the default lane 0, from 0 to 1023.
        /// </summary>
        public int LeftLaneBoundary = 0;
        public int RightLaneBoundary = 1023;
        #endregion

        #region Camera/Height/Positioning
        /// <summary>
        /// Stripe-camera resolution in millimetres per line or pixel. Almost every _lines, _px and
        /// _mm conversion in this class multiplies or divides by it.
        /// </summary>
        double stripeCamera_cameraResolution_mm = 0.3125;
        public double CameraResolution_mm
        {
            get { return stripeCamera_cameraResolution_mm; }
            set
            {
                // Clamped to 0.05..10, so the conversions that divide by the resolution never
                // divide by zero.
                stripeCamera_cameraResolution_mm = AuxiliaryFunctions.AuxMath.LimitValue(value, 0.05, 10.0);
                // Reassigning WebMovementXMax_mm to itself reads the millimetre value at the new
                // resolution and writes it back. This keeps the pixel count (40 px stays 40 px,
                // which is now 20.0 mm at 0.5 mm) and re-clamps it to WebMovementLimit_mm at the
                // new resolution. The step is skipped while deserializing; InitAfterLoad repeats
                // the check afterwards.
                if (!isDeserializing) WebMovementXMax_mm = WebMovementXMax_mm;
                // Accumulated production values are reset only after full camera initialization.
                // The repeat configuration is refreshed whenever GD.Production exists.
                if (initializationState == InitializationStates.InitializedAfterCameraInitialization)
                {
                    GD.Production.ResetAccumulatedValues();
                }
                if (GD.Production != null) GD.Production.UpdateRepeatConfig();
            }
        }
        double physicalRepeatHeight_mm = 62.0;
        public double PhysicalRepeatHeight_mm
        {
            get { return physicalRepeatHeight_mm; }
            set
            {
                // Clamped to at least 2 mm and at most the system's MaxPhysicalRepeatHeight_mm, so
                // mSystemSettings must already be set.
                physicalRepeatHeight_mm = AuxiliaryFunctions.AuxMath.LimitValue(value, 2, mSystemSettings.MaxPhysicalRepeatHeight_mm);
                if (initializationState == InitializationStates.InitializedAfterCameraInitialization)
                {
                    GD.Production.ResetAccumulatedValues();
                }
                if (GD.Production != null) GD.Production.UpdateRepeatConfig();
            }
        }
        /// <summary>
        /// Truncated: 62 / 0.3125 = 198.4 gives 198. Unlike CameraRepeatHeightCorrected_lines, no
        /// correction factor is applied.
        /// </summary>
        public int PhysicalRepeatHeight_px => (int)(PhysicalRepeatHeight_mm / stripeCamera_cameraResolution_mm);
        /// <summary>
        /// Converts a repeat count to metres using the uncorrected repeat height, so 500 repeats of
        /// 62 mm give 31 m.
        /// </summary>
        public double RepeatCountToRepeatLength(int repeatCount)
        {
            return (physicalRepeatHeight_mm / 1000) * repeatCount;
        }
        /// <summary>
        /// Added to PhysicalRepeatHeight_mm to form the distance between traversing camera images
        /// when no cylinder setting is selected.
        /// </summary>
        public double LengthOffset_mm
        {
            get;
            set;
        }

        [XmlIgnore]
        public double WebMovementXMax_mm
        {
            // Rounded to 0.1 mm: 40 px × 0.3125 = 12.5 mm.
            get { return Math.Round(WebMovementXMax * CameraResolution_mm, 1); }
            set
            {
                // Truncates to whole pixels and clamps to the range from 0 to WebMovementLimit_mm
                // expressed in pixels. For example, 13 mm at 0.3125 is 41.6, which is stored as
                // 41.
                WebMovementXMax = AuxMath.LimitValue((int)(value / CameraResolution_mm), 0, (int)(mSystemSettings.WebMovementLimit_mm / CameraResolution_mm));
            }
        }
        public int WebMovementXMax = 40; // in Pixel

        int resumeAfterStart_mm = 100; // should be about 20 mm due to web creasing.
        public int ResumeAfterStart_mm
        {
            get { return resumeAfterStart_mm; }
            set { resumeAfterStart_mm = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, 2000); }
        }

        int holdBeforeStop_mm; // should be about 20 mm due to web creasing. In mm
        public int HoldBeforeStop_mm
        {
            get { return holdBeforeStop_mm; }
            set { holdBeforeStop_mm = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, 2000); }
        }
        long cameraToDefect_mm = 1000; // in mm
        public long CameraToDefect_mm
        {
            get { return cameraToDefect_mm; }
            set
            {
                // The lower bound is twice the corrected repeat height in millimetres, truncated:
                // 2 × 188 × 0.3125 = 117.5 gives 117, so smaller distances are raised to 117.
                cameraToDefect_mm = AuxiliaryFunctions.AuxMath.LimitValue(value,
                    (long)(2 * CameraRepeatHeightCorrected_lines * stripeCamera_cameraResolution_mm), long.MaxValue);
            }
        }
        /// <summary>
        /// Clamped to 0..500 by the setter. DecelTime_s below is clamped to 1..30.
        /// </summary>
        long maxSpeed_mpmin = 240; // default for Tube
        public long MaxSpeed_mpmin
        {
            get { return maxSpeed_mpmin; }
            set
            {
                maxSpeed_mpmin = AuxiliaryFunctions.AuxMath.LimitValue(value, 0, 500);
            }
        }
        long decelTime_s = 4;
        public long DecelTime_s
        {
            get { return decelTime_s; }
            set
            {
                decelTime_s = AuxiliaryFunctions.AuxMath.LimitValue(value, 1, 30);
            }
        }

        long cameraToTarget_mm = 4000; // in mm
        public long CameraToTarget_mm
        {
            get { return cameraToTarget_mm; }
            set
            {
                // Uses the same lower bound as CameraToDefect_mm: two corrected repeat heights in
                // millimetres.
                cameraToTarget_mm = AuxiliaryFunctions.AuxMath.LimitValue(value,
                    (long)(2 * CameraRepeatHeightCorrected_lines * stripeCamera_cameraResolution_mm), long.MaxValue);
            }
        }
        /// <summary>
        /// Adds the placement offset of the currently resolved scan mode setting.
        /// </summary>
        public long CurrentCameraToTarget_mm => cameraToTarget_mm + scanModeInspectionSetting.PlacementOffset_mm;

        bool defectSignalControl = true;
        public bool UseDefectSignalControl
        {
            get { return defectSignalControl; }
            set { defectSignalControl = value; }
        }
        bool rewinderControl;
        public bool UseRewinderControl
        {
            get { return rewinderControl; }
            set { rewinderControl = value; }
        }

        /// <summary>
        /// Both distances are first converted to lines, rounding up. 1000 mm and 4000 mm at 0.3125
        /// give 3200 and 12800. The placement offset is then applied in one of two ways.
        /// </summary>
        public long CurrentCameraToDefect_lines
        {
            get
            {
                long cameraToDefect_lines;
                var cameraToDefect_px = (long)Math.Ceiling(CameraToDefect_mm / stripeCamera_cameraResolution_mm);
                var cameraToTarget_px = (long)Math.Ceiling(CameraToTarget_mm / stripeCamera_cameraResolution_mm);
                if (UseRewinderControl)
                {
                    // With a rewinder, the defect distance is scaled by the same ratio as the
                    // target distance. With a 100 mm placement offset the target becomes 13120
                    // lines, so the defect is 3200 × 13120 / 12800 = 3280 using integer division.
                    cameraToDefect_lines = (cameraToDefect_px * CurrentCameraToTarget_lines) / cameraToTarget_px;
                }
                else
                {
                    // Without a rewinder, the placement offset in lines is added outright: 3200 +
                    // 320 = 3520.
                    cameraToDefect_lines = cameraToDefect_px +
                            (long)Math.Ceiling(scanModeInspectionSetting.PlacementOffset_mm / stripeCamera_cameraResolution_mm);
                }
                return cameraToDefect_lines;
            }
        }
        /// <summary>
        /// Passes GD.Settings.CurrentCameraToDefect_lines, rather than this instance's property, to
        /// the repeat calculation.
        /// </summary>
        [XmlIgnore]
        public double CurrentCameraToDefectRepeatIndex => GetCurrentCameraToOffsetRepeat(GD.Settings.CurrentCameraToDefect_lines);
        /// <summary>
        /// Rounds the target distance and the placement offset up separately before adding: 12800 +
        /// 320 = 13120.
        /// </summary>
        [XmlIgnore]
        public long CurrentCameraToTarget_lines => (long)Math.Ceiling(CameraToTarget_mm / stripeCamera_cameraResolution_mm) + (long)Math.Ceiling(scanModeInspectionSetting.PlacementOffset_mm / stripeCamera_cameraResolution_mm);
        [XmlIgnore]
        public double CurrentCameraToTargetRepeatIndex => GetCurrentCameraToOffsetRepeat(GD.Settings.CurrentCameraToTarget_lines);
        /// <summary>
        /// Adds the repeats already counted in the active roll history to the number of repeats
        /// that fit into the lines not yet processed plus the offset. For example, with counter
        /// 100, accumulated 50000, processed 49800, offset 3200 and average height 188: 100 + 3400
        /// / 188 ≈ 118.09.
        /// </summary>
        public double GetCurrentCameraToOffsetRepeat(long offset_lines)
        {
            // Hint: Mustered / labeled defects in the statistic window does not match with the repeat number in the defect message box --> engineering stile is more accurate.
            double firstCameraRepeatHeightCorrected_lines = GD.Production.DynRepeatHeight.AverageValue;
            // Reads the first entry of the statistic's accumulated lines.
            long accumulatedLines = GD.Statistic.AccumulatedLines[0];
            int rollHistoryRepeatCounterTotal = GD.Production.ActiveRollDefectHistory.RepeatCounterTotal;
            long processedLines = GD.Statistic.ProcessedLines;
            return rollHistoryRepeatCounterTotal + ((accumulatedLines - processedLines + offset_lines) / firstCameraRepeatHeightCorrected_lines);
        }
        /// <summary>
        /// Rounded up to whole repeats: 100 mm / 0.3125 = 320 lines, and 320 / 188 ≈ 1.70 gives 2
        /// repeats.
        /// </summary>
        public long ResumeAfterStart_repeats =>
            (long)Math.Ceiling((double)ResumeAfterStart_mm / stripeCamera_cameraResolution_mm / CameraRepeatHeightCorrected_lines);
        public long HoldBeforeStop_repeats =>
            (long)Math.Ceiling((double)HoldBeforeStop_mm / stripeCamera_cameraResolution_mm / CameraRepeatHeightCorrected_lines);
        /// <summary>
        /// Whole repeats converted back to lines, so the hold distance is rounded up to a repeat
        /// boundary. A 100 mm hold gives 2 × 188 = 376 lines, and the default of 0 gives 0.
        /// </summary>
        public long HoldBeforeStop_lines => HoldBeforeStop_repeats * CameraRepeatHeightCorrected_lines;
        #endregion

        #region Issue 25854
        bool activateCheckboxOutputSignals = true;
        public bool ActivateCheckboxOutputSignals
        {
            get { return activateCheckboxOutputSignals; }
            set { activateCheckboxOutputSignals = value; }
        }
        
        int defectSignalDuration_stripes = 8; // do not cut off marking! f message
        public int DefectSignalDuration_stripes
        {
            get { return defectSignalDuration_stripes; }
            // Clamped to 1..50 stripes.
            set { defectSignalDuration_stripes = AuxiliaryFunctions.AuxMath.LimitValue(value, 1, 50); }
        }

        bool useDefectSignalAlarm;
        public bool UseDefectSignalForAlarm
        {
            get { return useDefectSignalAlarm; }
            set
            {
                // Outside deserialization, raises the deactivate-inspection event with false
                // before storing the value, even when the value is unchanged.
                if (!isDeserializing) GD.SystemProvider.RaiseDeactivateInspectionEvent(false);
                useDefectSignalAlarm = value;
            }
        }

        int int_alarmSignalDuration_ms = 5000;
        public int int_AlarmSignalDuration_ms
        {
            get { return int_alarmSignalDuration_ms; }
            set
            {
                // Raises the same event as UseDefectSignalForAlarm. The seconds property below
                // writes through this setter, so it raises the event too.
                if (!isDeserializing) GD.SystemProvider.RaiseDeactivateInspectionEvent(false);
                int_alarmSignalDuration_ms = value;
            }

        }

        [XmlIgnore]
        public int int_AlarmSignalDuration_s
        {
            // Truncates, so 5500 ms reads as 5 s. The setter raises values below 1 to 1 s, so 0
            // becomes 1000 ms.
            get { return int_AlarmSignalDuration_ms / 1000; }
            set { int_AlarmSignalDuration_ms = Math.Max(1, value) * 1000; }
        }

        /// <summary>
        /// Null tells consumers the alarm is off. Otherwise it gives the stored milliseconds, 5000
        /// by default.
        /// </summary>
        [XmlIgnore]
        public int? AlarmSignalDuration_ms
        {
            // mapping used at or-service and io-service
            get { return useDefectSignalAlarm ? int_AlarmSignalDuration_ms : (int?)null; }
        }

        long defectsAfterGlowTime = 2000;
        public long DefectsAfterGlowTime
        {
            get { return defectsAfterGlowTime; }
            // Clamped to 0..10000 ms.
            set { defectsAfterGlowTime = AuxMath.LimitValue(value, 0, 10000); }
        }
        [XmlIgnore]
        public double DefectsAfterGlowTimeInS
        {
            get { return DefectsAfterGlowTime / 1000.0; }
            // 2.5 s becomes 2500 ms. Negative inputs become 0, and the DefectsAfterGlowTime setter
            // caps the result at 10000.
            set { DefectsAfterGlowTime = (long)AuxMath.LimitValue(value * 1000, 0, long.MaxValue); }
        }

        public bool FreezeLiveViewDuringDefectsAfterGlowTime { get; set; }

        public bool ManualDefectConfirmation { get; set; }
        #endregion

        #region DefectBlinking
        public int DefectBlinkingOnTime = 250;
        public int DefectBlinkingOffTime = 250;
        #endregion

        #region InspectionZones
        /// <summary>
        /// Raised by the exclusion and secondary zone setters and by SetZones, but not by
        /// MatrixInspectionZones.
        /// </summary>
        public event Action NeedReferenceImageViewRefresh;
        List<nqShape> exclusionRegions;
        /// <summary> null means not yet created </summary>
        public List<nqShape> ExclusionRegions
        {
            get { return exclusionRegions; }
            set
            {
                exclusionRegions = value;
                // Outside deserialization, assigning this list asks the reference image view to
                // refresh; SecondaryInspectionZones behaves the same way.
                if (!isDeserializing) RaiseNeedReferenceImageViewRefreshEvent();
            }
        }
        List<nqShape> secondaryInspectionZones;
        /// <summary> null means not yet created </summary>
        public List<nqShape> SecondaryInspectionZones
        {
            get { return secondaryInspectionZones; }
            set
            {
                secondaryInspectionZones = value;
                if (!isDeserializing) RaiseNeedReferenceImageViewRefreshEvent();
            }
        }
        List<nqShape> matrixInspectionZones;
        /// <summary> null means not yet created </summary>
        public List<nqShape> MatrixInspectionZones
        {
            get { return matrixInspectionZones; }
            set
            {
                matrixInspectionZones = value;
            }
        }
        /// <summary>
        /// Writes the fields directly, so at most one refresh is raised for all three lists. Any
        /// argument left out resets its list to null.
        /// </summary>
        public void SetZones(List<nqShape> maskZones = null, List<nqShape> secondaryZones = null, List<nqShape> matrixZones = null)
        {
            exclusionRegions = maskZones;
            secondaryInspectionZones = secondaryZones;
            matrixInspectionZones = matrixZones;
            if (!isDeserializing) RaiseNeedReferenceImageViewRefreshEvent();
        }

        #endregion

        public bool DisableXSynchronisation;
        public bool DisableYSynchronisation;

        #region TraversingCamera

        /// <summary>
        /// This setting will decide on the user interface, which cylinder type is selected.
        /// </summary>
        string _traversingCameraSelectedCylinderName;
        /// <summary>
        /// This is the string, which must match to one of the CylinderSettings.xml file nqCylinderSetting.IdentifierShort
        /// </summary>
        public string TraversingCameraSelectedCylinderName
        {
            get
            {
                return _traversingCameraSelectedCylinderName;
            }
            set
            {
                _traversingCameraSelectedCylinderName = value;
                // The cylinder setting is looked up only when system settings exist. A null result
                // is stored as is, and the CurrentCylinderSetting getter then retries the lookup.
                if (mSystemSettings != null)
                {
                    CurrentCylinderSetting = mSystemSettings.CylinderSettings.ElementFromName(_traversingCameraSelectedCylinderName);
                }
            }
        }
        #endregion

        #region Functions

        /// <summary>
        /// Starts as Uninitialized. It moves through the two Init methods and gates the
        /// recomputations in RefreshCameraSequence, NumberOfCamerasExpected, CameraResolution_mm
        /// and PhysicalRepeatHeight_mm.
        /// </summary>
        InitializationStates initializationState = InitializationStates.Uninitialized;
        public enum InitializationStates { Uninitialized, InitializingAfterLoad, InitializedAfterLoad, InitializingAfterCameraInitialization, InitializedAfterCameraInitialization };
        /// <summary>
        /// Re-clamps the web movement limit against the loaded resolution and builds the first
        /// camera ID order. It leaves StripeWidthNumberOfUsedPixelsArray and the paddings to camera
        /// initialization.
        /// </summary>
        public void InitAfterLoad()
        {
            initializationState = InitializationStates.InitializingAfterLoad;
            WebMovementXMax_mm = WebMovementXMax_mm; // check the limits
            UpdateCameraIDSequenceForCopyStripe();
            initializationState = InitializationStates.InitializedAfterLoad;
        }

        /// <summary>
        /// The state stays at InitializingAfterCameraInitialization while the paddings are
        /// computed, so setters called in between do not trigger the fully initialized
        /// recomputations.
        /// </summary>
        public void InitAfterCameraInitialization()
        {
            initializationState = InitializationStates.InitializingAfterCameraInitialization;
            if (StripeWidthNumberOfUsedPixelsArray == null)
            {
                // When nothing was loaded, each camera uses its stripe width minus 120 pixels, so
                // 1024 gives 904 used pixels. The event then computes the totals and the paddings.
                StripeWidthNumberOfUsedPixelsArray = Enumerable.Repeat(StripeWidthPerCamera - 120, 16).ToArray();
                RaiseStripeWidthNumberOfUsedPixelsArrayChangedEvent();
            }
            UpdateLeftPaddingsForCopyStripe();
            initializationState = InitializationStates.InitializedAfterCameraInitialization;
            // Run after the state change as well. When the array was loaded rather than created,
            // this is the first time the used and unused totals are computed.
            UpdateStripeWidthTotalNumberOfUsedPixels();
        }

        public void RaiseNeedReferenceImageViewRefreshEvent()
        {
            if (NeedReferenceImageViewRefresh != null)
            {
                NeedReferenceImageViewRefresh();
            }
        }

        /// <summary>
        /// Recomputes the used and unused totals, then the left paddings for copying. Call it after
        /// changing entries of StripeWidthNumberOfUsedPixelsArray.
        /// </summary>
        public void RaiseStripeWidthNumberOfUsedPixelsArrayChangedEvent()
        {
            UpdateStripeWidthTotalNumberOfUsedPixels();
            StripeWidthNumberOfUsedPixelsArrayChanged();
        }

        void UpdateStripeWidthTotalNumberOfUsedPixels()
        {
            // Sums only the stripe cameras' entries: 2 cameras with 904 each give 1808, and 2048 -
            // 1808 leaves 240 unused. Take stops at the array's end when the count exceeds 16.
            StripeWidthTotalNumberOfUsedPixels = StripeWidthNumberOfUsedPixelsArray.Take(NumberOfStripeCamerasExpected).Sum();
            StripeWidthTotalNumberOfUnusedPixels = StripeWidthTotal - StripeWidthTotalNumberOfUsedPixels;
        }

        void StripeWidthNumberOfUsedPixelsArrayChanged()
        {
            UpdateLeftPaddingsForCopyStripe();
        }
        void UpdateCameraIDSequenceForCopyStripe()
        {
            // With 3 stripe cameras this yields 1, 2, 3, or 3, 2, 1 when mirrored. If the count is
            // -1, Enumerable.Range throws an ArgumentOutOfRangeException.
            IEnumerable<int> sequence = Enumerable.Range(1, NumberOfStripeCamerasExpected);
            if (MirrorLeftRight)
            {
                sequence = sequence.Reverse();
            }
            CameraIDSequenceForCopyStripe = sequence.ToArray();
        }

        void UpdateLeftPaddingsForCopyStripe()
        {
            // Mirrored, the padding is measured from the other side of each stripe: width 1024,
            // padding 50 and 900 used pixels give 1024 - 50 - 900 = 74. This path needs
            // StripeWidthNumberOfUsedPixelsArray and at least NumberOfStripeCamerasExpected
            // entries in LeftPaddings.
            LeftPaddingsForCopyStripe = !MirrorLeftRight ? LeftPaddings : Enumerable.Range(0, NumberOfStripeCamerasExpected).Select(i => StripeWidthPerCamera - LeftPaddings[i] - StripeWidthNumberOfUsedPixelsArray[i]).ToArray();
        }
        #endregion

        #region TraversingCamera
        /// <summary>
        /// (1 &lt;&lt; 14) - 1 = 16383 encoder impulses.
        /// </summary>
        [XmlIgnore]
        public readonly int TraversingCamera_MaxDistanceBetweenImages_EncoderImpulses = ((1 << 14) - 1); // maximum period of Direct Acq Sign-Wave, before used for the trav cam
        [XmlIgnore]
        public double TraversingCamera_MaxDistanceBetweenImages_mm => TraversingCamera_MaxDistanceBetweenImages_EncoderImpulses * mSystemSettings.TraversingCamera_EncoderResolution_mm;
        /// <summary>
        /// Divides by the fixed 0.05 and scales by 1.1. At an encoder resolution of 0.05 mm, 16383
        /// impulses are 819.15 mm, which gives 16383 × 1.1 = 18021 lines after truncation.
        /// </summary>
        [XmlIgnore]
        public int TraversingCamera_MaxDistanceBetweenImages_StripeCameraLines => (int)(TraversingCamera_MaxDistanceBetweenImages_mm / 0.05 * 1.1);
        [XmlIgnore]
        public double TraversingCamera_DistanceBetweenImages_mm
        {
            get
            {
                // Uses the selected cylinder's real length, for example 620 mm. Without a
                // cylinder, it falls back to one repeat plus LengthOffset_mm, which is 62 mm with
                // a zero offset.
                double distanceBetweenImages_mm = CurrentCylinderSetting == null ? PhysicalRepeatHeight_mm + LengthOffset_mm : CurrentCylinderSetting.RealLength_mm;
                // Every read also records the distance in last_DistanceBetweenImages_mm.
                last_DistanceBetweenImages_mm = distanceBetweenImages_mm;
                return distanceBetweenImages_mm;
            }
        }
        /// <summary>
        /// At an encoder resolution of 0.05 mm, a 620 mm cylinder is 12400 impulses.
        /// </summary>
        [XmlIgnore]
        public int TraversingCamera_DistanceBetweenImages_EncoderImpulses => (int)Math.Round(TraversingCamera_DistanceBetweenImages_mm / mSystemSettings.TraversingCamera_EncoderResolution_mm);
        [XmlIgnore]
        public double TraversingCamera_DistanceBetweenImages_StripeCameraLinesDouble => TraversingCamera_DistanceBetweenImages_mm / stripeCamera_cameraResolution_mm;
        [XmlIgnore]
        public int TraversingCamera_DistanceBetweenImages_StripeCameraLinesRounded => (int)Math.Round(TraversingCamera_DistanceBetweenImages_StripeCameraLinesDouble);
        [XmlIgnore]
        public double TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLinesDouble => TraversingCamera_DistanceBetweenImages_mm / stripeCamera_cameraResolution_mm * StripeCamera_StaticStripeCorrectionFactor;
        [XmlIgnore]
        public int TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLinesRounded => (int)Math.Round(TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLinesDouble);
        /// <summary>
        /// (1 &lt;&lt; 13) - 1 = 8191, so 12400 impulses is not full-resolution mode, while a 310
        /// mm cylinder at 6200 impulses would be.
        /// </summary>
        [XmlIgnore]
        public bool TraversingCamera_IsHardwareFullResolutionMode => TraversingCamera_DistanceBetweenImages_EncoderImpulses <= (1 << 13) - 1;
        /// <summary>
        /// Rounds the cylinder length to whole labels: 620 / 62 = 10. The result is clamped to at
        /// least 1 and at most TraversingCamera_MaxNumberOfLabelsOnCylinder.
        /// </summary>
        [XmlIgnore]
        public int TraversingCamera_NumberOfLabelsOnCylinder => AuxMath.LimitValue((int)Math.Round(TraversingCamera_DistanceBetweenImages_mm / PhysicalRepeatHeight_mm), 1, TraversingCamera_MaxNumberOfLabelsOnCylinder);
        /// <summary>
        /// Divides by CameraRepeatHeightCorrected_lines_simple, which always uses the stripe-camera
        /// formula. CameraRepeatHeightCorrected_lines on traversing systems depends on the label
        /// count, which depends on this value, so using it here would recurse. Example: 18021 / 188
        /// = 95.
        /// </summary>
        [XmlIgnore]
        public int TraversingCamera_MaxNumberOfLabelsOnCylinder => TraversingCamera_MaxDistanceBetweenImages_StripeCameraLines / CameraRepeatHeightCorrected_lines_simple;
        /// <summary>
        /// Cylinder length shared out among the labels: 620 / 10 = 62 mm, and 62 / 0.3125 = 198.4
        /// lines for the line variants.
        /// </summary>
        [XmlIgnore]
        public double TraversingCamera_LabelRepeatHeight_mm => TraversingCamera_DistanceBetweenImages_mm / TraversingCamera_NumberOfLabelsOnCylinder;
        [XmlIgnore]
        public double TraversingCamera_LabelRepeatHeight_linesDouble => TraversingCamera_DistanceBetweenImages_mm / TraversingCamera_NumberOfLabelsOnCylinder / stripeCamera_cameraResolution_mm;
        [XmlIgnore]
        public int TraversingCamera_LabelRepeatHeight_linesInt => (int)Math.Round(TraversingCamera_LabelRepeatHeight_linesDouble);

        /// <summary>
        /// Applies the stripe correction factor: 198.4 × 0.95 = 188.48, which
        /// CameraRepeatHeightCorrected_lines rounds to 188 on traversing-camera systems.
        /// </summary>
        [XmlIgnore]
        public double TraversingCamera_CorrectedLabelRepeatHeight_linesDouble => TraversingCamera_LabelRepeatHeight_linesDouble * StripeCamera_StaticStripeCorrectionFactor;
        [XmlIgnore]
        public int TraversingCamera_CorrectedLabelRepeatHeight_linesInt => (int)Math.Round(TraversingCamera_CorrectedLabelRepeatHeight_linesDouble);

        double last_DistanceBetweenImages_mm;
        public int TraversingCameraCameraMasterGainFactor = 50; // 50 is best for the application to label each cylinder at least once
        /// <summary>
        /// Defines, if the label is too large for the camera image, looking from the center. 
        /// <value>false</value>
        /// [----------------------:----------------------] Camera frame (width = 256)
        ///            [-------------------------:------------------------------------------]  Rasterized label with registration markers at center of label
        /// 
        /// If there is a overlap off a marker to left and right image border. Register the offsece, which would be the center of the label.
        /// TraversingCameraImagePositionCenterX is (the center of the label - the center of the camera frame)
        /// </summary>
        public int TraversingCameraImagePositionCenterX = 0; // pixels 
        #endregion
    }
}
