using TubeSystem.Objects.Orders;

namespace TubeBase
{
    /// <summary>
    /// The images of a roll-map defect chosen to be shown (mask, defect and reference image), handed from the roll-map
    /// processing thread to the view through <see cref="SequentialTasks"/>.
    /// </summary>
    public class ShowDefectImageTask
    {
        public double RegQuality;
        public uint WasteMask;
        public RollTicket RollTicket;
        public DefectImageBuffers DefectImages;
    }
}
