/*
 * Holds the display and behaviour settings for the defect queue: colors, visible web range,
 * orientation, control lengths, timer interval, last window position, movement threshold, repeat
 * limit and placement-queue flag. Invalid input is handled in one of two ways. Null strings and
 * non-positive numbers are dropped and the previous value is kept; other values pass through
 * AuxMath.LimitValue. The two read-only lengths are read from GD.Settings on each access and are
 * excluded from XML.
 */
using System.Drawing;

using AuxiliaryFunctions;

using TubeContracts.Configuration;

namespace TubeBase
{
    public class nqSystemSettingsDefectQueue : IDefectQueueSystemSettings
    {
        /// <summary>
        /// Colors are plain strings, and their defaults mix known color names taken from
        /// Color.X.Name with comma-separated number strings. No setter checks the format.
        /// </summary>
        private string repeatColor = "181,230,255";
        private string signalColor = Color.Red.Name;
        private string defectColor = Color.Orange.Name;
        private string targetPositionColor = "36,130,219";
        private string backgroundColor = Color.White.Name;
        private string selectedColor = Color.Green.Name;
        private string directionArrowColor = "36,130,219";

        private double visibleWebLength = 8000;
        private int orientationIndex = 2;
        private int controlLengthInWebDirection = 1000;
        private int controlLengthInLateralDirection = 30;
        private int intervalInMs = 200;

        private int lastWindowPosLeft;
        private int lastWindowPosTop;
        private int fineMovementThreshold = 3;

        private int maxRepeats = 2500;
        private bool usePlacementQueue;

        /// <summary>
        /// As in every color setter here, null is ignored and the old string stays; an empty string
        /// is accepted.
        /// </summary>
        public string RepeatColor
        {
            get => repeatColor;
            set
            {
                if (value != null)
                {
                    repeatColor = value;
                }
            }
        }

        /// <summary>
        /// This property is backed by defectColor (Orange by default), while
        /// DefectColorWithinTargetDistance is backed by signalColor (Red by default), so field
        /// names and property names differ.
        /// </summary>
        public string DefectColorOutsideTargetDistance
        {
            get => defectColor;
            set
            {
                if (value != null)
                {
                    defectColor = value;
                }
            }
        }

        public string DefectColorWithinTargetDistance
        {
            get => signalColor;
            set
            {
                if (value != null)
                {
                    signalColor = value;
                }
            }
        }

        public string TargetPositionColor
        {
            get => targetPositionColor;
            set
            {
                if (value != null)
                {
                    targetPositionColor = value;
                }
            }
        }

        public string BackgroundColor
        {
            get => backgroundColor;
            set
            {
                if (value != null)
                {
                    backgroundColor = value;
                }
            }
        }

        public string SelectedColor
        {
            get => selectedColor;
            set
            {
                if (value != null)
                {
                    selectedColor = value;
                }
            }
        }

        public string DirectionArrowColor
        {
            get => directionArrowColor;
            set
            {
                if (value != null)
                {
                    directionArrowColor = value;
                }
            }
        }

        /// <summary>
        /// XmlIgnore keeps this pass-through of GD.Settings out of the serialized settings; it has
        /// no setter, and each read returns the current global value.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public double RepeatLength => GD.Settings.PhysicalRepeatHeight_mm;

        /// <summary>
        /// Zero or negative input is silently dropped, so setting -5 leaves the default 8000 in
        /// place.
        /// </summary>
        public double VisibleWebRange
        {
            get => visibleWebLength;
            set
            {
                if (value > 0)
                {
                    visibleWebLength = value;
                }
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public double CurrentCameraToTarget => GD.Settings.CurrentCameraToTarget_mm;

        public int OrientationIndex
        {
            get => orientationIndex;
            // Any input is passed to AuxMath.LimitValue with bounds 0 and 3.
            set => orientationIndex = AuxMath.LimitValue(value, 0, 3);
        }

        public int ControlLengthInWebDirection
        {
            get => controlLengthInWebDirection;
            set
            {
                if (value > 0)
                {
                    controlLengthInWebDirection = value;
                }
            }
        }

        public int ControlLengthInLateralDirection
        {
            get => controlLengthInLateralDirection;
            set
            {
                if (value > 0)
                {
                    controlLengthInLateralDirection = value;
                }
            }
        }

        public int IntervalInMs
        {
            get => intervalInMs;
            set
            {
                if (value > 0)
                {
                    intervalInMs = value;
                }
            }
        }

        /// <summary>
        /// Window coordinates are stored without any check, so negative positions are kept as
        /// given.
        /// </summary>
        public int LastWindowPosLeft
        {
            get => lastWindowPosLeft;
            set => lastWindowPosLeft = value;
        }

        public int LastWindowPosTop
        {
            get => lastWindowPosTop;
            set => lastWindowPosTop = value;
        }

        /// <summary>
        /// Non-positive input is discarded before limiting, so 0 keeps the old value instead of
        /// becoming the lower bound 1. Positive input goes through LimitValue with bounds 1 and 25.
        /// </summary>
        public int FineMovementThreshold
        {
            get => fineMovementThreshold;
            set
            {
                if (value > 0)
                {
                    fineMovementThreshold = AuxMath.LimitValue(value, 1, 25);
                }
            }
        }

        public int MaxRepeats
        {
            get => maxRepeats;
            // Unlike the other numeric setters, every input goes to LimitValue with bounds 2500
            // and 4000, and the default sits at the lower bound.
            set => maxRepeats = AuxMath.LimitValue(value, 2500, 4000);
        }

        public bool UsePlacementQueue
        {
            get => usePlacementQueue;
            set => usePlacementQueue = value;
        }
    }
}
