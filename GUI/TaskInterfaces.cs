/*
 * Contracts for running work alongside the GUI. A dispatcher can either queue an Action or invoke
 * a Func and return its value. A progress reporter adds progress text and counts, stages,
 * skipping, completion, logging and an Aborted event. TaskFunc takes such a reporter and returns
 * the result.
 */
using System;
using System.Threading;

public interface IGuiDispatcher
{
	void QueueGUIAction(Action action);
	T1 InvokeGUIAction<T1>(Func<T1> action);
}

public interface ITaskProgressReporter : IGuiDispatcher
{
	void ReportTaskProgress(string text = null);
	void ReportTaskProgress(long done, long total, string text = null);
	int CurrentStage { get; set; }
	void SkipCurrentTask();
	void ReportTaskCompletion(bool success);
	void FlagTaskAsSkipped(int stage);
	void AppendLogLine(string line);
	bool IsAborted { get; }
	event ThreadStart Aborted;
	bool ThrowIfCanceled { get; set; }
}

public interface ILoggedTaskProgress : ITaskProgressReporter, IGuiDispatcher
{
	void AppendLogLines(string[] lines);
}

public delegate T1 TaskFunc<T1>(ITaskProgressReporter reporter);
