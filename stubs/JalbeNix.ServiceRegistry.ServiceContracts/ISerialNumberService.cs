// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: ISerialNumberService, the machine, system and camera identities.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public interface ISerialNumberService : IInitializableService
    {
        string[] CameraSerialNumbers { get; }

        string SystemID { get; }

        string MachineSerialNumber { get; }

        string GetCameraModel(string serialNumber);

        bool IsStripeCamera(string serialNumber);
    }
}
