using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Shutdown registry. After CloseAndInvokeAll, IsCancelled stays true and later subscriptions run
/// at once instead of being stored.
/// </summary>
public class ShutdownHooks : ISubscribable, ICancellationFlag
{
	HashSet<HookRegistration> _Set = new HashSet<HookRegistration>();
	object _Lock = new object();
	public ShutdownHooks()
	{ }

	public bool IsCancelled { get; private set; }

	public void CloseAndInvokeAll()
	{
		Action[] actions;
		lock (_Lock)
		{
			IsCancelled = true;
			// Callbacks are copied under the lock and invoked outside it, so a callback may
			// dispose its registration or subscribe without deadlocking.
			actions = _Set.Select((op => op.Callback)).ToArray();
			// Only registrations made with runOnClose stay in the set; the rest are dropped here.
			_Set.RemoveWhere((op => !op.RunOnClose));
		}
		foreach (var a in actions)
		{
			// Each callback's exceptions are swallowed so one failing hook cannot stop the others
			// from running.
			try
			{
				a?.Invoke();
			}
			catch
			{ }
		}
	}

	class HookRegistration : IDisposable
	{
		public Action Callback { get; }
		public bool RunOnClose { get; }
		private ShutdownHooks _Source;
		public HookRegistration(ShutdownHooks source, Action op, bool runOnClose)
		{
			_Source = source;
			Callback = op;
			RunOnClose = runOnClose;
			lock (_Source._Lock)
			{
				_Source._Set.Add(this);
			}
		}

		public void Dispose()
		{
			lock (_Source._Lock)
			{
				_Source._Set.Remove(this);
			}
		}
	}

	/// <summary>Registers the specified callback to be invoked when CloseAndInvokeAll() is called.
	/// If the hooks have already been closed, the callback is invoked immediately.</summary>
	/// <param name="operation">The callback to invoke on close.</param>
	/// <param name="runOnClose">If true, the registration stays in the set after closing until it is disposed.</param>
	/// <returns>The registration (dispose it to remove the callback), or null if the hooks have already been closed.</returns>
	public IDisposable Subscribe(Action operation, bool runOnClose = false)
	{
		lock (_Lock)
		{
			if (!IsCancelled)
				return new HookRegistration(this, operation, runOnClose);
		}

		// Runs outside the lock, so a late subscriber's callback can itself call back into this
		// object.
		operation?.Invoke();
		return null;
	}
}
