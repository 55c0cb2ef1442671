/*
 * Extension helpers that turn counts into progress ratios for reporters and persistable entries,
 * and run an action inside a TaskStage. ProgressReporterAdapter lets an entry serve as an
 * IDebugLogger or IProgressReporter: progress goes to the entry's Kind, log lines are appended
 * there, and abort requests come from the entry's cancellation flag.
 */
using System;

public static class ProgressExtensions
{
	public static void ThrowIfAbortRequested(this IProgressReporter cb)
	{
		if (cb.AbortRequested)
			throw new OperationCanceledException();
	}
	/// <summary>
	/// A total of zero or less gives a null ratio instead of dividing by zero.
	/// </summary>
	public static void ReportRatio(this IProgressReporter cb, string msg, long progressCurrent, long progressTotal)
	{
		if (progressTotal <= 0)
		{
			cb.ReportProgress(msg, null);
		}
		else
			cb.ReportProgress(msg, (double)progressCurrent / progressTotal);

	}

	/// <summary>
	/// Any exception is swallowed after it is recorded through Fail. Finish still runs, but it only
	/// changes a stage that is still Running, so a failed stage stays Failed.
	/// </summary>
	public static bool TryRun(this TaskStage stage, Action operation)
	{
		stage.Start();
		try
		{
			operation();
			return true;
		}
		catch (Exception ex)
		{
			stage.Fail(ex);
			return false;
		}
		finally
		{
			stage.Finish();
		}
	}

	/// <summary>
	/// The current value is clamped into the range 0 to total. For example, 150 of 100 reports 1.0
	/// and -5 of 100 reports 0. A total of zero or less reports -1.0.
	/// </summary>
	public static void ReportProgressRatio(this IPersistableEntry entry, long progressCurrent, long progressTotal, string text)
	{
		if (progressCurrent > progressTotal)
			progressCurrent = progressTotal;
		if (progressCurrent < 0)
			progressCurrent = 0;

		if (progressTotal <= 0)
		{
			ReportProgressRatio(entry, -1.0, text);
			return;
		}

		ReportProgressRatio(entry, (double)progressCurrent / progressTotal, text);
	}

	public static void ReportProgressRatio(this IPersistableEntry entry, double progress, string text = null)
	{
		entry.Kind?.SetProgress(progress, text);
	}

	public static void ReportDebugLine2(this IPersistableEntry entry, string text, RetryMode level = RetryMode.Never)
	{
		entry.Kind?.AppendLog(text, level);
	}

	public static IDebugLogger AsProgressReporter(this IPersistableEntry entry)
	{
		if (entry == null)
			return null;
		return new ProgressReporterAdapter(entry);
	}

	class ProgressReporterAdapter : IDebugLogger, IProgressReporter, IDisposable
	{
		readonly IPersistableEntry _Entry;

		public ProgressReporterAdapter(IPersistableEntry entry)
		{
			_Entry = entry;
		}

		/// <summary>
		/// A null progress becomes -1.0, the same value the count-based overload sends when the
		/// total is unknown.
		/// </summary>
		public void ReportProgress(string text, double? progress = null)
		{
			ReportProgressRatio(_Entry, progress.GetValueOrDefault(-1.0), text);
		}

		public void ReportDebugLine(string text, RetryMode level = RetryMode.Never)
		{
			ReportDebugLine2(_Entry, text, level);
		}

		/// <summary>
		/// The text is simply concatenated with the message, so a null text produces ": " followed
		/// by the message.
		/// </summary>
		public void AttachException(Exception ex, string text = null)
		{
			ReportDebugLine2(_Entry, text + ": " + ex.Message, RetryMode.Once);
		}

		public void Dispose()
		{
		}

		public bool AbortRequested => _Entry.IsCancelled;
	}
}
