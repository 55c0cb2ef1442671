/*
 * Calls an action periodically, but only while an element is loaded. The timer starts enabled
 * according to IsLoaded and is re-synced on each Loaded and Unloaded event. Exceptions from the
 * action are swallowed.
 */
using System;
using System.Windows;
using System.Windows.Threading;

public class LoadedTimer
{
	DispatcherTimer _pollingTimer;
	private readonly Action _onPartialTimeout;

	public LoadedTimer(FrameworkElement parent, int pollingIntervalMs, Action onPartialTimeout)
	{
		if (parent != null && pollingIntervalMs > 0 && onPartialTimeout != null)
		{
			_pollingTimer = new DispatcherTimerAdapter(pollingIntervalMs, OnPartialPollingTimeout, parent.IsLoaded, DispatcherPriority.Normal);

			// Both handlers read parent.IsLoaded instead of setting a fixed value. These
			// subscriptions are never removed, so they keep the timer reachable from the element.
			parent.Loaded += (_, __) => _pollingTimer.IsEnabled = parent.IsLoaded;
			parent.Unloaded += (_, __) => _pollingTimer.IsEnabled = parent.IsLoaded;
		}
		_onPartialTimeout = onPartialTimeout;
	}

	void OnPartialPollingTimeout(object sender, EventArgs e)
	{
		try
		{
			if (_onPartialTimeout != null)
				_onPartialTimeout();
		}
		catch
		{
		}
	}

	public static LoadedTimer Create(FrameworkElement control, int pollingIntervalMs, Action onPartialTimeout)
	{
		// Returns null for a null control or a zero interval; a negative interval creates an
		// instance without a timer.
		if (control == null || pollingIntervalMs == 0)
			return null;
		return new LoadedTimer(control, pollingIntervalMs, onPartialTimeout);
	}
}
