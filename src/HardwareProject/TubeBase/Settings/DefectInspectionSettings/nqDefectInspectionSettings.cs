using System.Data.Common;
using System.Xml.Serialization;
using AuxiliaryFunctions;
using ImageUI.Settings;

namespace TubeBase
{
    public class nqDefectInspectionSettings : nqBaseInspectionSettings<nqDefectInspectionSetting>
    {
        public nqDefectInspectionSettings()
            : base()
        {
        }
    }
}
