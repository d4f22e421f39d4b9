// Stand-in for the maker's TubeContracts assembly: ISignalOutputStrategy, how a signal output sets, switches and resets its IO lines.
namespace TubeContracts.Hardware
{
    public interface ISignalOutputStrategy
    {
        bool ResetIO(bool doRefresh);

        void SetIO(uint laneMask);

        void SwitchIO(uint laneMask);
    }
}
