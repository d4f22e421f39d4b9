// Stand-in for the maker's TubeSystem assembly: Order, an order in its folder; positions are numbered from 1 and the last added is current; the roll in production is the last roll of the current position.
using System;
using System.Collections.Generic;
using System.Linq;
using TubeRollHistory;

namespace TubeSystem.Workflow.NetCounters
{
    public class Order : IOrder
    {
        private readonly List<IOrderPosition> m_Positions = new List<IOrderPosition>();

        public Order(string orderID, string directory)
        {
            this.OrderID = orderID;
            this.Directory = directory;
        }

        public string OrderID { get; private set; }

        public string Directory { get; private set; }

        public string OrderDescription { get; set; }

        public IOrderPosition CurrentPosition { get; private set; }

        public IEnumerable<IOrderPosition> OrderPositions => m_Positions;

        public void AddPosition(string articleID)
        {
            var position = new OrderPosition(m_Positions.Count + 1, articleID);
            m_Positions.Add(position);
            this.CurrentPosition = position;
        }

        /// Sets the counters of the roll in production from its defect history: labels and repeats in total, with inspection off,
        /// and net (neither defective nor uninspected). Without a position or roll there is nothing to count.
        public void UpdateRollCounters(PdfRollDefectHistory rollHistory, int laneCount)
        {
            RollNetCounter counter = this.CurrentPosition?.RollCounters.LastOrDefault();
            if (counter == null)
            {
                return;
            }

            long labels = 0;
            long labelsInspectionOff = 0;
            long defectiveLabels = 0;
            for (int lane = 0; lane < Math.Min(laneCount, rollHistory.MaxLanes); lane++)
            {
                labels += rollHistory.GetLabelCounterOfLane(lane);
                labelsInspectionOff += rollHistory.GetDisabledInspectionLabelCounterOfLane(lane);
                defectiveLabels += rollHistory.GetDefectiveLabelCounterOfLane(lane, false);
            }

            counter.TotalLabels = labels;
            counter.InspectionDisabledLabelCounter = labelsInspectionOff;
            counter.NettoLabelCounter = labels - labelsInspectionOff - defectiveLabels;
            counter.InspectionTotalRepeatCounter = rollHistory.RepeatCounterTotal;
            counter.InspectionDisabledRepeatCounter = rollHistory.DisabledInspectionRepeatCounterTotal;
            counter.NettoRepeatCounter = rollHistory.RepeatCounterTotal - rollHistory.DisabledInspectionRepeatCounterTotal - rollHistory.GetDefectiveRepeatCounterTotal(false);
        }
    }
}
