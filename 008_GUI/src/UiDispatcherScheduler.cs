using System;
using System.Threading;
using System.Windows.Threading;

public class UiDispatcherScheduler : ActionDispatcher
{
	public readonly Dispatcher UiDispatcher;

	public UiDispatcherScheduler()
	{
		// Must be constructed on the UI thread, since CurrentDispatcher creates a dispatcher for
		// whatever thread calls it.
		UiDispatcher = Dispatcher.CurrentDispatcher ?? throw new Exception("Dispatcher not present");
	}

	public override bool IsOnUiThread => UiDispatcher.CheckAccess();

	protected override void PostAction(Action action, DelayPriority options)
	{
		// OnIdle maps to ContextIdle so the action runs after layout and render work; otherwise
		// the default Normal priority is used.
		if ((options & DelayPriority.OnIdle) != 0)
			UiDispatcher.BeginInvoke(action, DispatcherPriority.ContextIdle);
		else
			UiDispatcher.BeginInvoke(action);
	}

	protected override object InvokeFunc(Func<object> function)
	{
		return UiDispatcher.Invoke(function);
	}

	public override ITimer CreateTimer(double intervalMs, EventHandler handler, bool start)
	{
		return new DispatcherTimerAdapter(intervalMs, handler, start, null, UiDispatcher);
	}

	/// <summary>
	/// Compares against managed thread id 1 and not the captured dispatcher, so this can differ
	/// from IsOnUiThread.
	/// </summary>
	public static bool IsMainThread() => Thread.CurrentThread.ManagedThreadId == 1;
}
