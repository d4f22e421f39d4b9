// Stand-in for the maker's TubeSystem assembly: ProductionState, the current production state (starts and resets to Idle).
namespace TubeSystem.StateManager.Production
{
    public class ProductionState : IProductionState
    {
        public ProductionStates Current { get; set; } = ProductionStates.Idle;

        public bool IsInProduction
        {
            get { return this.Current == ProductionStates.InProduction; }
        }

        public void Reset()
        {
            this.Current = ProductionStates.Idle;
        }
    }
}
