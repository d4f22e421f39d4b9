/*
 * Runs queued actions one at a time, in the order they were added, on a single background task
 * started by the constructor. Stop cancels the consuming loop; once that loop ends, Enqueue
 * refuses new actions by returning false.
 */
using NLog;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace TubeBase.Services
{
  public class AsyncEventQueueService : IAsyncEventQueueService
  {
    private static NLog.Logger logger = LogManager.GetCurrentClassLogger();
    private BlockingCollection<Action> queue = new BlockingCollection<Action>();
    private CancellationTokenSource source = new CancellationTokenSource();
    /// <summary>
    /// Cleared only when the consumer loop exits, so actions added between Stop and that moment are
    /// accepted but never run.
    /// </summary>
    private bool running = true;

    public ServiceType ServiceType => ServiceType.AsyncEventQueueService;

    public AsyncEventQueueService()
    {
      this.Register();
      // Started from the constructor, so actions can be queued as soon as the service exists.
      Task.Run(() => Execute());
    }

    /// <summary>
    /// This method enqueues the action and lets it execute asynchronously by the execution task.
    /// If the service is not running anymore <c>false</c> is returned.
    /// </summary>
    public bool Enqueue(Action action)
    {
      if (!running) { return false;  }
      queue.Add(action);
      return true;
    }

    public void Stop()
    {
      source.Cancel();
    }

    private void Execute()
    {
      try
      {
        // Blocks while the queue is empty; cancelling the token ends the wait with
        // OperationCanceledException.
        foreach (var asyncAction in queue.GetConsumingEnumerable(source.Token))
        {
          try
          {
            asyncAction.Invoke();
          }
          catch (Exception e)
          {
            // A throwing action is logged and skipped, so one failure does not end the loop.
            logger.Error(e, "Error executing asynchronous task. Continuing with next asynchronous task.");
          }
        }
      }
      catch (OperationCanceledException e)
      {
        logger.Info(e, "Asynchronous execution task was stopped.");
      }
      this.running = false;
    }
  }
}
