using TubeSystem.Objects.Orders;
using TubeSystem.Workflow;

namespace TubeBase
{
    public partial class tsProductionData
    {
        public delegate void RollChangeHandler(RollTicket newTicket, bool isInProduction);

        /// <summary>
        /// Raised with the ticket of the new roll whenever a new roll ticket is generated.
        /// </summary>
        public static event RollChangeHandler RollChange;

        /// <summary>
        /// The event is static, so one subscription covers every instance. With no subscribers,
        /// raising it does nothing. The flag tells handlers whether production-only fields of the
        /// ticket were filled in.
        /// </summary>
        private static void RaiseRollChange(RollTicket aNewTicket, bool aIsInProduction)
        {
            RollChange?.Invoke(aNewTicket, aIsInProduction);
        }

        /// <summary>
        /// The orders of the local press (folder nqDirectory.PathOrders).
        /// </summary>
        public OrderManagement OrderManagement { get; } = new OrderManagement(nqDirectory.PathOrders);

        public volatile bool CameraAcquisitionEnabled;

        public volatile bool TakeNewReference;

        /// <summary>
        /// The current reference image has been compared against the job's PDF.
        /// </summary>
        public bool ReferenceImageComparedAgainstPDF { get; set; }
    }
}
