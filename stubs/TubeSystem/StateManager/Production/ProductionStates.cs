// Stand-in for the maker's TubeSystem assembly: ProductionStates, the states of production (idle or in production).
namespace TubeSystem.StateManager.Production
{
    public enum ProductionStates
    {
        Idle,
        InProduction
    }
}
