/*
 * Tracks at most one background task from a TaskDispatcher and exposes its status and running
 * state as bindable properties. Start replaces the current task, and Status is raised again
 * whenever the task's StatusMessage changes.
 */
using System;

using Dravidor;
using MeldeTia.Tasks;
using MeldeTia.Tools;


public class StatusTracker :NotifyPropertyChangedImpl
{
    readonly TaskDispatcher m_ThreadingModel;
	IRunningTask m_RunningTask;
	public StatusTracker(TaskDispatcher threadingModel)
	{
		m_ThreadingModel = threadingModel;
	}

	public StatusMessage Status
	{
		get
		{
        return m_RunningTask?.StatusMessage;
		}
	}

	public bool IsRunning
	{
		get { return m_RunningTask?.IsRunning ?? false; }
	}

	public void Cancel3()
	{
		m_RunningTask?.Cancel();
	}

	public void Start(Action<IPersistableNode> action, StatusMessage StatusMessage = null)
	{
        // Cancel only signals the old task, so it may still be running while the new one starts.
        m_RunningTask?.Cancel();
        // After the action returns, the task's status is cleared with Attach(null); if the action
        // throws, that step is skipped and the error status set by the task stays.
        m_RunningTask = m_ThreadingModel.RunBackgroundTask((task) => {
            {
                action(task);
                task?.Attach(null);
            }
        }, StatusMessage);
		m_RunningTask.PropertyChanged += M_RunningTask_PropertyChanged;
		OnPropertyChanged(nameof(Status));
		}

	private void M_RunningTask_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if(e.PropertyName == nameof(MeldeTia.Tasks.IRunningTask.StatusMessage))
			OnPropertyChanged(nameof(Status));
	}

	public bool TryWait2(int millisecondsTimeout)
	{
		// False when no task has been started.
		return m_RunningTask?.TryWait(millisecondsTimeout) ?? false;
	}
}
