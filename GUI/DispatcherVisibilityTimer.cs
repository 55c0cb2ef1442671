/*
 * Runs an action on a dispatcher timer only while an element is visible. The timer starts enabled
 * according to the parent's current visibility, and visibility changes switch it on or off until
 * Dispose. Exceptions from the action are swallowed so the timer keeps ticking.
 */
using System;
using System.Windows;
using System.Windows.Threading;

using Dravidor.GUI.Portable.Abstractions;

public class DispatcherVisibilityTimer : IDisposable
{
	DispatcherTimer _pollingTimer;
	private readonly Action _periodicFunction;
	private bool _disposed;

	public bool IsRunning
	{
		get { return _pollingTimer.IsEnabled; }
		set { _pollingTimer.IsEnabled = value; }
	}

	public DispatcherVisibilityTimer(FrameworkElement parent, int periodMs, Action periodicFunction, DispatcherPriority? priority = null)
	{
		// If any argument is missing or periodMs is not positive, no timer is created and no
		// visibility monitoring is attached.
		if (parent != null && periodMs > 0 && periodicFunction != null)
		{
			_pollingTimer = new DispatcherTimerAdapter(periodMs, OnPeriodicFunctionInvoked, parent.IsVisible, priority);

			PortableSimpleControl.MonitorVisibility(parent, OnVisibilityChanged);
		}
		_periodicFunction = periodicFunction;
	}

	void OnPeriodicFunctionInvoked(object sender, EventArgs e)
	{
		try
		{
			if (_periodicFunction != null)
				_periodicFunction();
		}
		catch
		{
		}
	}

	public static DispatcherVisibilityTimer Create(FrameworkElement control, int periodMs, Action periodicFunction, DispatcherPriority? priority = null)
	{
		// A negative period still reaches the constructor, which then creates no timer.
		if (control == null || periodMs == 0)
			return null;
		return new DispatcherVisibilityTimer(control, periodMs, periodicFunction, priority);
	}

	public void Dispose()
	{
		// _disposed keeps later visibility changes from turning the timer back on. The visibility
		// subscription itself stays attached.
		_disposed = true;
		IsRunning = false;
	}

	void OnVisibilityChanged(bool isVisible)
	{
		_pollingTimer.IsEnabled = isVisible && !_disposed;
	}
}
