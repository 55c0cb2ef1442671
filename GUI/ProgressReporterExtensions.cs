/*
 * Adapts an ITaskProgressReporter to the IProgressReporter and IDebugLogger interfaces. It maps
 * fractional progress to a fixed scale, sends debug lines and exceptions to the task log, and
 * forwards the abort flag.
 */
using System;
using MeldeTia.Settings;

public static class ProgressReporterExtensions
{
    public static IProgressReporter ToReporter(this ITaskProgressReporter tasks)
    {
        if (tasks == null)
            return null;
        return new TaskProgressReporter(tasks);
    }

    class TaskProgressReporter : IProgressReporter, IDebugLogger, IDisposable
    {
        private readonly ITaskProgressReporter _Tasks;

        public TaskProgressReporter(ITaskProgressReporter tasks)
        {
            _Tasks = tasks;
        }

        /// <summary>
        /// The fraction is scaled to parts of 10000 and truncated by the cast. Example: 0.25
        /// becomes 2500 of 10000. Without a fraction, only the text is reported.
        /// </summary>
        public void ReportProgress(string text, double? donefraction = null)
        {
            if (donefraction != null)
                _Tasks.ReportTaskProgress((long)(donefraction.Value * 10000), 10000, text);
            else
                _Tasks.ReportTaskProgress(text);
        }

        /// <summary>
        /// The priority argument is not used; every line is appended to the log.
        /// </summary>
        public void ReportDebugLine(string text, RetryMode priority = RetryMode.Never)
        {
            _Tasks.AppendLogLine(text);
        }

        /// <summary>
        /// A null description still produces the separator, for example ": Access denied".
        /// </summary>
        public void AttachException(Exception ex, string description = null)
        {
            _Tasks.AppendLogLine($"{description}: {ex.Message}");
        }

        public void Dispose()
        {
        }

        public bool AbortRequested => _Tasks.IsAborted;
    }
}
