// Stand-in for the maker's TubeHardware assembly: nqIStallParameters, the stall-detection parameters of the traverse (no member is read through it).
namespace TubeHardware.StepperMotor.Parameters
{
    public interface nqIStallParameters
    {
    }
}
