// Stand-in for the maker's TubeSystem assembly: ProductionRollTicketQueues, the roll tickets of rolls started and finished in production, in order.
using System;
using System.Collections.Generic;
using TubeSystem.Objects.Orders;

namespace TubeSystem.Workflow.DirectoryQueues
{
    [Obsolete("Roll tickets are handed on by the order management.")]
    public class ProductionRollTicketQueues
    {
        private readonly object m_Lock = new object();

        public Queue<RollTicket> Started { get; } = new Queue<RollTicket>();

        public Queue<RollTicket> Finished { get; } = new Queue<RollTicket>();

        public void StartNewRoll(RollTicket aRollTicket)
        {
            lock (m_Lock)
            {
                this.Started.Enqueue(aRollTicket);
            }
        }

        public void FinishRoll(RollTicket aRollTicket)
        {
            lock (m_Lock)
            {
                this.Finished.Enqueue(aRollTicket);
            }
        }
    }
}
