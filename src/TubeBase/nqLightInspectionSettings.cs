using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace TubeBase
{
  /// <summary>
  /// List object for light inspectio  settings
  /// </summary>
  [SuppressMessage("code quality", "IDE0067:Dispose objects before losing scope", Justification = "ObservableDictionary internal objects are disposped on replace/remove/clear so it's false positive, need settings refactoring")]
  public class nqLightInspectionSettings : nqBaseInspectionSettings<nqLightInspectionSetting>
  {
  }
}
