/*
 * Immutable record of one ParallelTaskManager.Process run: the first task's name, the task count,
 * the summed per-task milliseconds and the wall-clock milliseconds.
 */
namespace TubeBase.ImageProcessing
{
    public class ParallelTaskResult
    {
        public readonly string TaskName;
        public readonly int NumberOfTasks;

        public readonly int MillisecondsElapsedSequential;
        public readonly int MillisecondsElapsedParallel;

        public ParallelTaskResult(string taskName, int numberOfTasks, int sequentialProcessingTime, int parallelProcessingTime)
        {
            TaskName = taskName;
            NumberOfTasks = numberOfTasks;
            MillisecondsElapsedSequential = sequentialProcessingTime;
            MillisecondsElapsedParallel = parallelProcessingTime;
        }

    }
}
