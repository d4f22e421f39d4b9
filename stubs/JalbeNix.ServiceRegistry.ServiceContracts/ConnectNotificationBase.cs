// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: ConnectNotificationBase, an inspection notification: its type, roll, article, position and order.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public class ConnectNotificationBase
    {
        public ConnectNotificationType NotificationType { get; set; }

        public ConnectRollBase Roll { get; set; }

        public ConnectArticleBase Article { get; set; }

        public int Pos { get; set; }

        public string OrderID { get; set; }
    }
}
