using System.Drawing;

namespace TubeBase
{
    /// <summary>
    /// Constants shared across the library.
    /// </summary>
    public static partial class nqConst
    {
        // Inspection-zone buffer cells: the low byte (blue) holds the lane number and image index that the inspection reads,
        // the zone kind is a bit of the green byte. Matrix and secondary zones keep the lane byte; a mask cell has lane 0,
        // so the inspection skips it.
        public static readonly Color BitMaskColorInspectionZoneMatrix = Color.FromArgb(0x00000100);
        public static readonly Color BitMaskColorInspectionZoneSecondary = Color.FromArgb(0x00000200);
        public static readonly Color BitMaskColorInspectionZoneMask = Color.FromArgb(0x00000400);

        // Names of the order, article and roll parts of a barcode or roll name (named capture groups of the QLink input expression).
        public const string KeyName_OrderID = "OrderID";
        public const string KeyName_ArticleID = "ArticleID";
        public const string KeyName_RollID = "RollID";
    }
}
