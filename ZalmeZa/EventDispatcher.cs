using System;
using System.Collections.Generic;

/// <summary>
/// Subscriptions to an event whose handlers return an error code.
/// </summary>
public interface IEventDispatcher<TSender, TArgs, TError>
{
	IDisposable Subscribe(Func<TSender, TArgs, TError> handler);
}

/// <summary>
/// Calls each subscribed handler in turn; Raise returns the first result that is not the default.
/// </summary>
public class EventDispatcher<TSender, TArgs, TError> : IEventDispatcher<TSender, TArgs, TError>
{
	readonly List<Func<TSender, TArgs, TError>> _Handlers = new List<Func<TSender, TArgs, TError>>();

	public IDisposable Subscribe(Func<TSender, TArgs, TError> handler)
	{
		lock (_Handlers)
			_Handlers.Add(handler);
		return new Subscription(this, handler);
	}

	public TError Raise(TSender sender, TArgs args)
	{
		Func<TSender, TArgs, TError>[] handlers;
		lock (_Handlers)
			handlers = _Handlers.ToArray();
		TError result = default(TError);
		foreach (var handler in handlers)
		{
			var error = handler(sender, args);
			if (EqualityComparer<TError>.Default.Equals(result, default(TError)))
				result = error;
		}
		return result;
	}

	class Subscription : IDisposable
	{
		readonly EventDispatcher<TSender, TArgs, TError> _Owner;
		readonly Func<TSender, TArgs, TError> _Handler;

		public Subscription(EventDispatcher<TSender, TArgs, TError> owner, Func<TSender, TArgs, TError> handler)
		{
			_Owner = owner;
			_Handler = handler;
		}

		public void Dispose()
		{
			lock (_Owner._Handlers)
				_Owner._Handlers.Remove(_Handler);
		}
	}
}
