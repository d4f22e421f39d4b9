using TubeSystem.Objects.Orders;

namespace TubeBase.Services
{
  /// <summary>
  /// Class to contain information on roll storage events
  /// </summary>
  public class RollStorageEventArgs : ArticleStorageEventArgs
  {
    /// <summary>
    /// Directory and ArticleID are copied from the ticket in the constructor, so a null ticket
    /// throws there. The other properties read the ticket on each access.
    /// </summary>
    private RollTicket rollTicket;

    /// <summary>Constructor
    /// </summary>
    /// <param name="rollTicket">Roll ticket</param>
    public RollStorageEventArgs(RollTicket rollTicket): base(rollTicket.AbsoluteDirectory, rollTicket.ArticleID)
    {
      this.rollTicket = rollTicket;
    }

    /// <summary>Returns the order/order name
    /// </summary>
    public string OrderName => rollTicket.OrderID;

    /// <summary>Returns the roll number
    /// </summary>
    public int RollNumber => rollTicket.RollNumber;

    /// <summary>Returns the roll name
    /// </summary>
    public string RollName => rollTicket.RollID;
  }
}
