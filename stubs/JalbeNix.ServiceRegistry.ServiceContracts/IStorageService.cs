// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: IStorageService, the storages of the roll, system, article and order contexts and their load/save events.
using System;

namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public interface IStorageService : IInitializableService
    {
        IStorage RollStorage { get; }

        IStorage SystemStorage { get; }

        IStorage OrderStorage { get; }

        event Action<IStorage> ArticleLoad;

        event Action<IStorage> ArticleSave;

        event Action<IStorage> OrderLoad;

        event Action<IStorage> OrderSave;

        event Action<IStorage> RollLoad;

        event Action<IStorage> RollSave;

        event Action<IStorage> SystemLoad;

        event Action<IStorage> SystemSave;
    }
}
