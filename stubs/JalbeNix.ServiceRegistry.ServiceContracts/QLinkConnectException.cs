// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: QLinkConnectException, the error a Q-Link Connect call answers with.
using System;

namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public class QLinkConnectException : Exception
    {
        public QLinkConnectException(string message) : base(message)
        {
        }
    }
}
