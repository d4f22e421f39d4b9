// Stand-in for the maker's AuxiliaryFunctions assembly: LocklessRingBuffer<T>, the ring buffer type the camera thread contract names (no member of it is called here).
namespace AuxiliaryFunctions
{
    public class LocklessRingBuffer<T>
    {
    }
}
