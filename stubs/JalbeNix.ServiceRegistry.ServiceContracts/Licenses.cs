// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: Licenses, the licensed features; each value is the feature index in the licence (Enabled####, DaysAvailable####).
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public enum Licenses
    {
        pdfCheck = 0,
        PdfCheckEco = 1,
        PdfCheckPro = 2,
        PdfCheckProPlus = 3,
        QLinkRewinder = 4,
        QLinkMobile = 5,
        Connect = 6
    }
}
