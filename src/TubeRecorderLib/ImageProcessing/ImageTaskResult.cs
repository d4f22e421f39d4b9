/*
 * Collects the outcome of one task run: the task name, any number of timing entries and the
 * exception, if one was caught. ProcessingTime adds up the tick counts of all entries, and
 * Succeeded holds exactly when no exception was stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TubeBase.ImageProcessing
{
    public class ImageTaskResult
    {
        public ImageTaskResult(string taskName)
        {
            this.TaskName = taskName;
        }

        public List<TimeSpan> ProcessingTimes { get; protected set; } = new List<TimeSpan>();

        /// <summary>
        /// Gets the total processing time. If there is no processing time, a zero time span is returned. 
        /// </summary>
        public TimeSpan ProcessingTime
        {
            get
            {
                if (ProcessingTimes.Count == 0)
                {
                    return new TimeSpan();
                }

                // Summing ticks keeps full precision: 1.5 ms and 2.5 ms give 4 ms.
                return new TimeSpan(ProcessingTimes.Sum(x => x.Ticks));
            }
        }

        public string TaskName { get; private set; }

        /// <summary>
        /// Set by the Run method of ImageTask when Execute throws.
        /// </summary>
        public Exception Exception { get; internal set; }

        public bool Succeeded { get { return Exception == null; } }

        public void AddProcessingTime(TimeSpan timeToAdd)
        {
            ProcessingTimes.Add(timeToAdd);
        }
    }
}
