// Stand-in for the maker's TubeHardware assembly: nqIMotorParameters, the traverse motor's current, speed and acceleration parameters (no member is read through it).
namespace TubeHardware.StepperMotor.Parameters
{
    public interface nqIMotorParameters
    {
    }
}
