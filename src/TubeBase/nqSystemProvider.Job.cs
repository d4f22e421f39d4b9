namespace TubeBase
{
    /// <summary>
    /// Handler of a job (article) load or save: the job folder and the article name.
    /// </summary>
    public delegate void JobStorageHandler(string path, string articleName);

    public partial class nqSystemProvider
    {
        // Job storage events
        public event JobStorageHandler LoadJobEvent;
        public void RaiseLoadJobEvent(string path, string articleName)
        {
            LoadJobEvent?.Invoke(path, articleName);
        }

        public event JobStorageHandler SaveJobEvent;
        public void RaiseSaveJobEvent(string path, string articleName)
        {
            SaveJobEvent?.Invoke(path, articleName);
        }

        // Unit (metric/imperial) changed event
        public event SenderHandler UpdateUnitChangedEvent;
        public void RaiseUpdateUnitChangedEvent()
        {
            UpdateUnitChangedEvent?.Invoke();
        }
    }
}
