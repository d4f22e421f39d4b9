/*
 * Keeps the zone-processing settings: zone colors, overlay transparency, pen sizes, default zone
 * type, and two nested settings objects for automatic matrix detection and the magic wand tool.
 * Each color is serialized as a string. XmlIgnore properties turn that string into a
 * System.Drawing.Color through ResolveColorFromName, and turn a Color back into a string through
 * ColorToName; WPF variants copy the channels. A color string can be a known name, a "#"-prefixed
 * hex string, or brace-wrapped integers separated by semicolons. In both nested classes the
 * threshold setter limits against bound fields of the same instance, so the bounds must be set
 * before the threshold to take effect.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Media;
using System.Xml.Serialization;
using AuxiliaryFunctions;
using AuxiliaryFunctions.Convert;
using TubeBase.Converter;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using Color = System.Drawing.Color;

namespace TubeBase
{
  
    public class nqSystemSettingZoneProcessing : IZoneProcessingSystemSettings
    {        
        private bool multipleZoneProcessingEnabled = false;


        private string matrixColorName = Color.Cyan.Name;
        private string maskColorName = Color.Yellow.Name;
        private string secondaryZoneColorName = Color.Magenta.Name;
        /// <summary>
        /// A brace string with four parts is read by ResolveColorFromName as A;R;G;B, so the first
        /// number here is alpha.
        /// </summary>
        private string allZonesSelectedColorName = "{127;0;0;127}"; //semi transparent dark blue
        private int minimumRectangleBasedShapeSizeInPixel = 5;
        private int pixelMapOverlayTransparencyPercentage = 50;
        private bool showColoredDefectBlobsAfterSelectionOfRollmapDefect = false;

        private int minimumPenSize = 1;
        private int maximumPenSize = 160;
        private int penSize = 40;
        private string defaultZoneTypeSelected = "Mask";

        /// <summary>
        /// Builds the list of allowed value strings: "0", then the odd pixel counts 3, 5, …, 99,
        /// each converted to millimetres by the stripe-camera converter and formatted with the
        /// given format. That gives 50 entries.
        /// </summary>
        public static List<string> GetPossibleMorphValues(string format = "0.00")
        {
            List<string> AllowedValues = new List<string>();

            AllowedValues.Add("0");
            // A step of 2 from 3 yields only odd counts, and the bound stops the loop after 99.
            for (int aPixel = 3; aPixel  < 100; aPixel += 2)
            {
                // double.ToString(format) formats with the current culture, so the decimal
                // separator depends on it; the default "0.00" gives two decimals.
                AllowedValues.Add(Converter.Converter<Converter.StripeCameraPixelToMillimeterConverter, int, double>.Instance.Convert(aPixel).ToString(format));
            }            
            return AllowedValues;
        }

        /// <summary>
        /// True => enable multiple zone  processing or false => disable multiple zone  processing
        /// </summary>
        public bool MultipleZoneProcessingEnabled
        {
            get => multipleZoneProcessingEnabled;
            set => multipleZoneProcessingEnabled = value;
        }

        /// <summary>
        /// Name of matrix color as defined via Color.FromName()
        /// </summary>  
        public string MatrixColorName
        {
            get => matrixColorName;
            set => matrixColorName = value;
        }

        /// <summary>
        /// Nothing is stored here: reads and writes go through the name string, so a Color set here
        /// is kept as its known name or as a "{A;R;G;B}" string.
        /// </summary>
        [XmlIgnore]
        public Color MatrixColor
        {
            get => ResolveColorFromName(matrixColorName);
            set => matrixColorName = ColorToName(value);
        }


        [XmlIgnore]
        public System.Windows.Media.Color MatrixColorWpf
        {
            get
            {
                var aColor = MatrixColor;
                // Copies all four channels, including alpha, into a WPF color.
                return System.Windows.Media.Color.FromArgb(aColor.A, aColor.R, aColor.G, aColor.B);
            }
        }

        /// <summary>
        /// Name of mask color as defined via Color.FromName()
        /// </summary>  
        public string MaskColorName
        {
            get => maskColorName;
            set => maskColorName = value;
        }
      
        [XmlIgnore]
        public Color MaskColor
        {
            get => ResolveColorFromName(maskColorName);
            set => maskColorName = ColorToName(value);
        }

        [XmlIgnore]
        public System.Windows.Media.Color MaskColorWpf
        {
            get
            {
                var aColor = MaskColor;
                return System.Windows.Media.Color.FromArgb(aColor.A, aColor.R, aColor.G, aColor.B);
            }
        }

      

      /// <summary>
      /// Name of secondary zone color as defined via Color.FromName()
      /// </summary>
      public string SecondaryZoneColorName
      {
          get => secondaryZoneColorName;
          set => secondaryZoneColorName = value;
      }
      
      [XmlIgnore]
      public Color SecondaryZoneColor     
      {
          get => ResolveColorFromName(secondaryZoneColorName);
          set => secondaryZoneColorName = ColorToName(value);
      }

    
        /// <summary>
        /// Name of color for allZones selected as defined via Color.FromName()
        /// </summary>
        public string AllZonesSelectedColorName
        {
            get => allZonesSelectedColorName;
            set => allZonesSelectedColorName = value;
        }
      
        [XmlIgnore]
        public Color AllZonesSelectedColor  
        {
            get =>ResolveColorFromName(allZonesSelectedColorName);
            set => allZonesSelectedColorName = ColorToName(value);
        }

        private static string ColorToName(Color color)
        {
            // A known color keeps its name; any other becomes a brace string. For example,
            // Color.FromArgb(127,0,0,127) becomes "{127;0;0;127}", which ResolveColorFromName
            // reads back through its four-part branch.
            return color.IsNamedColor ? color.Name : $"{{{color.A};{color.R};{color.G};{color.B}}}";
        }

        private Color ResolveColorFromName(string colorName)
        {
            // A null name throws here, because StartsWith is called on it, even though the name
            // setters accept null.
            if (colorName.StartsWith("{"))
            {
                colorName = colorName.TrimStart(new[] {'{'});
                colorName = colorName.TrimEnd(new[] {'}'});
                // After the braces are trimmed, the string is split on ';'. One part is read as a
                // packed ARGB integer, three parts as opaque R,G,B, and four parts as A,R,G,B.
                // Int32.Parse throws on non-numeric parts, and Color.FromArgb throws on channel
                // values outside 0..255.
                string[] colorStrings = colorName.Split(';');
                if (colorStrings.GetLength(0) == 1)
                {
                    return Color.FromArgb(Int32.Parse(colorStrings[0]));
                }
                if (colorStrings.GetLength(0) == 3)
                {
                    return Color.FromArgb(Int32.Parse(colorStrings[0]), Int32.Parse(colorStrings[1]), Int32.Parse(colorStrings[2]));
                }
                if (colorStrings.GetLength(0) == 4)
                {
                    return Color.FromArgb(Int32.Parse(colorStrings[0]), Int32.Parse(colorStrings[1]), Int32.Parse(colorStrings[2]), Int32.Parse(colorStrings[3]));
                }
            }
            else if (colorName.StartsWith("#"))
            {
                // The leading "#" is removed and the remaining text goes to GdiColorFromHexString.
                return AuxiliaryFunctions.Convert.Color.GdiColorFromHexString(colorName.Substring(1, colorName.Length-1));
            }           
            // Plain names arrive here, and so do brace strings with any part count other than 1, 3
            // or 4, already stripped of their braces.
            return Color.FromName(colorName);
        }

        [XmlIgnore]
        public System.Windows.Media.Color SecondaryZoneColorWpf
        {
            get
            {
                var aColor = SecondaryZoneColor;
                return System.Windows.Media.Color.FromArgb(aColor.A, aColor.R, aColor.G, aColor.B);
            }
        }


        /// <summary>
        /// Size in pixel
        /// </summary>
        public int MinimumRectangleBasedShapeSizeInPixel
        {
            get => minimumRectangleBasedShapeSizeInPixel;
            // The value is stored unchecked, so zero or negative sizes are kept.
            set => minimumRectangleBasedShapeSizeInPixel = value;
        }

        public int PixelMapOverlayTransparencyPercentage
        {
            get => pixelMapOverlayTransparencyPercentage;
            set => pixelMapOverlayTransparencyPercentage = value;
        }

        public Byte PixelMapOverlayTransparency
        {
            // The percentage is scaled to 0..255 and limited before the byte cast, which
            // truncates. For example, 50 gives 127.5 and then 127, while 150 gives 382.5, which is
            // limited to 255.
            get => (Byte)(pixelMapOverlayTransparencyPercentage * 255 / 100.0).LimitValue(0,255);
        }

        public bool ShowBlobsInZoneColorsAfterSelectionOfRollmapDefect
        {
            get => showColoredDefectBlobsAfterSelectionOfRollmapDefect;
            set => showColoredDefectBlobsAfterSelectionOfRollmapDefect = value;
        }


        /// <summary>
        /// The pen-size bounds and PenSize are stored independently; no setter keeps PenSize
        /// between MinimumPenSize and MaximumPenSize.
        /// </summary>
        public int MinimumPenSize
        {
            get => minimumPenSize;
            set => minimumPenSize = value;
        }

        public int MaximumPenSize
        {
            get => maximumPenSize;
            set => maximumPenSize = value;
        }

        public int PenSize
        {
            get => penSize;
            set => penSize = value;
        }

        /// <summary>
        /// The default "Mask" is a plain string, not a ZoneType value, so any text is accepted.
        /// </summary>
        public string DefaultZoneTypeSelected
        {
            get => defaultZoneTypeSelected;
            set => defaultZoneTypeSelected = value;
        }

        /// <summary>
        /// Both nested settings objects are public fields created together with this object, so
        /// every reader shares the same instances.
        /// </summary>
        public nqSystemSettingZoneProcessingAutoMatrixDetection AutoMatrixDetectionSettings =
            new nqSystemSettingZoneProcessingAutoMatrixDetection();

        public nqSystemSettingZoneProcessingMagicWandTool MagicWandToolSettings =
            new nqSystemSettingZoneProcessingMagicWandTool();
    }

    /// <summary>
    /// Settings for automatic matrix detection. The gray-value threshold is limited by the minimum
    /// and maximum fields of this instance, which default to 10 and 240.
    /// </summary>
    public class nqSystemSettingZoneProcessingAutoMatrixDetection : IZoneProcessingAutoMatrixDetectionSystemSettings
    {
        #region Setter and Getter

        private int labelExtractionBlobMinimumSize = 50;
        private bool labelExtractionBlobExclusionCriterionWidthOrHeight = false;
        private bool enabled = true;
        private double continuousLineQualityPercentage = 0.8;
        private int minimumLabelWidthInMillimeter = 50;

        private int labelTopShiftInPixel = 0;
        private bool labelTopCorrectionEnabled = true;
        private  bool labelTopCorrectionOnEachUnchangedNewReferenceImage = false;
        private bool disableLabelTopCorrectionAfterLaneBoundaryChanged = true;

        private bool contourProcessing = false;
        private bool laneDetectionEnabled = true;
        private Byte thresholdAsGrayValue = 20;
        private int contourNeighbourhoodDetectionMaximumDistanceInPixel = 10;

        private Byte minimumMatrixDetectionThresholdInGrayValues = 10;
        private Byte maximumMatrixDetectionThresholdInGrayValues = 240;

        private int expansionSizeInPixel = 3;
        private int fillingHoleSizeInPixel = 3;

        private ZoneType zoneType = ZoneType.Matrix;

        public int LabelExtractionBlobMinimumSize
        {
            get => labelExtractionBlobMinimumSize;
            set => labelExtractionBlobMinimumSize = value;
        }

        public bool LabelExtractionBlobExclusionCriterionWidthOrHeight
        {
            get => labelExtractionBlobExclusionCriterionWidthOrHeight;
            set => labelExtractionBlobExclusionCriterionWidthOrHeight = value;
        }

        public bool Enabled
        {
            get => enabled;
            set => enabled = value;
        }

        public double ContinuousLineQualityPercentage
        {
            get => continuousLineQualityPercentage;
            set => continuousLineQualityPercentage = value;
        }

        public int MinimumLabelWidthInMillimeter
        {
            get => minimumLabelWidthInMillimeter;
            set => minimumLabelWidthInMillimeter = value;
        }

        [XmlIgnore]
        public int MinimumLabelWidthInPixel => (int)(minimumLabelWidthInMillimeter / GD.Settings.CameraResolution_mm);

        public int LabelTopShiftInPixel
        {
            get => labelTopShiftInPixel;
            set => labelTopShiftInPixel = value;
        }

        /// <summary>
        /// Fixed at 0, with neither a setter nor a backing field, so this value cannot be
        /// configured.
        /// </summary>
        public int LabelTopCorrectionMinimumVerticalShiftInPixel => 0;

        public bool LabelTopCorrectionEnabled
        {
            get => labelTopCorrectionEnabled;
            set => labelTopCorrectionEnabled = value;
        }

        public bool LabelTopCorrectionOnEachUnchangedNewReferenceImage
        {
            get => labelTopCorrectionOnEachUnchangedNewReferenceImage;
            set => labelTopCorrectionOnEachUnchangedNewReferenceImage = value;
        }

        public bool DisableLabelTopCorrectionAfterLaneBoundaryChanged
        {
            get => disableLabelTopCorrectionAfterLaneBoundaryChanged;
            set => disableLabelTopCorrectionAfterLaneBoundaryChanged = value;
        }

        public bool LaneDetectionEnabled
        {
            get => laneDetectionEnabled;
            set => laneDetectionEnabled = value;
        }
    
        public Byte ThresholdAsGrayValue
        {
            get => thresholdAsGrayValue;
            // The limit uses the bound fields as they are at the moment of setting; changing the
            // bounds later does not re-limit a threshold already stored.
            set => thresholdAsGrayValue = value.LimitValue(minimumMatrixDetectionThresholdInGrayValues, maximumMatrixDetectionThresholdInGrayValues);
        }

        public int ContourNeighbourhoodDetectionMaximumDistanceInPixel
        {
            get => contourNeighbourhoodDetectionMaximumDistanceInPixel;
            set => contourNeighbourhoodDetectionMaximumDistanceInPixel = value;
        }

        public Byte MinimumMatrixDetectionThresholdInGrayValues
        {
            get => minimumMatrixDetectionThresholdInGrayValues;
            set => minimumMatrixDetectionThresholdInGrayValues = value;
        }

        public Byte MaximumMatrixDetectionThresholdInGrayValues
        {
            get => maximumMatrixDetectionThresholdInGrayValues;
            set => maximumMatrixDetectionThresholdInGrayValues = value;
        }

        public int ExpansionSizeInPixel
        {
            get => expansionSizeInPixel;
            // Negative sizes down to -99 are allowed here, while FillingHoleSizeInPixel stops at
            // 0.
            set => expansionSizeInPixel = value.LimitValue(-99,99);
        }

        public int FillingHoleSizeInPixel
        {
            get => fillingHoleSizeInPixel;
            set => fillingHoleSizeInPixel = value.LimitValue(0,99);
        }

        public bool ContourProcessing
        {
            get => contourProcessing;
            set => contourProcessing = value;
        }

        public ZoneType ZoneType
        {
            get => zoneType;
            set => zoneType = value;
        }
        #endregion
    }

    /// <summary>
    /// Threshold settings for the magic wand tool, handled like the auto-matrix ones. The bounds
    /// default to the full byte range, so the threshold is effectively unrestricted until they are
    /// narrowed.
    /// </summary>
    public class nqSystemSettingZoneProcessingMagicWandTool

    {
        #region Setter and Getter       
        
        private Byte thresholdAsGrayValue = 20;
        private Byte minimumThresholdInGrayValues = 0; //Magic wand provides no minimum limit on purpose
        private Byte maximumThresholdInGrayValues = 255; 

        private int expansionSizeInPixel = 0;
        private int fillingHoleSizeInPixel = 0;

        public Byte ThresholdAsGrayValue
        {
            get => thresholdAsGrayValue;
            // Limits against this instance's own bound fields, which are distinct from the
            // auto-matrix bounds.
            set => thresholdAsGrayValue = value.LimitValue(minimumThresholdInGrayValues, maximumThresholdInGrayValues);
        }

        public Byte MinimumThresholdInGrayValues
        {
            get => minimumThresholdInGrayValues;
            set => minimumThresholdInGrayValues = value;
        }

        public Byte MaximumThresholdInGrayValues
        {
            get => maximumThresholdInGrayValues;
            set => maximumThresholdInGrayValues = value;
        }

        public int ExpansionSizeInPixel
        {
            get => expansionSizeInPixel;
            // Both sizes default to 0 here, whereas automatic matrix detection defaults to 3.
            set => expansionSizeInPixel = value.LimitValue(-99,99);
        }

        public int FillingHoleSizeInPixel
        {
            get => fillingHoleSizeInPixel;
            // Limited to 0..99, so a negative hole size never reaches the tool.
            set => fillingHoleSizeInPixel = value.LimitValue(0,99);
        }               
        #endregion
    }
}
