/*
 * Base for dispatchers that run delegates on a target context through the abstract DispatchAction
 * and DispatchForResult, or inline when RunsSynchronously is true, and report uncaught exceptions
 * to ErrorLog. It also starts background work: QueueBackground uses the thread pool and can run
 * actions that share a serialization context one after another, while the BackgroundTask family
 * gives each task its own thread. Task results and errors come back through InvokeOrDispatch, so
 * completers, status errors and OnError run on the dispatcher's context rather than on the worker
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

using Dravidor;
using MeldeTia.Tasks;
using MeldeTia.Tools;


public abstract class TaskDispatcher
{
	ILogger2 m_Logger;


	public ILogger2 ErrorLog
	{
		get { return m_Logger; }
		set { m_Logger = value; }
	}


	public abstract bool RunsSynchronously
	{
		get;
	}

	protected abstract object DispatchForResult(Func<object> action);

	protected abstract void DispatchAction(Action action, ViewMode flags);
	public abstract IService CreateTimer(double delayMilliseconds, EventHandler action, bool restartTimerIfAlreadyStarted);


	public void InvokeOrDispatch(Action action, ViewMode flags = ViewMode.Default)
	{
		Action<Exception> guardedInvoke = (arg) =>
		{
			try
			{
				action();
			}
			catch (Exception ex)
			{
				ErrorLog?.ReportError(ex, "uncaught exception from invoked delegate", LineFlags.Default);
			}
		};

		// Compact makes the guarded action run immediately, but only on a synchronous dispatcher;
		// otherwise it goes to DispatchAction, which may run it later. In either case exceptions
		// are logged and never reach the caller.
		if (RunsSynchronously && ((flags & ViewMode.Compact) != 0))
			guardedInvoke(null);
		else
			DispatchAction(() => guardedInvoke(null), flags);
	}

	/// <summary>
	/// Returns the function's value, or DefaultValue if it throws; the exception is then logged and
	/// passed to exceptionHandler. With silent set on a synchronous dispatcher, the filter lets the
	/// exception escape to the caller unlogged, while the dispatched path always catches it.
	/// </summary>
	public T1 TryInvoke<T1>(Func<T1> function, Action<Exception> exceptionHandler = null, T1 DefaultValue = default(T1), bool silent = false)
	{
		Exception ex = null;
		T1 ret;
		if (RunsSynchronously)
		{
			try
			{
				ret = function();
			}
			catch (Exception e) when (!silent)
			{
				ex = e;
				ret = DefaultValue;
			}
		}
		else
		{
			// The dispatched delegate records the exception in ex through the closure, and the
			// check below reads it after DispatchForResult returns.
			ret = (T1)DispatchForResult(() => {
				try
				{
					return function();
				}
				catch (Exception e)
				{
					ex = e;
					return DefaultValue;
				}
			});
		}

		if (ex != null)
		{
			ErrorLog?.ReportError(ex, "invoked operation raised an exception", LineFlags.Default);
			if (exceptionHandler != null)
				exceptionHandler(ex);
		}
		return ret;
	}

	public T1 RunSilently<T1>(Func<T1> function)
	{
		// Makes failures reach the caller: OperationCanceledException is rethrown as it is, and
		// anything else is wrapped in TargetInvocationException after being logged. On a
		// synchronous dispatcher, silent lets the original exception escape before this handler is
		// reached.
		return TryInvoke(function, (e) =>
		{
			if (e is OperationCanceledException)
				throw e;
			throw new TargetInvocationException(e);
		}, default(T1), true);
	}


	public void RunSilently(Action action)
	{
		RunSilently<int>(() =>
		{
			action();
			return 0;
		});
	}


	/// <summary>
	/// Runs action on a pool thread. Actions that share a non-null serializationContext run one at
	/// a time in call order: the first call registers a WorkQueue and starts a thread, and later
	/// calls made while that entry exists only append to it. For example, calls A, B and C with one
	/// context while A runs leave B and C queued; the thread runs A, B and C, then removes the
	/// entry, so the next call starts a fresh thread.
	/// </summary>
	public void QueueBackground(Action action, Action<Exception> exceptionHandler = null, object serializationContext = null)
	{
		if (serializationContext != null)
		{
			lock (s_SerializedThreadInvocations)
			{
				WorkQueue c;
				if (s_SerializedThreadInvocations.TryGetValue(serializationContext, out c))
				{
					c.PendingActions.Enqueue(action);
					return;
				}
				else
					s_SerializedThreadInvocations[serializationContext] = new WorkQueue();
			}
		}

		ThreadStart ts = () =>
		{
			Action toInvoke = action;
			for (; ; )
			{
				try
				{
					toInvoke();
				}
				catch (Exception ex)
				{
					// Handler exceptions are swallowed so they cannot end the loop and leave
					// queued actions unrun.
					if (exceptionHandler != null)
					{
						try
						{
							exceptionHandler(ex);
						}
						catch { }
					}
					else
						ErrorLog?.ReportError(ex, "unhandled exception in background thread", LineFlags.Default);
				}

				if (serializationContext == null)
					break;

				// Dequeue and removal use the same lock callers take to find the entry, so a new
				// action is either appended before removal and run here, or arrives after removal
				// and starts its own thread.
				lock (s_SerializedThreadInvocations)
				{
					var wc = s_SerializedThreadInvocations.GetOrDefault(serializationContext);
					if (wc == null)
						break;
					if (wc.PendingActions.Count > 0)
					{
						toInvoke = wc.PendingActions.Dequeue();
						continue;
					}
					s_SerializedThreadInvocations.Remove(serializationContext);
				}
				break;
			}
		};
		try
		{
			// If the pool rejects the item, a dedicated thread runs the same loop.
			ThreadPool.QueueUserWorkItem((_) => ts());
		}
		catch
		{
			new Thread(ts).Start();
		}
	}

	class WorkQueue
	{
		public Queue<Action> PendingActions = new Queue<Action>();
	}

	/// <summary>
	/// Static, so one context serializes work across all dispatcher instances; keys are matched
	/// with their Equals and GetHashCode.
	/// </summary>
	static Dictionary<object, WorkQueue> s_SerializedThreadInvocations = new Dictionary<object, WorkQueue>();

	public virtual void OnUpdate()
	{
	}

	public IVisibilityControl CreateDelayedInvoker(int delayMilliseconds, int repeatCount, Action action)
	{
		return new Throttle(this, delayMilliseconds, repeatCount, action);
	}



	public delegate void CompletionCallback<T1>(IPersistableNode asyncTask, T1 result, Exception exception);
	/// <summary>
	/// Runs function on a new thread; if resultCompleter is given, it runs on the dispatcher with
	/// the result, or with default(T1) and the exception when function throws.
	/// </summary>
	public IRunningTask RunBackgroundTaskWithInvokedCompleter<T1>(Func<IPersistableNode, T1> function, CompletionCallback<T1> resultCompleter, StatusMessage StatusMessage = null)
	{
		CompletingTask<T1> t = new CompletingTask<T1>(this, function, resultCompleter);
		if(StatusMessage != null)
			t.Attach(StatusMessage);
		t.Start2();
		return t;
	}



	public IResultTask<T1> CreateInformationLoadingTask<T1>(Func<IPersistableNode, T1> function, StatusMessage StatusMessage = null)
	{
		InformationLoadingTask<T1> t = new InformationLoadingTask<T1>(this, function);
		if (StatusMessage != null)
			t.Attach(StatusMessage);
		t.Start2();
		return t;
	}

	/// <summary>
	/// With no completer, a failure shows only as the task's error status.
	/// </summary>
	public IRunningTask RunBackgroundTask(Action<IPersistableNode> action, StatusMessage StatusMessage = null)
	{
		return RunBackgroundTaskWithInvokedCompleter<object>((task) =>
		{
			action(task);
			return null;
		}, null, StatusMessage);
	}

	/// <summary>
	/// Failures of function and exceptions thrown by resultHandler both go to exceptionHandler, and
	/// both handlers run on the dispatcher.
	/// </summary>
	public IRunningTask RunBackgroundTaskWithInvokedCompleter<T1>(Func<IPersistableNode, T1> function, Action<T1> resultHandler, Action<Exception> exceptionHandler)
	{
		CompletingTask<T1> t = new CompletingTask<T1>(this, function, (task, result, exception) =>
		{
			if (exception != null)
			{
				exceptionHandler?.Invoke(exception);
				return;
			}
			try
			{
				resultHandler?.Invoke(result);
			}
			catch (Exception ex)
			{
				exceptionHandler?.Invoke(ex);
			}
		});
		t.Start2();
		return t;
	}

	public IRunningTaskWithResult<T1> CreateResultTask<T1>(Func<IPersistableEntry, T1> function, TaskProgressModel progress)
	{
		ValueLoadingTask<T1> t = new ValueLoadingTask<T1>(this, function, progress);
		t.Start2();
		return t;
	}


	/// <summary>
	/// One run of ExecuteWork on its own thread, created by Start2; exceptions from the work are
	/// passed to OnError through the owner dispatcher. Status changes go through a Throttle set up
	/// with a 300 ms delay and a repeat count of 1 rather than being raised directly.
	/// </summary>
	public abstract class BackgroundTask : NotifyPropertyChangedImpl, IRunningTask, IPersistableNode, ISubscribable, ICancellationFlag
	{
		StatusMessage m_StatusMessage;
		Thread m_Thread;
		readonly Throttle m_StatusThrottle;
		readonly TaskDispatcher m_Owner;

		protected abstract void ExecuteWork();

		ShutdownHooks m_Hooks = new ShutdownHooks();

		protected BackgroundTask(TaskDispatcher owner)
		{
			m_StatusThrottle = new Throttle(owner, 300, 1, ReportStatusChange);
			m_Owner = owner;
		}

		void ReportStatusChange()
		{
			OnStatusChanged(m_StatusMessage);
		}

		public StatusMessage StatusMessage
		{
			get { return m_StatusMessage; }
			private set
			{
				m_StatusMessage = value;
				m_StatusThrottle.Toggle(false);
			}
		}

		protected virtual void OnStatusChanged(StatusMessage status)
		{
			OnPropertyChanged(nameof(StatusMessage));
		}

		public bool IsCancelled
		{
			get { return m_Hooks.IsCancelled; }
		}

		public bool IsRunning
		{
			get { return Thread?.IsAlive ?? false; }
		}

		public Thread Thread
		{
			get { return m_Thread; }
			private set { m_Thread = value; }
		}

		public TaskDispatcher Owner
		{
			get { return m_Owner; }
		}

		/// <summary>
		/// Only calls the hooks in m_Hooks, which IsCancelled also reads; nothing here stops the
		/// thread.
		/// </summary>
		public void Cancel()
		{
			m_Hooks.CloseAndInvokeAll();
		}

		/// <summary>
		/// False if the task was never started or did not end within the timeout.
		/// </summary>
		public bool TryWait(int millisecondsTimeout)
		{
			return Thread?.Join(millisecondsTimeout) ?? false;
		}

		public void Attach(StatusMessage status)
		{
			StatusMessage = status;
		}

		public IDisposable Subscribe(Action action, bool flag = false)
		{
			return m_Hooks.Subscribe(action, flag);
		}

		public void SetError(Exception exception)
		{
			StatusMessage = new StatusMessage(exception);
		}

		public void Start2()
		{
			// A task runs only once; a second Start2 throws.
			if (Thread != null)
				throw new Exception("The task has already been started");

			Thread thread = new Thread(ThreadMain);
			Thread = thread;
			thread.Start();
		}

		protected void InvokeOnDispatcher(Action action)
		{
			Owner.InvokeOrDispatch(() =>
			{
				try
				{
					action();
				}
				catch (Exception ex)
				{
					OnError(ex);
				}
			}, ViewMode.Default);
		}

		protected virtual void OnError(Exception exception)
		{
			SetError(exception);
		}

		void ThreadMain()
		{
			try
			{
				ExecuteWork();
			}
			catch (Exception ex)
			{
				Owner.InvokeOrDispatch(() => OnError(ex), ViewMode.Default);
			}
		}
	}


	class CompletingTask<T1> : BackgroundTask
	{
		Func<IPersistableNode, T1> m_Function;
		CompletionCallback<T1> m_Completer;

		public CompletingTask(TaskDispatcher owner, Func<IPersistableNode, T1> function, CompletionCallback<T1> completer)
			: base(owner)
		{
			m_Function = function;
			m_Completer = completer;
		}

		protected override void ExecuteWork()
		{
			T1 result = m_Function(this);
			if (m_Completer != null)
			{
				Owner.InvokeOrDispatch(() =>
				{
					try
					{
						m_Completer(this, result, null);
					}
					catch (Exception ex)
					{
						// A failing completer only sets the error status and is not called again
						// through OnError.
						SetError(ex);
					}
				}, ViewMode.Default);
			}
		}

		protected override void OnError(Exception exception)
		{
			base.OnError(exception);
			// Reached when function throws: after the status is set, the completer receives
			// default(T1) and the exception.
			m_Completer?.Invoke(this, default(T1), exception);
		}
	}


	class InformationLoadingTask<T1> : CompletingTask<T1>, IResultTask<T1>
	{
		T1 m_Result;
		/// <summary>
		/// The completer ignores the exception, so a failed run still completes, with Result left
		/// at default(T1).
		/// </summary>
		public InformationLoadingTask(TaskDispatcher threadingModel, Func<IPersistableNode, T1> function)
			: base(threadingModel, function, (t, r, ex) =>
			{
				((InformationLoadingTask<T1>)t).Complete(r);
			}
			
			)
		{
		}

		private void Complete(T1 result)
		{
			m_Result = result;
			IsCompleted = true;
			Completed?.Invoke(this, EventArgs.Empty);
		}

		public T1 Result
		{
			get { return m_Result; }
		}

		public bool IsCompleted { get; private set; }

		public event EventHandler Completed;
	}


	class ValueLoadingTask<T1> : BackgroundTask, IPersistableEntry, IRunningTaskWithResult<T1>, IRunnableTask
	{
		Func<IPersistableEntry, T1> m_Function;
		readonly TaskProgressModel m_Progress;
		TaskOutcome<T1>? m_Outcome;

		public event EventHandler Started;

		public TaskProgressModel Kind
		{
			get { return m_Progress; }
		}

		public ValueLoadingTask(TaskDispatcher owner, Func<IPersistableEntry, T1> function, TaskProgressModel progress)
			: base(owner)
		{
			m_Function = function;
			progress.ApplyToDispatcherSlow(this, owner);
			m_Progress = progress;
		}

		/// <summary>
		/// On success, the progress model is finished with no error, then m_Outcome is set and
		/// Started is raised, all on the dispatcher.
		/// </summary>
		protected override void ExecuteWork()
		{
			T1 value = m_Function(this);
			Owner.InvokeOrDispatch(() =>
			{
				Kind.FinishWith(null);
				m_Outcome = new TaskOutcome<T1>(value, null, false);
				Started?.Invoke(this, EventArgs.Empty);
			}, ViewMode.Default);
		}

		protected override void OnError(Exception exception)
		{
			base.OnError(exception);
			// If FinishWith throws, the outcome records that exception instead of the original
			// one.
			try
			{
				Kind.FinishWith(exception);
				m_Outcome = new TaskOutcome<T1>(default(T1), exception, false);
			}
			catch (Exception ex)
			{
				m_Outcome = new TaskOutcome<T1>(default(T1), ex, false);
			}
			Started?.Invoke(this, EventArgs.Empty);
		}

		public TaskOutcome<T1>? Result2()
		{
			// When Kind has a ReviewMessage, an existing outcome is rebuilt once with its
			// WasCancelled flag set, keeping its value and error.
			if (Kind.ReviewMessage != null)
			{
				if (m_Outcome.HasValue && !m_Outcome.Value.WasCancelled)
					m_Outcome = new TaskOutcome<T1>(m_Outcome.Value.Value, m_Outcome.Value.Error, true);
			}
			return m_Outcome;
		}

		/// <summary>
		/// True once an outcome has been recorded, whether from success or from failure.
		/// </summary>
		public bool Cancel2()
		{
			return m_Outcome.HasValue;
		}
	}
}
