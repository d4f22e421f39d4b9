/*
 * Stores per-channel colour tolerances for light inspection, each defaulting to 0.04 and passed
 * through AuxMath.LimitValue with bounds 0 and 1 on assignment.
 */
using AuxiliaryFunctions;
using System.Xml.Serialization;

namespace TubeBase
{
  /// <summary>
  /// Header class for the xml storable light setup
  /// </summary>
  public class nqLightInspectionSetting : nqBaseInspectionSetting
  {
    #region LightIndex

    private double mLightToleranceRed = 0.04;
    public double LightToleranceRed
    {
      get { return mLightToleranceRed; }
      set { mLightToleranceRed = AuxMath.LimitValue(value, 0.0, 1.0); }
    }

    private double mLightToleranceGreen = 0.04;
    public double LightToleranceGreen
    {
      get { return mLightToleranceGreen; }
      set { mLightToleranceGreen = AuxMath.LimitValue(value, 0.0, 1.0); }
    }

    private double mLightToleranceBlue = 0.04;
    public double LightToleranceBlue
    {
      get { return mLightToleranceBlue; }
      set { mLightToleranceBlue = AuxMath.LimitValue(value, 0.0, 1.0); }
    }

    /// <summary>
    /// Has no separate stored value. It returns the red tolerance.
    /// </summary>
    public double LightToleranceGray
    {
      get
      {
        return LightToleranceRed;
      }
    }

    #endregion LightIndex

  }
}
