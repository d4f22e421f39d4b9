/*
 * Splits an image into a grid of partitions, creates one task of type T per cell, and runs them
 * all concurrently on the same buffers. Process returns two timings: the sum of the milliseconds
 * each task reports for its own run, and the wall-clock time of the whole parallel run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace TubeBase.ImageProcessing
{
    public class ParallelTaskManager<T> where T : ImageTask, new()
    {
        protected List<T> tasks = new List<T>();
        protected Stopwatch stopWatch = new Stopwatch();

        public ParallelTaskManager(int numberOfHorizontalPartitions, int numberOfVerticalPartitions,
            int imageWidth, int imageHeight)
        {
            // Each task gets its index i and the grid dimensions; Partition decides which region
            // that task covers.
            int num = numberOfHorizontalPartitions * numberOfVerticalPartitions;

            for (int i = 0; i < num; ++i)
            {
                T task = new T();
                task.Partition(i, numberOfHorizontalPartitions, numberOfVerticalPartitions, imageWidth, imageHeight);
                tasks.Add(task);
			}
        }
        public List<T> Tasks => tasks;

        public ParallelTaskResult Process(
			IntPtr sourceImagePointer,
			IntPtr targetImagePointer,
			int stride,
			int width,
			int height)
		{
            int elapsedMillisecondsSeq = 0;
            stopWatch.Restart();

            // Each worker keeps its own running total, starting at 0. The totals are merged with
            // Interlocked.Add because the final delegates can run on several threads at once.
            Parallel.ForEach(tasks,
                () => 0,
                (t, loopState, localSum) => {
                    var result = t.Run(sourceImagePointer, targetImagePointer, stride, width, height);
                    localSum += result.ProcessingTime.Milliseconds;
                    return localSum;
                },
                localSum => Interlocked.Add(ref elapsedMillisecondsSeq, localSum)
            );

            stopWatch.Stop();

            // The name comes from the first task, so at least one partition is required, meaning
            // both grid counts must be positive.
            return new ParallelTaskResult(tasks[0].Name, tasks.Count, elapsedMillisecondsSeq, (int)stopWatch.ElapsedMilliseconds);
		}
    }
}
