/*
 * Builds a DispatcherTimer from a millisecond interval, using Normal priority and the calling
 * thread's dispatcher when none is given, and exposes Start and Stop through IService.
 */
using System;
using System.Windows.Threading;

public class DispatcherTimerAdapter : DispatcherTimer, IService
{
	public DispatcherTimerAdapter(double timeoutMs, EventHandler handler, bool enabled, DispatcherPriority? priority = null, System.Windows.Threading.Dispatcher dispatcher = null) : base(TimeSpan.FromMilliseconds(timeoutMs), priority ?? DispatcherPriority.Normal, handler, dispatcher ?? DefaultDispatcher)
	{
		// The base constructor that takes a handler starts the timer, so this line is what leaves
		// it stopped when enabled is false.
		IsEnabled = enabled;
	}

	public static System.Windows.Threading.Dispatcher DefaultDispatcher { get { return System.Windows.Threading.Dispatcher.CurrentDispatcher; } }

	void IService.Start()
	{
		Start();
	}

	void IService.Stop()
	{
		Stop();
	}
}
