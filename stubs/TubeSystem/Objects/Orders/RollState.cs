// Stand-in for the maker's TubeSystem assembly: RollState, the stages a roll passes from creation to finish.
namespace TubeSystem.Objects.Orders
{
    public enum RollState
    {
        Empty,
        Created,
        ReadyForProduction,
        InProduction,
        WaitingForEvaluation,
        InPreDefectEvaluation,
        ReadyPreDefectEvaluation,
        Finished
    }
}
