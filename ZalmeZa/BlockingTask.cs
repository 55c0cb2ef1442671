/*
 * Carries task results and failures, and builds derived tasks from existing ones. TaskOutcome
 * holds either a value or an error, and turns that error into an exception when the value is read.
 * CompletedTask stands for a result that is known before any waiting starts. Select wraps a task
 * in a MappedTask, which forwards state, events, cancellation and waiting to its parent and
 * transforms the parent's result on first read after completion. OnComplete hands the result to a
 * callback without blocking.
 */
using MeldeTia.Tasks;
using System;
using System.ComponentModel;

public struct TaskOutcome<T1>
{
	public readonly T1 Value;
	public readonly Exception Error;
	public readonly bool WasCancelled;
	public bool IsSuccess => Error == null;

	/// <summary>
	/// Returns when there is no error. If the cancel flag is set it throws a new
	/// OperationCanceledException, and an error that is already a cancellation is rethrown as it
	/// is. Any other error is wrapped in a TargetInvocationException with the original error as its
	/// InnerException.
	/// </summary>
	public void ThrowIfFailed()
	{
		if (Error == null)
			return;

		if (WasCancelled)
			throw new OperationCanceledException();

		if (Error is OperationCanceledException)
			throw Error;

		throw new System.Reflection.TargetInvocationException(Error);
	}

	/// <summary>
	/// Throws the exception if the task has failed (or is canceled), or returns the result.
	/// </summary>
	public T1 GetValue()
	{
		ThrowIfFailed();
		return Value;
	}

	public TaskOutcome(T1 result, Exception ex, bool isCanceled = false)
	{
		Value = result;
		Error = ex;
		WasCancelled = isCanceled;
	}
}

/// <summary>
/// Is complete from the moment it is constructed, so TryWait returns true at once and Cancel does
/// nothing. Its events are never raised, and OnComplete takes its immediate branch for it.
/// </summary>
public class CompletedTask<T1> : IResultTask<T1>, IRunningTask, INotifyPropertyChanged
{
	readonly T1 _Result;

	public CompletedTask(T1 result)
	{
		_Result = result;
	}

	public T1 Result => _Result;

	public bool IsCompleted => true;

	public bool IsRunning => false;

	public StatusMessage StatusMessage => null;


#pragma warning disable CS0067 //The event is never used
	public event EventHandler Completed;
	public event PropertyChangedEventHandler PropertyChanged;
#pragma warning restore


	public void Cancel()
	{ }

	public bool TryWait(int millisecondsTimeout)
	{
		return true;
	}
}

public static class TaskExtensions
{
	public static IResultTask<T2> Select<T1, T2>(this IResultTask<T1> t, Func<T1, T2> transform)
	{
		if (t == null)
			return null;
		return new MappedTask<T1, T2>(t, transform);
	}

	public static IResultTask<T1> OnComplete<T1>(this IResultTask<T1> t, Action<T1> resultProcessor)
	{
		if (t == null)
			return null;

		// If the task is already done, the processor runs synchronously on the calling thread.
		// Otherwise it runs once, from the Completed handler, or on the calling thread if the task
		// finished while the handler was being attached.
		if (t.IsCompleted)
			resultProcessor(t.Result);
		else
		{
			EventHandler callback = null;
			// The processor can be reached both from the event and from the recheck below, on
			// different threads; the atomic swap of this flag lets only the first of them run it.
			int ran = 0;
			// The handler detaches itself before doing anything else, so later Completed raises do
			// not call it again.
			callback = delegate { t.Completed -= callback; if (System.Threading.Interlocked.Exchange(ref ran, 1) == 0) resultProcessor(t.Result); };
			t.Completed += callback;
			if (t.IsCompleted)
				callback(t, EventArgs.Empty);
		}
		return t;
	}

	internal class MappedTask<T1, T2> : IResultTask<T2>, IRunningTask, INotifyPropertyChanged
	{
		readonly IResultTask<T1> _Parent;
		readonly Func<T1, T2> _Transform;
		bool _CalculatedResult;
		T2 _CalculatedResultValue;

		public MappedTask(IResultTask<T1> parent, Func<T1, T2> transform)
		{
			_Parent = parent;
			_Transform = transform;
			_Parent.PropertyChanged += OnParentPropertyChanged;
		}

		public T2 Result
		{
			get
			{
				// The result is cached only once the parent has completed. Reads made before that
				// return default(T2) without caching, so a later read still runs the transform.
				if (!_CalculatedResult)
				{
					if (!_Parent.IsCompleted)
						return default(T2);
					else
					{
						_CalculatedResult = true;
						_CalculatedResultValue = _Transform(_Parent.Result);
					}
				}
				return _CalculatedResultValue;
			}
		}

		public bool IsRunning => _Parent.IsRunning;
		public bool IsCompleted => _Parent.IsCompleted;
		public StatusMessage StatusMessage => _Parent.StatusMessage;
		/// <summary>
		/// Subscriptions are passed straight to the parent, so handlers see the parent task as the
		/// sender rather than this wrapper.
		/// </summary>
		public event EventHandler Completed
		{
			add
			{
				_Parent.Completed += value;
			}
			remove
			{
				_Parent.Completed -= value;
			}
		}
		public event PropertyChangedEventHandler PropertyChanged;

		public void Cancel() => _Parent.Cancel();
		public bool TryWait(int dwTimeout) => _Parent.TryWait(dwTimeout);
		/// <summary>
		/// Re-raises the parent's property changes with this wrapper as the sender.
		/// </summary>
		void OnParentPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			PropertyChanged?.Invoke(this, e);
		}
	}
}
