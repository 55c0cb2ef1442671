/*
 * A TaskDispatcher that runs every dispatched action and result request inline on the calling
 * thread, with no timer support, since CreateTimer returns null.
 */
using System;

using Dravidor;
using MeldeTia.Tasks;


public class SynchronousDispatcher : TaskDispatcher
{
	public SynchronousDispatcher(ILogger2 logger)
	{
		ErrorLog = logger;
	}

	public override bool RunsSynchronously
	{
		get{ return true;}
	}

	protected override void DispatchAction(Action action, ViewMode flags)
	{
		action();
	}

	protected override object DispatchForResult(Func<object> action)
	{
		return action();
	}

	public override IService CreateTimer(double delayMilliseconds, EventHandler action, bool restartTimerIfAlreadyStarted)
	{
		return null;
	}
}
