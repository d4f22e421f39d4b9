/*
 * Gives a component a directory for saving and loading serialized objects as XML files. Each file
 * name combines the assembly, a caller-chosen name and the object type. Dispose only marks the
 * instance invalid, after which Info throws.
 */
using JalbeNix.ServiceRegistry.ServiceContracts;
using System;
using System.IO;
using System.Reflection;

namespace TubeBase.Services
{
  public class Storage : IStorage, IDisposable
  {
    private const string rootTag = "settings";
    private bool disposed = false;
    private readonly StorageEventArgs info;

    public Storage(StorageEventArgs info)
    {
      this.info = info;
    }

    public IStorageEventArgs Info
    {
      get
      {
        // Throws after Dispose; otherwise it creates the directory if it is missing and then
        // returns the info.
        if (disposed) { throw new InvalidOperationException("Directory not valid anymore"); }
        Directory.CreateDirectory(info.Directory);
        return info;
      }
    }

    public bool IsValid => !disposed;

    public void Save(string name, int ver, object toStore)
    {
      string fileName = GetFileName(name, toStore.GetType());
      // Unlike Info, Save does not create the directory.
      nqSafeSerializationWrapper.SerializeToFile(toStore, Path.Combine(info.Directory, fileName), ver, rootTag);
    }

    public T Load<T>(string name, int maxSupportedVer, params object[] ctorArgs) where T : class
    {
      string fileName = GetFileName(name, typeof(T));
      return nqSafeSerializationWrapper.DeserializeFromFile<T>(info.Directory, fileName, maxSupportedVer, ctorArgs);
    }

    private static string GetFileName(string name, Type storeType)
    {
      // Name "Grid" with a type Layout from assembly TubeBase gives "TubeBase_Grid_Layout.xml";
      // Save and Load reach the same file only with the same name and type.
      return Assembly.GetAssembly(storeType).GetName().Name +"_"+ name +"_"+ storeType.Name + ".xml";
    }

    public void Dispose()
    {
      disposed = true;
    }
  }
}
