using System.Collections.Concurrent;

namespace TubeBase
{
    /// <summary>
    /// The queues the processing threads hand their results to; the view takes them one after another.
    /// </summary>
    public static class SequentialTasks
    {
        public static BlockingCollection<ShowDefectImageTask> ConcurrentTasks = new BlockingCollection<ShowDefectImageTask>(new ConcurrentQueue<ShowDefectImageTask>());

        /// <summary>The queue of the Q-Link roll map view.</summary>
        public static BlockingCollection<ShowDefectImageTask> ConcurrentTasksQLink = new BlockingCollection<ShowDefectImageTask>(new ConcurrentQueue<ShowDefectImageTask>());
    }
}
