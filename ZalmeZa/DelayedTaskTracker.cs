/*
 * Holds the task to display and can delay showing it. A timer created through the dispatcher
 * publishes the pending task once it fires. Every SetTask call first discards the old timer and
 * the pending task. For example, SetTask(a, 2) followed by SetTask(null) before the timer fires
 * means a is never shown.
 */
using MeldeTia.Tasks;
using MeldeTia.Tools;
using System;

public class DelayedTaskTracker : NotifyPropertyChangedImpl, ITaskHolder
{
	private IRunningTask _Task;
	private IRunningTask _Pending;
	private IService _Timer;
	private readonly TaskDispatcher _Dispatcher;

	public DelayedTaskTracker(TaskDispatcher dispatcher)
	{
		_Dispatcher = dispatcher;
	}

	public IRunningTask Task => _Task;
	/// <summary>
	/// Displays the given task only after it's been there for over a certain number of seconds.
	/// </summary>
	public void SetTask(IRunningTask task, double afterTimeout = 0)
	{
		if (_Timer != null)
		{
			_Timer.Stop();
			_Timer = null;
		}

		_Pending = null;

		if (task == null || afterTimeout <= 0 || _Dispatcher == null)
		{
			_RichSet(task);
			return;
		}

		_Pending = task;

		_Timer = _Dispatcher.CreateTimer(afterTimeout, _OnTimer, true);
	}

	/// <summary>
	/// Raises the Task change notification only when the reference actually changes.
	/// </summary>
	private void _RichSet(IRunningTask task)
	{
		if (_Task == task)
			return;
		_Task = task;
		OnPropertyChanged(nameof(Task));
	}

	private void _OnTimer(object sender, EventArgs e)
	{
		_Timer.Stop();
		IRunningTask toSet = _Pending;
		_Pending = null;
		_Timer = null;
		_RichSet(toSet);
	}
}
