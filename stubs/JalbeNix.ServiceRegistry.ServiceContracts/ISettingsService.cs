// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: ISettingsService, the registered settings objects, found by their SettingType.
using System;
using System.Collections.Generic;

namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public interface ISettingsService : IService
    {
        List<ISerializableSetting> RegisteredSettings { get; }

        ISerializableSetting this[SettingType type] { get; }

        event Action<ISerializableSetting> RegisteredEvent;

        event Action<ISerializableSetting> UnregisteredEvent;

        void Add(ISerializableSetting setting);

        void Remove(ISerializableSetting setting);

        bool HasSetting(SettingType type);
    }
}
