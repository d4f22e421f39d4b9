/*
 * Holds one traversing camera calibration point: a stepper position in steps, an image x position
 * with an x offset, and a y position. The y offset is not stored per point; it is read from and
 * written to the global calibration settings, so every instance sees the same value. Copy and
 * CopyFromOther transfer the four stored values, HasEqualValues compares contents, and Equals
 * stays reference identity.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace TubeBase
{
  public class nqTraversingCameraCalibrationPosition : INotifyPropertyChanged
  {
    private int xPosition;
    private int yPosition;
    private int xOffset;

    public event PropertyChangedEventHandler PropertyChanged;

    public int XPosition
    {
      get
      {
        return this.xPosition;
      }
      set
      {
        if (this.xPosition != value)
        {
          this.xPosition = value;
        }
      }
    }

    public int YPosition
    {
      get
      {
        return this.yPosition;
      }
      set
      {
        if (this.yPosition != value)
        {
          this.yPosition = value;
        }
      }
    }

    public int XOffset
    {
      get
      {
        return this.xOffset;
      }
      set
      {
        if (this.xOffset != value)
        {
          this.xOffset = value;
        }
      }
    }

    /// <summary>
    /// Excluded from XML because the value lives in GD.SystemSettings, and changing it through one
    /// position changes it for all of them.
    /// </summary>
    [XmlIgnore]
    public int YOffset
    {
      get
      {
        return GD.SystemSettings.TraversingCameraCalibrationSettings.YOffset;
      }
      set
      {
        if (GD.SystemSettings.TraversingCameraCalibrationSettings.YOffset != value)
        {
          GD.SystemSettings.TraversingCameraCalibrationSettings.YOffset = value;
        }
      }
    }

    [Browsable(false)]
    public int CorrectedXPosition
    {
      get
      {
        // Image position with the offset applied, e.g. XPosition 400 and XOffset -12 give 388.
        return this.xPosition + this.XOffset;
      }
    }

    [Browsable(false)]
    public int XTraverse_steps { get; set; }

    [XmlIgnore]
    [Browsable(false)]
    public bool IsEmpty
    {
      get
      {
        // The shared YOffset is not part of this check.
        return this.XTraverse_steps == 0 && this.XPosition == 0 && this.YPosition == 0 && this.XOffset == 0;
      }
    }

    public void CopyFromOther(nqTraversingCameraCalibrationPosition other)
    {
      this.XTraverse_steps = other.XTraverse_steps;
      this.XPosition = other.XPosition;
      this.YPosition = other.YPosition;
      this.XOffset = other.XOffset;
    }

    public bool HasEqualValues(nqTraversingCameraCalibrationPosition other)
    {
      if (other == null)
      {
        return false;
      }

      // Unlike IsEmpty and CopyFromOther, this also compares YOffset, which both sides read from
      // the same global setting.
      return this.XTraverse_steps == other.XTraverse_steps
        && this.xPosition == other.xPosition
        && this.yPosition == other.yPosition
        && this.xOffset == other.xOffset
        && this.YOffset == other.YOffset;
    }

    public nqTraversingCameraCalibrationPosition Copy()
    {
      nqTraversingCameraCalibrationPosition copy = new nqTraversingCameraCalibrationPosition();
      copy.CopyFromOther(this);
      return copy;
    }

    public override bool Equals(object obj)
    {
      nqTraversingCameraCalibrationPosition other = obj as nqTraversingCameraCalibrationPosition;

      if (other == null)
      {
        return false;
      }

      // Equality is identity, so two positions with equal values still count as different in lists
      // and lookups; HasEqualValues compares contents.
      return ReferenceEquals(other, this);
    }

    public override int GetHashCode()
    {
      return base.GetHashCode();
    }
  }
}
