// Stand-in for the maker's TubeSystem assembly: WasteOperationControl, the waste operation of production (nothing of it is called).
namespace TubeSystem
{
    public class WasteOperationControl
    {
    }
}
