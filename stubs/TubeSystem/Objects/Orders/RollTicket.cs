// Stand-in for the maker's TubeSystem assembly: RollTicket, the identity, folder, state and repeat layout of one roll.
namespace TubeSystem.Objects.Orders
{
    public class RollTicket
    {
        /// The ticket standing for no roll.
        public static readonly RollTicket Empty = new RollTicket(string.Empty, 0, new RepeatConfig(0, 0, 0, 0, 0, false, new LaneSize[0]));

        public RollTicket(string articleID, int rollNumber, RepeatConfig repeatConfig)
        {
            this.ArticleID = articleID;
            this.RollNumber = rollNumber;
            this.RepeatConfig = repeatConfig;
            this.AbsoluteDirectory = string.Empty;
        }

        public string ArticleID { get; set; }

        public string ArticleDescription { get; set; }

        public string OrderID { get; set; }

        public int RollNumber { get; set; }

        public string RollID { get; set; }

        public string RollDescription { get; set; }

        public string InspectionMachineName { get; set; }

        public string AbsoluteDirectory { get; set; }

        public RollState State { get; set; }

        public RepeatConfig RepeatConfig { get; set; }

        public string Operator { get; set; }

        public string RelativeDirectory { get; set; }

        public string InspectionMachineSerialNumber { get; set; }

        public string TicketName { get; set; }

        public System.DateTime LocalCreationTime { get; set; } = System.DateTime.Now;

        public System.DateTime LocalFinishTime { get; set; }

        public System.DateTime UtcFinishTime { get; set; }

        public int RepeatCounter { get; set; }

        public int DefectCounter { get; set; }

        public int InspectionOffCounter { get; set; }

        public int DefectDuringInspectionOffCounter { get; set; }

        /// True when aOther is the same roll: same order, article and roll number.
        public bool IsSameRollAs(RollTicket aOther)
        {
            return aOther != null && this.OrderID == aOther.OrderID && this.ArticleID == aOther.ArticleID && this.RollNumber == aOther.RollNumber;
        }
    }
}
