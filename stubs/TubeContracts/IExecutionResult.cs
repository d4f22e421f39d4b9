// Stand-in for the maker's TubeContracts assembly: IExecutionResult, the outcome and timing of an inspection step.
using System;

namespace TubeContracts.Inspection
{
    public interface IExecutionResult
    {
        bool HasFailed { get; }

        int Iterations { get; set; }

        TimeSpan TotalExecutionTime { get; set; }

        TimeSpan AverageExecutionTime { get; }

        string FailureMessage { get; set; }

        string ToFormattedString();
    }
}
