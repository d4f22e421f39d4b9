// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: ConnectPosition, an order position with its article and rolls.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public class ConnectPosition
    {
        public int Pos { get; set; }

        public ConnectArticleBase Article { get; set; }

        public ConnectRollBase[] Rolls { get; set; }
    }
}
