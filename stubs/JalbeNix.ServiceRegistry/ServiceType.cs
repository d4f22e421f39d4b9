// Stand-in for the maker's JalbeNix.ServiceRegistry assembly: ServiceType, the key a service registers under (older spellings name the same key).
namespace JalbeNix.ServiceRegistry
{
    public enum ServiceType
    {
        SerialNumberService,
        SerialNumbers = SerialNumberService,
        SerialNumber = SerialNumberService,
        LicenseService,
        License = LicenseService,
        AsyncEventQueueService,
        SettingsService,
        ConfigurationService,
        QLinkConnectService,
        Storage,
        InputConversion,
        RollTicketSourceInfo
    }
}
