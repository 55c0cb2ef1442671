/*
 * Accumulates appended text in one string and pushes each subscriber only the part it has not yet
 * received, tracked by a per-subscription offset. The subscriber list's lock guards both the
 * buffer and the list. Callbacks run outside that lock, on a snapshot of the subscribers, each
 * under its own subscription's lock. Subscribe delivers the existing text at once and returns a
 * handle whose disposal removes the subscription.
 */
using System;
using System.Collections.Generic;


public class ChangeNotifier
{
	string _full = "";
	readonly List<BufferSubscription> _subscribers = new List<BufferSubscription>();

	class BufferSubscription
	{
		readonly ChangeNotifier _parent;
		public readonly OutputCallback callback;
		public int offset;

		public BufferSubscription(ChangeNotifier parent, OutputCallback callback)
		{
			_parent = parent;
			this.callback = callback;
		}

		public void Flush(string text)
		{
			lock (this)
			{
				// A snapshot no longer than what was already delivered sends nothing; with offset
				// 10 and 15 characters of text, only the last 5 are passed and offset becomes 15.
				if (offset >= text.Length)
					return;
				string newText = text.Substring(offset);
				callback(_parent, newText);
				offset = text.Length;
			}
		}
	}

	public delegate void OutputCallback(ChangeNotifier parent, string newText);

	public string Text
	{
		get
		{
			lock (_subscribers)
			{
				return _full;
			}
		}
	}

	public void Append(string text)
	{
		BufferSubscription[] copy;
		string fullText = null;
		lock (_subscribers)
		{
			_full += text;
			copy  = _subscribers.ToArray();
			if (copy.Length > 0)
				fullText = _full;
		}
		foreach (var sub in copy)
			sub.Flush(fullText);
	}

	public IDisposable Subscribe(OutputCallback handler)
	{
		BufferSubscription sub = new BufferSubscription(this, handler);
		string initialContent = null;
		lock (_subscribers)
		{
			_subscribers.Add(sub);
			initialContent = _full;
		}
		sub.Flush(initialContent);
		return new DisposeHelper(() =>
		{
			lock (_subscribers)
				_subscribers.Remove(sub);
		});
	}
}
