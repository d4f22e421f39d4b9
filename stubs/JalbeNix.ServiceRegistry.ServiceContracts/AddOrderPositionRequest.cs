// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: AddOrderPositionRequest, the article to add as a position of an order.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public class AddOrderPositionRequest
    {
        public string OrderID { get; set; }

        public ConnectArticleBase Article { get; set; }
    }
}
