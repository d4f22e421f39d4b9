/*
 * Builds an inspection notification for one roll: it refreshes the order's roll counters from the
 * defect history, then reads the matching counter and the article data from the current position.
 */
using System.Linq;
using JalbeNix.ServiceRegistry.ServiceContracts;
using TubeRollHistory;
using TubeSystem.Objects.Orders;
using TubeSystem.Workflow.NetCounters;

namespace TubeBase.Services.QLinkConnect
{
    public class ConnectNotification : ConnectNotificationBase
    {
        public ConnectNotification(ConnectNotificationType type, PdfRollDefectHistory rollHistory, RollTicket ticket, IOrder order)
        {
            order.UpdateRollCounters(rollHistory, ticket.RepeatConfig.LaneCount);

            this.NotificationType = type;
            var pos = order.CurrentPosition;
            // FirstOrDefault yields null when no counter matches the ticket's roll; ConnectRoll
            // then logs a warning instead of filling the counts.
            this.Roll = new ConnectRoll(pos.RollCounters.FirstOrDefault(p => p.Roll.IsSameRollAs(ticket)), ticket);
            this.Article = new ConnectArticle(ticket, pos);
            this.Pos = pos.Index;
            this.OrderID = order.OrderID;
        }
    }
}
