/*
 * Holds the shift and quality found by a pattern search, together with timing and failure text,
 * and formats them for display; a quality of 0 or less counts as failed.
 */
using System;
using System.Text;
using TubeContracts.Inspection;

namespace TubeBase.PatternMatching
{
    public class PatternMatchingResult : IExecutionResult
    {
        public PatternMatchingResult() { }

        public PatternMatchingResult(int bestX, int bestY, double quality)
        {
            BestMatchX = bestX;
            BestMatchY = bestY;
            Quality = quality;
        }

        public double BestMatchX { get; private set; }
        public double BestMatchY { get; private set; }
        public double Quality { get; private set; }
        public bool HasFailed
        {
            // FastPatternSearch sets quality to 1 - lowest / max difference, so its results reach
            // this only at the worst possible score or below.
            get { return Quality <= 0.0; }
        }

        public int Iterations { get; set; }
        public TimeSpan TotalExecutionTime { get; set; }
        public string FailureMessage { get; set; }

        /// <summary>
        /// Average per iteration in whole ticks; Iterations must be set to a positive count before
        /// this is read.
        /// </summary>
        public TimeSpan AverageExecutionTime { get { return TimeSpan.FromTicks(TotalExecutionTime.Ticks / Iterations); } }

        public string ToFormattedString()
        {
            StringBuilder sb;
            // A custom FailureMessage replaces the generic heading only when the search failed.
            if (HasFailed && !String.IsNullOrEmpty(FailureMessage))
            {
                sb = new StringBuilder(FailureMessage);
            }
            else
            {
                sb = new StringBuilder(HasFailed ? "Pattern search failed!" : "Pattern search was successfull!");
            }
            
            sb.AppendLine();
            // "N3" prints three decimals with the current culture's separators.
            sb.AppendFormat("Quality: {0}", Quality.ToString("N3"));
            sb.AppendLine();
            sb.AppendFormat("Best X: {0}, Best Y: {1}", BestMatchX.ToString("N3"), BestMatchY.ToString("N3"));
            sb.AppendLine();
            sb.AppendFormat("Average: {0} ms, Total: {1} ms", AverageExecutionTime.TotalMilliseconds.ToString("N2"), TotalExecutionTime.TotalMilliseconds.ToString("N2"));

            return sb.ToString();
        }
    }
}
