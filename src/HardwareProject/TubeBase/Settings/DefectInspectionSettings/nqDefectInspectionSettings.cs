/*
 * Collection of defect inspection settings, typed to nqDefectInspectionSetting through the generic
 * base, with no members of its own.
 */
using System.Data.Common;
using System.Xml.Serialization;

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
