// Stand-in for the maker's TubeSystem assembly: OrderManagement, the current order, switching orders and the ID of the next roll.
using System;
using System.Collections.Generic;
using System.IO;
using TubeSystem.Workflow.NetCounters;

namespace TubeSystem.Workflow
{
    public class OrderManagement
    {
        private readonly string m_OrdersDirectory;
        private readonly Dictionary<string, Order> m_Orders = new Dictionary<string, Order>();

        /// Raised with the new order whenever an order manager switches orders.
        public static event Action<Order> OrderChange = a => { };

        /// aOrdersDirectory: the folder that holds one sub-folder per order.
        public OrderManagement(string aOrdersDirectory)
        {
            m_OrdersDirectory = aOrdersDirectory;
        }

        public IOrder Current { get; private set; }

        /// The ID the next roll is given.
        public string NextRollID { get; set; }

        /// Makes the order aOrderID current, creating it when it is new.
        public void Change(string aOrderID)
        {
            if (Current != null && Current.OrderID == aOrderID)
            {
                return;
            }

            Order order;
            if (!m_Orders.TryGetValue(aOrderID, out order))
            {
                order = new Order(aOrderID, Path.Combine(m_OrdersDirectory, aOrderID));
                m_Orders.Add(aOrderID, order);
            }

            Current = order;
            OrderChange(order);
        }
    }
}
