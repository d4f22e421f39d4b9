/*
 * Holds the red, green and blue tolerances of the colour inspection. Each starts at 0.04, and each
 * setter passes the value through AuxMath.LimitValue with bounds 0.0 and 1.0.
 */
using AuxiliaryFunctions;

namespace TubeBase
{
  /// <summary>
  /// Header class for the xml storable colour inspection setup
  /// </summary>
  public class nqColorInspectionSetting : nqBaseInspectionSetting
  {
    /// <summary>
    /// The initialisers supply the default of 0.04, which the setter never sees.
    /// </summary>
    private double mColorToleranceRed = 0.04;
    public double ColorToleranceRed
    {
      get { return mColorToleranceRed; }
      set { mColorToleranceRed = AuxMath.LimitValue(value, 0.0, 1.0); }
    }

    private double mColorToleranceGreen = 0.04;
    public double ColorToleranceGreen
    {
      get { return mColorToleranceGreen; }
      set { mColorToleranceGreen = AuxMath.LimitValue(value, 0.0, 1.0); }
    }

    private double mColorToleranceBlue = 0.04;
    public double ColorToleranceBlue
    {
      get { return mColorToleranceBlue; }
      set { mColorToleranceBlue = AuxMath.LimitValue(value, 0.0, 1.0); }
    }
  }
}
