/*
 * Storage event data for an order; it keeps the order it is given and exposes the order's ID and
 * the order itself as IOrder.
 */
using TubeSystem.Workflow.NetCounters;

namespace TubeBase.Services
{
  public class OrderStorageEventArgs : StorageEventArgs
  {
    private Order m_Order;

    public OrderStorageEventArgs(string path, Order order) : base(path)
    {
      this.m_Order = order;
    }

    public string OrderID => this.m_Order.OrderID;

    public IOrder Order => this.m_Order;
  }
}
