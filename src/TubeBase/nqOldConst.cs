
namespace TubeBase
{
  /// <summary>
  /// protected internal makes these visible inside this assembly and to derived classes elsewhere.
  /// </summary>
  public class nqOldConst
  {
    protected internal const int CameraHShift = 8;
    protected internal const int CameraVShift = 6;

    /// <summary>
    /// XE16-10215 Camera AOI now extends to the top but not to the bottom, so no need to use it.
    /// <see cref="nqBaseCamera.AdjustAOIForCalibration(int[], eAcquisitionType)"/>
    /// </summary>
    protected internal const int HiddenCameraAoiExtensionBottom = 1;
  }
}
