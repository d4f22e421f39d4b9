// Stand-in for the maker's TubeSystem assembly: StateManager, one shared instance per state type.
namespace TubeSystem.StateManager.Production
{
    public static class StateManager<TState, TInterface>
        where TState : class, TInterface, new()
    {
        private static readonly TState instance = new TState();

        public static TState Instance
        {
            get { return instance; }
        }
    }
}
