/*
 * Fills the connect article contract from a roll ticket's repeat configuration and from an order
 * position's PDF references.
 */
using JalbeNix.ServiceRegistry.ServiceContracts;
using TubeSystem.Objects.Orders;
using TubeSystem.Workflow;

namespace TubeBase.Services.QLinkConnect
{
    public class ConnectArticle : ConnectArticleBase
    {
        public ConnectArticle(RollTicket ticket, IOrderPosition pos)
        {
            this.ArticleID = ticket.ArticleID;
            this.ArticleDescription = ticket.ArticleDescription;
            // One width per lane, read by index, so RepeatConfig.Lanes must hold at least
            // LaneCount entries.
            this.Lanes = new double[ticket.RepeatConfig.LaneCount];
            for (int i = 0; i < this.Lanes.Length; i++)
            {
                this.Lanes[i] = ticket.RepeatConfig.Lanes[i].Width;
            }

            // Only lane 0's left edge becomes the offset; with no lanes LaneOffset is not assigned
            // here.
            if (ticket.RepeatConfig.LaneCount > 0)
            {
                this.LaneOffset = ticket.RepeatConfig.Lanes[0].Left;
            }

            this.RepeatHeight = ticket.RepeatConfig.RepeatHeight;
            this.RepeatWidth = ticket.RepeatConfig.RepeatWidth;
            this.ImagesPerLane = ticket.RepeatConfig.ImagesPerLane;
            if (pos != null)
            {
                this.PdfReferences = pos.PdfReference;
            }
            else
            {
                // Without a position, a single empty reference is sent instead of null.
                this.PdfReferences = new[] { string.Empty };
            }
        }
    }
}
