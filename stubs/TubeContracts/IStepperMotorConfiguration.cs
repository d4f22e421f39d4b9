// Stand-in for the maker's TubeContracts assembly: IStepperMotorConfiguration, the traversing camera's stepper-motor configuration (no member is read through it).
namespace TubeContracts.Configuration.TraversingCamera
{
    public interface IStepperMotorConfiguration
    {
    }
}
