using System;
using System.Threading;
using System.Windows.Threading;

public class UiDispatcherScheduler : TaskDispatcher
{
	public readonly System.Windows.Threading.Dispatcher UiDispatcher;

	public UiDispatcherScheduler()
	{
		// Must be constructed on the UI thread, since CurrentDispatcher creates a dispatcher for
		// whatever thread calls it.
		UiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher ?? throw new Exception("Dispatcher not present");
	}

	public override bool RunsSynchronously => UiDispatcher.CheckAccess();

	protected override void DispatchAction(Action action, ViewMode options)
	{
		// Detailed (a delayed update) maps to ContextIdle so the action runs after layout and render work; otherwise
		// the default Normal priority is used.
		if ((options & ViewMode.Detailed) != 0)
			UiDispatcher.BeginInvoke(action, DispatcherPriority.ContextIdle);
		else
			UiDispatcher.BeginInvoke(action);
	}

	protected override object DispatchForResult(Func<object> function)
	{
		return UiDispatcher.Invoke(function);
	}

	public override IService CreateTimer(double intervalMs, EventHandler handler, bool start)
	{
		return new DispatcherTimerAdapter(intervalMs, handler, start, null, UiDispatcher);
	}

	/// <summary>
	/// Compares against managed thread id 1 and not the captured dispatcher, so this can differ
	/// from RunsSynchronously.
	/// </summary>
	public static bool IsMainThread() => Thread.CurrentThread.ManagedThreadId == 1;
}
