/*
 * Base storage event data that holds the directory path passed to the constructor; the article and
 * order variants build on it.
 */
using JalbeNix.ServiceRegistry.ServiceContracts;

namespace TubeBase.Services
{
  public class StorageEventArgs : IStorageEventArgs
  {
    public StorageEventArgs(string path)
    {
      this.Directory = path;
    }

    public string Directory { get; private set; }
  }
}
