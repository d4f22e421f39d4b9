// Stand-in for the maker's TubeSystem assembly: IProductionState, the current production state as the state manager hands it out.
namespace TubeSystem.StateManager.Production
{
    public interface IProductionState
    {
        ProductionStates Current { get; set; }

        bool IsInProduction { get; }

        void Reset();
    }
}
