/*
 * Holds three PDF comparison switches, plus extension methods that weigh them against the
 * PdfCheckProPlus license feature and the current production's reference-image state. Each
 * extension method reads the license service from the registry on every call. Without that
 * feature, inspection is always allowed and the inspection window is never shown.
 */
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;

namespace TubeBase.SystemSettings
{
    public class PdfComparisonConfiguration
    {
        public bool InspectionWithoutComparison { get; set; } = true;
        public bool OpenComparisonAutomatically { get; set; } = true;
        public bool ShowConfirmationMessage { get; set; } = true;
    }

    public static class PdfComparisonConfigurationExtension
    {
        private static ILicenseService s_licenseService => ServiceExtensions.Registry[ServiceType.License] as ILicenseService;

        public static bool IsInspectionAllowed(this PdfComparisonConfiguration me)
        {
            if (s_licenseService.IsLicenseFeatureEnabled(Licenses.PdfCheckProPlus) == false) { return true; } // no need but it's quicker

            if (me.InspectionWithoutComparison == true) { return true; }

            // With the feature on and comparison required, inspection waits until a production
            // exists whose reference image was compared against the PDF.
            return GD.Production != null ? GD.Production.ReferenceImageComparedAgainstPDF : false;
        }

        public static bool ShowInspectionWindow(this PdfComparisonConfiguration me)
        {
            if (s_licenseService.IsLicenseFeatureEnabled(Licenses.PdfCheckProPlus) == false) { return false; } // no need but it's quicker
            // The window is offered only for a loaded production whose reference image has not
            // been compared yet.
            if (GD.Production == null || GD.Production.ReferenceImageComparedAgainstPDF == true) { return false; }

            
                return me.OpenComparisonAutomatically;
        }

        public static bool IsEnabled(this PdfComparisonConfiguration me)
        {
            return s_licenseService.IsLicenseFeatureEnabled(Licenses.PdfCheckProPlus);
        }
    }
}
