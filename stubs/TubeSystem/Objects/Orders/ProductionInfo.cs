// Stand-in for the maker's TubeSystem assembly: ProductionInfo, the last loaded production as the roll window is given it.
namespace TubeSystem.Objects.Orders
{
    public class ProductionInfo
    {
    }
}
