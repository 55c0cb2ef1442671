/*
 * Priority-ordered event dispatch. Subscribe converts the enum priority to an int and inserts the
 * handler before the first entry with a higher number, so lower numbers run first and equal
 * priorities run in subscription order. Unsubscribe removes entries holding an equal delegate.
 * Raise holds the same lock while calling handlers, so subscribers on other threads wait until the
 * raise ends.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Tools;

public abstract class TypedEventSourceBase<T1, T2, T3> where T2 : EventArgs where T3 : struct, Enum
{
	protected struct HandlerEntry
	{
		public TypedEventHandler<T1, T2> Handler;

		public int Priority;

		public HandlerEntry(TypedEventHandler<T1, T2> handler, int priority)
		{
			this.Handler = handler;
			this.Priority = priority;
		}
	}

	protected List<HandlerEntry> Handlers = new List<HandlerEntry>();

	public void Subscribe(TypedEventHandler<T1, T2> handler, T3 priority = default(T3))
	{
		if (handler == null)
		{
			return;
		}
		HandlerEntry item = new HandlerEntry(handler, System.Convert.ToInt32(priority));
		lock (Handlers)
		{
			// E.g. with priorities 0, 0, 5, a new 0 goes before the 5, after the existing zeros.
			for (int i = 0; i < Handlers.Count; i++)
			{
				if (item.Priority < Handlers[i].Priority)
				{
					Handlers.Insert(i, item);
					return;
				}
			}
			Handlers.Add(item);
		}
	}

	public void Unsubscribe(TypedEventHandler<T1, T2> handler)
	{
		if (handler == null)
		{
			return;
		}
		lock (Handlers)
		{
			// Every matching entry is removed, including duplicates left by repeated Subscribe
			// calls.
			Handlers.RemoveAll((HandlerEntry entry) => entry.Handler == handler);
		}
	}
}
public class TypedEventSource<T1, T2, T3> : TypedEventSourceBase<T1, T2, T3> where T2 : EventArgs where T3 : struct, Enum
{
	public void Raise(T1 sender, T2 args)
	{
		lock (Handlers)
		{
			// The snapshot keeps the loop stable if a handler subscribes or unsubscribes on the
			// same thread, where the lock lets it in again; such changes take effect from the next
			// Raise.
			HandlerEntry[] array = Handlers.ToArray();
			for (int i = 0; i < array.Length; i++)
			{
				array[i].Handler?.Invoke(sender, args);
			}
		}
	}
}
