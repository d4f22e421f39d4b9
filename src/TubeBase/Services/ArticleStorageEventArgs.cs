/*
 * Storage event data that adds an article ID to the directory path held by the base class.
 */
namespace TubeBase.Services
{
  public class ArticleStorageEventArgs : StorageEventArgs
  {
    public ArticleStorageEventArgs(string path, string articleID) : base(path)
    {
      this.ArticleID = articleID;
    }

    public string ArticleID { get; private set; }
  }
}
