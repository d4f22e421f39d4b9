namespace TubeBase
{
  /// <summary>
  /// List object for colour inspection settings
  /// </summary>
  public class nqColorInspectionSettings : nqBaseInspectionSettings<nqColorInspectionSetting>
  {
  }
}
