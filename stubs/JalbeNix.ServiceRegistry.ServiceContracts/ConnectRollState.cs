// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: ConnectRollState, the state of a roll as Q-Link Connect reports it.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public enum ConnectRollState
    {
        Unknown,
        WaitingForProduction,
        InProduction,
        ReadyForEvaluation,
        InEvaluation,
        EvaluationDone,
        Finished
    }
}
