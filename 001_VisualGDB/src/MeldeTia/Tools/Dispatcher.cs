using System;
using System.Collections.Concurrent;
using System.Threading;

namespace MeldeTia.Tools
{
	/// <summary>
	/// Runs actions one at a time, in order, on a thread of its own (the GUI thread of the
	/// plug-in); background work hands its results over with BeginInvoke, and timers tick on it.
	/// </summary>
	public class Dispatcher : IDisposable
	{
		readonly BlockingCollection<Action> _Normal = new BlockingCollection<Action>();
		readonly BlockingCollection<Action> _Background = new BlockingCollection<Action>();
		readonly Thread _Thread;

		public Dispatcher(string name = "Dispatcher")
		{
			_Thread = new Thread(Run) { IsBackground = true, Name = name };
			_Thread.Start();
		}

		public bool CheckAccess() => Thread.CurrentThread == _Thread;

		void Run()
		{
			BlockingCollection<Action>[] queues = { _Normal, _Background };
			while (!_Normal.IsCompleted)
			{
				Action action;
				try
				{
					BlockingCollection<Action>.TakeFromAny(queues, out action);
				}
				catch (ArgumentException)
				{
					return;
				}
				catch (InvalidOperationException)
				{
					return;
				}
				action();
			}
		}

		public void BeginInvoke(Action action, DispatchPriority priority)
		{
			if (_Normal.IsAddingCompleted)
				return;
			(priority == DispatchPriority.Background ? _Background : _Normal).Add(action);
		}

		public PollingTimer CreateTimer(int intervalMilliseconds, EventHandler handler, bool start)
		{
			PollingTimer timer = new PollingTimer(this, intervalMilliseconds, handler);
			if (start)
				timer.Start();
			return timer;
		}

		public void Dispose()
		{
			_Normal.CompleteAdding();
			_Background.CompleteAdding();
		}
	}

	/// <summary>
	/// A timer whose ticks run on its dispatcher; a tick is not queued while the previous one waits.
	/// </summary>
	public class PollingTimer : IDisposable
	{
		readonly Dispatcher _Dispatcher;
		readonly int _Interval;
		readonly EventHandler _Handler;
		readonly Timer _Timer;
		int _Pending;

		internal PollingTimer(Dispatcher dispatcher, int interval, EventHandler handler)
		{
			_Dispatcher = dispatcher;
			_Interval = interval;
			_Handler = handler;
			_Timer = new Timer(OnTick);
		}

		void OnTick(object state)
		{
			if (Interlocked.Exchange(ref _Pending, 1) == 0)
				_Dispatcher.BeginInvoke(() =>
				{
					Interlocked.Exchange(ref _Pending, 0);
					_Handler(this, EventArgs.Empty);
				}, DispatchPriority.Normal);
		}

		public void Start() => _Timer.Change(_Interval, _Interval);
		public void Stop() => _Timer.Change(Timeout.Infinite, Timeout.Infinite);
		public void Dispose() => _Timer.Dispose();
	}
}
