using System.Drawing;
using System.Linq;
using TubeContracts.Configuration;
using AuxiliaryFunctions;
using System.Xml.Serialization;
using TubeContracts.Enums;

namespace TubeBase
{
    /// <summary>
    /// Distance monitoring settings. The Debug flags and the colour and alpha views are marked
    /// XmlIgnore. The Debug flags therefore start false after every load, and only the plain fields
    /// and the interface properties are persisted.
    /// </summary>
    public class nqSystemSettingDistanceMonitoring : IDistanceMonitoringConfiguration
    {
        /// <summary>
        /// Lower bound for both pixels-per-line setters. The upper bound of 100 is written into
        /// those setters.
        /// </summary>
        public const int MinimumNumberOfPixelsPerProcessingLine = 5;

        /// <summary>
        /// Lower bound for both lines-per-measurement setters. The upper bound of 100 is written
        /// into those setters.
        /// </summary>
        public const int MinimumNumberOfProcessingLinesPerMeasurement = 1;

        /// <summary>
        /// Returns whether distance monitoring is enabled.
        /// </summary>
        [XmlIgnore]
        public bool Enabled => tsProductionLicense.IsDistanceMonitoringEnabled && !DebugDisableMeasurement;

        /// <summary>
        /// Returns the color of the fill of the distance monitoring processing areas as a solid color.
        /// </summary>
        [XmlIgnore]
        public Color ProcessingAreaColor => Color.FromName(processingAreaColorName);

        /// <summary>
        /// Returns the alpha value to be used for rendering the distance monitoring processing areas. This value
        /// is combined there with the color returned from <see cref="ProcessingAreaColor"/>.
        /// </summary>
        [XmlIgnore]
        public byte ProcessingAreaAlpha => (byte)((1.0 - (((double)processingAreaTransparency) / 100)) * 255);

        /// <summary>
        /// Returns or sets whether distance monitoring results should be hidden in the viewer overlay. This is for Debug
        /// purposes only.
        /// </summary>
        [XmlIgnore]
        public bool DebugHideResults { get; set; }

        /// <summary>
        /// Returns or sets whether distance measurement should be disabled in order to troubleshoot the gray value
        /// profile evaluation. This is for Debug purposes only.
        /// </summary>
        [XmlIgnore]
        public bool DebugDisableMeasurement { get; set; }

        /// <summary>
        /// Returns or sets whether defect inspection should be disabled in order to troubleshoot the gray value
        /// profile evaluation. This is for Debug purposes only.
        /// </summary>
        [XmlIgnore]
        public bool DebugDisableInspection { get; set; }

        /// <summary>
        /// XmlIgnore, like the other Debug flags, so this is never stored and is always false after
        /// a load.
        /// </summary>
        [XmlIgnore]
        public bool DebugShowGrayValueProfileInEditor { get; set; }

        /// <summary>
        /// The Initial defaults equal their Maximum defaults (20 and 20), so the defaults already
        /// satisfy Initial &lt;= Maximum.
        /// </summary>
        private int maximumNumberOfZonesAllowed = 8;
        private int maximumNumberOfPixelsPerProcessingLine = 20;
        private int initialNumberOfPixelsPerProcessingLine = 20;
        private int maximumNumberOfProcessingLinesPerMeasurement = 20;
        private int initialNumberOfProcessingLinesPerMeasurement = 20;
        private int edgeThreshold = 20;
        private int minimumGradientPerEdgePixel = 5;
        private GrayValueProfileEvaluationMode evaluationModeLastUsed = GrayValueProfileEvaluationMode.Average;

        // Field storing the color name of the fill of the distance monitoring processing areas as a solid color.
        private string processingAreaColorName = Color.Violet.Name;

        // Field storing the transparency value as percentage of the fill of the distance monitoring processing areas.
        private int processingAreaTransparency = 75;

        // Field storing the color channel for the protocol.
        private GrayValueProfileChannelIndex colorChannel;

        // Field storing the filter type for the protocol.
        private GrayValueProfileFilterType filterType;

        // Field storing the edge detection method for the protocol.
        private GrayValueProfilePreciseEdgeDetectionMethod edgeDetectionMethod;

        // Field storing the debug setting whether to control the automatic distance monitoring protocol entry.
        private DistanceMonitoringProtocolEntryFrequency protocolEntryFrequency;

        private int skipMeasurements;

        #region IDistanceMonitoringConfiguration Members
        public int MaximumNumberOfZonesAllowed
        {
          get => maximumNumberOfZonesAllowed;

          // LimitValue is given bounds 0 and 100, so a value of 0 zones is accepted.
          set => maximumNumberOfZonesAllowed = value.LimitValue(0, 100);
        }

        public int MaximumNumberOfPixelsPerProcessingLine
        {
            get => maximumNumberOfPixelsPerProcessingLine;

            set => maximumNumberOfPixelsPerProcessingLine = value.LimitValue(nqSystemSettingDistanceMonitoring.MinimumNumberOfPixelsPerProcessingLine, 100);
        }

        /// <summary>
        /// The upper bound is the maximum held at the moment of the set. Set
        /// MaximumNumberOfPixelsPerProcessingLine first. Lowering the maximum later does not
        /// re-limit a value already stored here.
        /// </summary>
        public int InitialNumberOfPixelsPerProcessingLine
        {
            get => initialNumberOfPixelsPerProcessingLine;

            // With the default maximum of 20, a request for 50 is bounded to 20, and a request for
            // 2 is raised to the minimum of 5.
            set => initialNumberOfPixelsPerProcessingLine = value.LimitValue(nqSystemSettingDistanceMonitoring.MinimumNumberOfPixelsPerProcessingLine, maximumNumberOfPixelsPerProcessingLine);
        }
        
        public int MaximumNumberOfProcessingLinesPerMeasurement
        {
            get => maximumNumberOfProcessingLinesPerMeasurement;

            set => maximumNumberOfProcessingLinesPerMeasurement = value.LimitValue(nqSystemSettingDistanceMonitoring.MinimumNumberOfProcessingLinesPerMeasurement, 100);
        }

        /// <summary>
        /// Same ordering rule as the pixel pair. This setter reads
        /// maximumNumberOfProcessingLinesPerMeasurement as it stands, and a later change to that
        /// maximum is not applied back here.
        /// </summary>
        public int InitialNumberOfProcessingLinesPerMeasurement
        {
            get => initialNumberOfProcessingLinesPerMeasurement;

            set => initialNumberOfProcessingLinesPerMeasurement = value.LimitValue(nqSystemSettingDistanceMonitoring.MinimumNumberOfProcessingLinesPerMeasurement, maximumNumberOfProcessingLinesPerMeasurement);
        }

        public int EdgeThreshold
        {
          get => edgeThreshold;

          // Bounds 5 to 200. The gradient setter below uses its own, narrower bounds of 1 to 20.
          set => edgeThreshold = value.LimitValue(5, 200);
        }

        public int MinimumGradientPerEdgePixel
        {
          get => minimumGradientPerEdgePixel;

          set => minimumGradientPerEdgePixel = value.LimitValue(1, 20);
        }

        public GrayValueProfileEvaluationMode EvaluationModeLastUsed
        {
          get => evaluationModeLastUsed;

          set => evaluationModeLastUsed = value;
        }

        public GrayValueProfileChannelIndex ColorChannel
        {
            get => colorChannel;

            set => colorChannel = value;
        }

        public GrayValueProfileFilterType FilterType
        {
            get => filterType;

            set => filterType = value;
        }

        public GrayValueProfilePreciseEdgeDetectionMethod EdgeDetectionMethod
        {
            get => edgeDetectionMethod;

            set => edgeDetectionMethod = value;
        }

        public string ProcessingAreaColorName
        {
            get => processingAreaColorName;

            // The name is stored as given. It is resolved only when ProcessingAreaColor calls
            // Color.FromName.
            set => processingAreaColorName = value;
        }

        public int ProcessingAreaTransparency
        {
            get => processingAreaTransparency;

            // Bounded to 0..100 so ProcessingAreaAlpha stays within a byte. 0 % gives alpha 255,
            // 100 % gives 0, and the default 75 % gives (1 - 0.75) × 255 = 63.75, truncated to 63.
            set => processingAreaTransparency = value.LimitValue(0, 100);
        }

        public DistanceMonitoringProtocolEntryFrequency ProtocolEntryFrequency
        {
            get => protocolEntryFrequency;

            set => protocolEntryFrequency = value;
        }

        public int SkipMeasurements
        {
            get => skipMeasurements;

            set => skipMeasurements = value;
        }

        #endregion
    }
}
