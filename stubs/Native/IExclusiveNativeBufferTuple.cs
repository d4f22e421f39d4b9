// Stand-in for the maker's Native buffer assembly: IExclusiveNativeBufferTuple, the mark of a set of channel buffers.
namespace Native
{
    public interface IExclusiveNativeBufferTuple
    {
    }
}
