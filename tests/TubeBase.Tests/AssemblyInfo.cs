using Xunit;

// The library keeps global state (GD, the service registry, thread-pool timers): test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
