/*
 * Marks small defect blobs in a native image buffer by drawing rectangles around their bounds,
 * collecting up to a configured number of blobs per blob filter. Each blob is passed to
 * AddBlobBoundsAndCheckIfFurtherBoundsToBeConsidered, which stores small ones and tells the caller
 * whether to keep scanning. EnhancedRectanglesToBuffer then draws what was stored and resets the
 * collection. When suppression of bigger defects is configured, any large blob discards everything
 * collected, so nothing is drawn.
 */
namespace TubeBase
{
  using Native;
  using System.Drawing;
  using TubeSpeedAlgorithms;

  public class nqVisualDefectEnhancement
  {
    #region Private Fields

    /// <summary>
    /// Sized once at construction from the configured count; enhancedBlobCounter is the index of
    /// the last stored entry, with -1 meaning none.
    /// </summary>
    Rectangle[] blobBoundsToEnhance;
    int enhancedBlobCounter;

    #endregion

    #region Constructors and Destructors

    public nqVisualDefectEnhancement()
    {            
      this.blobBoundsToEnhance = new Rectangle[GD.SystemSettings.DefectViewEnhancementConfiguration.NumberOfBlobsToEnhancePerBlobFilter];            
      this.Reset();
    }

    #endregion

    #region Public Methods and Operators

    public void ApplyDefectViewEnhancement(int blobCount, nqBlobFilter blobFilter, ExclusiveNativeBuffer buffer)
    {
      if (!GD.SystemSettings.DefectViewEnhancementConfiguration.VisualDefectViewEnhancementEnabled)
      {
        return;
      }

      // Blob ids run from 1 to blobCount inclusive.
      for (int b = 1; b <= blobCount; ++b)
      {
        int minA;
        int minT;
        int maxA;
        int maxT;

        blobFilter.GetBlobsBounds(b, out minA, out minT, out maxA, out maxT);

        // The max bounds are inclusive, so +1 gives exclusive right and bottom edges, e.g. minA 10
        // and maxA 12 give width 3.
        Rectangle defectBlobBoundingRect = Rectangle.FromLTRB(minA, minT, maxA + 1, maxT + 1);

        if (!this.AddBlobBoundsAndCheckIfFurtherBoundsToBeConsidered(defectBlobBoundingRect))
        {
          break;
        }
      }

      this.EnhancedRectanglesToBuffer(buffer, 255);
    }


    public bool AddBlobBoundsAndCheckIfFurtherBoundsToBeConsidered(Rectangle bounds)
    {
      var c = GD.SystemSettings.DefectViewEnhancementConfiguration;
      if (!c.VisualDefectViewEnhancementEnabled)
      {
        this.Reset();

        return false;
      }

      // Storage is full: with suppression, scanning continues so that a later big blob can still
      // cancel all stored ones; without it, scanning stops.
      if (this.enhancedBlobCounter >= GD.SystemSettings.DefectViewEnhancementConfiguration.NumberOfBlobsToEnhancePerBlobFilter - 1)
      {
        if (c.SuppressEnhancementInCaseOfBiggerDefects)
        {
          if (!NeedEnhancement(bounds))
          {
            this.Reset();

            return false;
          }

          return true;
        }

        return false;
      }


      if (NeedEnhancement(bounds))
      {
        // The pre-increment moves the counter from -1 to 0 for the first stored blob.
        this.blobBoundsToEnhance[++this.enhancedBlobCounter] = bounds;
      }
      else if (c.SuppressEnhancementInCaseOfBiggerDefects)
      {
        this.Reset();

        return false;
      }

      return true;
    }

    public void EnhancedRectanglesToBuffer(ExclusiveNativeBuffer buffer, byte grayValue)
    {
      // After a Reset the counter is -1, so this draws nothing.
      for (int b = 0; b <= this.enhancedBlobCounter; ++b)
      {
        EnhancedRectangleToBuffer(this.blobBoundsToEnhance[b], buffer, grayValue);
      }

      this.Reset();
    }

    #endregion

    #region Methods

    private void Reset()
    {
      this.enhancedBlobCounter = -1;
    }

    static public void EnhancedRectangleToBuffer(Rectangle defectBlobBoundingRect, ExclusiveNativeBuffer buffer, byte grayValue)
    {
      var c = GD.SystemSettings.DefectViewEnhancementConfiguration;
      buffer.DrawRectangleCompact(defectBlobBoundingRect, c.EnhancedBlobRectangleEnlargementInPixel,
        c.EnhancedRectangleThicknessInPixel, grayValue);
    }

    static bool NeedEnhancement(Rectangle defectBlobBoundingRect)
    {
      int c = GD.SystemSettings.DefectViewEnhancementConfiguration.MaximumBlobSizeForDefectViewEnhancementInPixel;

      //Check if size of blob exceeds maximum blob size for defect view enhancement
      if ((defectBlobBoundingRect.Width <= c) || (defectBlobBoundingRect.Height <= c))
      {
        return true;
      }

      return false;
    }
    #endregion
  }
}
