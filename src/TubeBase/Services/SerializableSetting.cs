/*
 * Base for settings that load and save themselves. Each instance adds itself to the registered
 * settings service when constructed and removes itself when disposed. Subclasses supply the
 * setting type and the load and save logic.
 */
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using System;

namespace TubeBase.Services
{
  public abstract class SerializableSetting : IDisposable, ISerializableSetting
  {
    /// <summary>
    /// Read from the registry at field initialization, so without a registered settings service the
    /// constructor throws NullReferenceException.
    /// </summary>
    private ISettingsService m_SettingsService = ServiceExtensions.Registry[ServiceType.SettingsService] as ISettingsService;
    private bool disposed;

    public abstract SettingType Type { get; }

    public SerializableSetting()
    {
      this.m_SettingsService.Add(this);
    }

    public abstract void Load();

    public abstract void Save();

    public void Dispose()
    {
      Dispose(true);
    }

    protected virtual void Dispose(bool disposing)
    {
      // Repeated Dispose calls remove the setting from the service only once.
      if (disposed)
      {
        return;
      }

      if (disposing)
      {
        this.m_SettingsService.Remove(this);
      }

      disposed = true;
    }
  }
}
