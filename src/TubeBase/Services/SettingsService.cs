/*
 * Keeps the list of settings objects, at most one per SettingType, and raises events when settings
 * are added or removed. The list is static, so every instance of the service shares it. Initialize
 * only records whether a configuration service is registered.
 */
using NLog;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TubeBase.Services
{
  public class SettingsService : ISettingsService, IInitializableService
  {
    /// <summary>
    /// Static, so it is shared by all instances and lives as long as the process.
    /// </summary>
    private static List<ISerializableSetting> registeredSettings = new List<ISerializableSetting>();
    private static Logger logger = LogManager.GetCurrentClassLogger();

    public ServiceType ServiceType => ServiceType.SettingsService;

    public List<ISerializableSetting> RegisteredSettings => registeredSettings;
    public bool Initialized { get; private set; }

    public ISerializableSetting this[SettingType type]
    {
      get
      {
        // Returns the first setting of the type, or null after logging a warning.
        var setting = registeredSettings.FirstOrDefault((ISerializableSetting p) => { return p.Type == type; });
        if (setting == null)
        {
          logger.Warn("Tried to load unknown settings type {0}", type);
        }

        return setting;
      }
    }

    public event Action<ISerializableSetting> RegisteredEvent = new Action<ISerializableSetting>(a => { });
    public event Action<ISerializableSetting> UnregisteredEvent = new Action<ISerializableSetting>(a => { });

    public SettingsService()
    {
      this.Register();
    }

    public void Add(ISerializableSetting setting)
    {
      // Types must be unique: a second setting of a type already present is logged and dropped,
      // and no event fires.
      if (!registeredSettings.Any((ISerializableSetting p) => { return p.Type == setting.Type; }))
      {
        registeredSettings.Add(setting);
        RegisteredEvent?.Invoke(setting);
      }
      else
      {
        logger.Warn("Tried to add already existing setting {0} to SettingsRegistry, ignoring!", setting);
      }
    }

    public bool HasSetting(SettingType type)
    {
      return registeredSettings.FirstOrDefault((ISerializableSetting p) => { return p.Type == type; }) != null;
    }

    public void Remove(ISerializableSetting setting)
    {
      // The event fires even when the setting was not in the list.
      registeredSettings.Remove(setting);
      UnregisteredEvent?.Invoke(setting);
    }

    public void Initialize()
    {
      // Initialized becomes true only when a configuration service is found in the registry.
      Initialized = this.GetRegistry()[ServiceType.ConfigurationService] != null;
    }
  }
}
