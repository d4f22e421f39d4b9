/*
 * Converts a roll ticket and its net counter into the connect roll contract. The internal roll
 * state is mapped onto the smaller set of connect states, and the label and repeat counts are
 * copied from the counter, with the bad counts derived rather than read.
 */
using NLog;
using JalbeNix.ServiceRegistry.ServiceContracts;
using TubeSystem.Objects.Orders;
using TubeSystem.Workflow.NetCounters;

namespace TubeBase.Services.QLinkConnect
{
    public class ConnectRoll : ConnectRollBase
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public ConnectRoll(RollNetCounter counter, RollTicket ticket)
        {
            this.RollID = ticket.RollID;
            this.RollDescription = ticket.RollDescription;
            // Empty, Created and any state not listed all map to Unknown; every other listed state
            // has its own connect counterpart, e.g. WaitingForEvaluation becomes
            // ReadyForEvaluation.
            switch (ticket.State)
            {
                case RollState.Empty:
                {
                    this.State = ConnectRollState.Unknown;
                    break;
                }

                case RollState.Created:
                {
                    this.State = ConnectRollState.Unknown;
                    break;
                }

                case RollState.ReadyForProduction:
                {
                    this.State = ConnectRollState.WaitingForProduction;
                    break;
                }

                case RollState.InProduction:
                {
                    this.State = ConnectRollState.InProduction;
                    break;
                }

                case RollState.WaitingForEvaluation:
                {
                    this.State = ConnectRollState.ReadyForEvaluation;
                    break;
                }

                case RollState.InPreDefectEvaluation:
                {
                    this.State = ConnectRollState.InEvaluation;
                    break;
                }

                case RollState.ReadyPreDefectEvaluation:
                {
                    this.State = ConnectRollState.EvaluationDone;
                    break;
                }

                case RollState.Finished:
                {
                    this.State = ConnectRollState.Finished;
                    break;
                }

                default:
                    this.State = ConnectRollState.Unknown;
                    break;
            }

            if (counter != null)
            {
                this.GoodLabelCount = counter.NettoLabelCounter;
                this.NotInspectedLabelCount = counter.InspectionDisabledLabelCounter;
                this.TotalLabelCount = counter.TotalLabels;
                // Bad labels are total minus good, with no separate term for not-inspected labels:
                // 1000 total and 970 good gives 30 bad.
                this.BadLabelCount = this.TotalLabelCount - this.GoodLabelCount;
                this.TotalRepeatCount = counter.InspectionTotalRepeatCounter;
                this.GoodRepeatCount = counter.NettoRepeatCounter;
                // Repeat counts follow the same rule, with the inspection total repeat counter as
                // the total.
                this.BadRepeatCount = this.TotalRepeatCount - this.GoodRepeatCount;
                this.NotInspectedRepeatCount = counter.InspectionDisabledRepeatCounter;
            }
            else
            {
                // With no counter, none of the count properties are assigned here, so they keep
                // whatever values the base contract starts with.
                logger.Warn("Counters are set to 0 because roll counter is null");
            }
        }
    }
}
