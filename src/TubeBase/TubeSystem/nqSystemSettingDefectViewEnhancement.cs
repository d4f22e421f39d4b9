namespace TubeBase
{
    /// <summary>
    /// Settings of the visual defect enhancement: rectangles drawn around small defect blobs.
    /// </summary>
    public class nqSystemSettingDefectViewEnhancement
    {
        public bool VisualDefectViewEnhancementEnabled;

        public int NumberOfBlobsToEnhancePerBlobFilter;

        public bool SuppressEnhancementInCaseOfBiggerDefects;

        public int EnhancedBlobRectangleEnlargementInPixel;

        public int EnhancedRectangleThicknessInPixel;

        public int MaximumBlobSizeForDefectViewEnhancementInPixel;
    }
}
