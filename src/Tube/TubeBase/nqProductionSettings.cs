/*
 * Defines the per-key scan-mode inspection setting and its collection type. Most setters clamp
 * incoming values into fixed ranges, so values loaded from XML or set in code end up inside those
 * limits. A legacy alias property is excluded from serialization and forwards to the clamped
 * property.
 */
namespace TubeBase
{
  using System.Xml.Serialization;
  using TubeContracts;

  /// <inheritdoc />
  public class nqScanModeInspectionSettings : nqBaseInspectionSettings<nqScanModeInspectionSetting>
  {
  }

  /// <summary>
  /// Defaults are a 12 mm stripe height and a compensation factor of 1.0; the other fields start at
  /// zero or false.
  /// </summary>
  public class nqScanModeInspectionSetting : nqBaseInspectionSetting
  {
    private int globalStripeOffset;
    private double physicalStripeHeight_mm = 12;
    private int encoderStripeCorrection;
    private double heightCompensationFactor = 1.0;
    private bool backingBarIsAngled;
    private int placementOffset_mm;

    public double PhysicalStripeHeight_mm
    {
      get
      {
        return this.physicalStripeHeight_mm;
      }
      set
      {
        // Assigning the current value skips the clamp entirely.
        if( value != this.physicalStripeHeight_mm )
        {
          /// Value limited to CameraResolution_mm * 4
          double min = 0.01;
          if( GD.Settings != null )
          {
            // The minimum is four camera pixels minus a small tolerance. Example: resolution 0.1
            // mm gives a minimum of 0.3996. Without GD.Settings the floor is 0.01.
            min = ( ( GD.Settings.CameraResolution_mm ) - 0.0001 ) * 4.0;
          }
          this.physicalStripeHeight_mm = System.Math.Max( min, value );
        }
      }
    }

    public double HeightCompensationFactor
    {
      get
      {
        return this.heightCompensationFactor;
      }
      set
      {
        if( value != this.heightCompensationFactor )
        {
          // Clamped to the range 0.9 to 1.1. Example: 1.25 becomes 1.1 and 0.5 becomes 0.9.
          this.heightCompensationFactor = System.Math.Min( System.Math.Max( 0.9, value ), 1.1 );
        }
      }
    }

    public int GlobalStripeOffset
    {
      get
      {
        return this.globalStripeOffset;
      }
      set
      {
        if( value != this.globalStripeOffset )
        {
          this.globalStripeOffset = value;
        }
      }
    }

    public int EncoderStripeCorrection
    {
      get
      {
        return this.encoderStripeCorrection;
      }
      set
      {
        if( value != this.encoderStripeCorrection )
        {
          // Limited to the range -18 to 18 through LimitValue.
          this.encoderStripeCorrection = AuxiliaryFunctions.AuxMath.LimitValue( value, -18, 18 );
        }
      }
    }

    public bool BackingBarIsAngled
    {
      get
      {
        return this.backingBarIsAngled;
      }
      set
      {
        this.backingBarIsAngled = value;
      }
    }

    public int PlacementOffset_mm
    {
      get
      {
        return this.placementOffset_mm;
      }
      set
      {
        this.placementOffset_mm = value;
      }
    }

    /// <summary>
    /// Use <see cref="EncoderStripeCorrection" /> instead!
    /// </summary>
    [XmlIgnore]
    public int StripeCamera_EncoderStripeOffset_pulses
    {
      get
      {
        return this.encoderStripeCorrection;
      }
      set
      {
        // Writes go through EncoderStripeCorrection, so the alias gets the same limit. XmlIgnore
        // keeps only the new name in serialized output.
        this.EncoderStripeCorrection = value;
      }
    }
  }
}
