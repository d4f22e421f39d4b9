// Stand-in for the maker's TubeHardware assembly: nqIStepperMotorParameters, the stepper motor's parameter set (no member is read through it).
namespace TubeHardware.StepperMotor.Parameters
{
    public interface nqIStepperMotorParameters
    {
    }
}
