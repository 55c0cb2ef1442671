/*
 * Gathers the state of a multi-stage operation: its stages, a progress value with a summary,
 * queued log entries and a final review message. Worker-facing calls such as SetProgress,
 * AppendLog and AppendException only store data or set a flag, then prod the throttle. The
 * throttle's callback, _OnDynamicStatusChanged, raises the property notifications and drains the
 * queued entries into the sink. Until ApplyToDispatcherSlow creates the throttle or SetSink
 * triggers a flush, updates just accumulate. FinishWith closes the run: it turns recorded warnings
 * and errors into log entries, raises Completed on failure, and chooses ReviewMessage.
 */
using MeldeTia;
using MeldeTia.Tasks;
using MeldeTia.Tools;
using System;
using System.Linq;

public class TaskProgressModel : NotifyPropertyChangedImpl
{
	Throttle _GUIReporter;
	readonly string _Subtitle;
	readonly string _CloseButtonText;
	/// <summary>
	/// Each stage gets this model as its owner, so its status changes reach NotifyStageRunning and
	/// its failures reach AppendException. A null stage array is treated as empty.
	/// </summary>
	public TaskProgressModel(string dialogTitle, TaskStage[] stages, string closeButtonText = null)
	{
		Title = dialogTitle;
		_CloseButtonText = closeButtonText ?? "Close";

		foreach (var s in stages ?? new TaskStage[0])
		{
			s.SetOwner(this);
			_Stages.Add(s);
		}
		_RebuildStageArray();
	}

	/// <summary>
	/// Creates the throttle only on the first call, and later calls change nothing.
	/// </summary>
	internal void ApplyToDispatcherSlow(IRunningTask task, TaskDispatcher dispatcher)
	{
		if (_GUIReporter == null)
			_GUIReporter = new Throttle(dispatcher, 300, 10, _OnDynamicStatusChanged);
	}

	/// <summary>
	/// The atomic exchange reads and clears the change flag in one step, so a SetProgress that
	/// races with it is either included in this round or flags the next one. The queue is swapped
	/// out under its lock, and the sink is written outside it. Without a sink, entries stay queued
	/// until SetSink is called.
	/// </summary>
	void _OnDynamicStatusChanged()
	{
		if (System.Threading.Interlocked.Exchange(ref _DynamicStatusChanges, 0) != 0)
		{
			OnPropertyChanged(nameof(Progress));
			OnPropertyChanged(nameof(HasNoProgress));
			OnPropertyChanged(nameof(ProgressSummary));
		}
		var l = _Log;
		if (l != null)
		{
			LogEntry[] entries = null;
			lock (_DiagnosticDataToAdd)
				if (_DiagnosticDataToAdd.Count > 0)
				{
					entries = _DiagnosticDataToAdd.ToArray();
					_DiagnosticDataToAdd.Clear();
				}
			if (entries != null)
				l.WriteEntries(entries);
		}

	}

	/// <summary>
	/// Publishes a fresh array copy, so readers of ObservableStages never see the list change under
	/// them, and each rebuild hands bindings a new instance.
	/// </summary>
	void _RebuildStageArray()
	{
		lock (_Stages)
		{
			ObservableStages = _Stages.ToArray();
		}
	}

	readonly System.Collections.Generic.List<TaskStage> _Stages = new System.Collections.Generic.List<TaskStage>();
	readonly System.Collections.Generic.List<LogEntry> _DiagnosticDataToAdd = new System.Collections.Generic.List<LogEntry>();
	readonly System.Collections.Generic.List<string> _NonCriticalErrors = new System.Collections.Generic.List<string>();
	double _Progress = -1;
	string _Summary;
	int _DynamicStatusChanges;
	TaskStage _CurrentStage;
	IMessageSink _Log;
	StatusMessage _FinalMessage;
	bool _IsCancelled;

	public string Subtitle => _Subtitle;
	public string Title { get; }
	public static TaskProgressModel Create(string title, params TaskStage[] stages)
	{
		return new TaskProgressModel(title, stages);
	}

	public static TaskProgressModel Create(string title, System.Collections.Generic.IEnumerable<TaskStage> stages)
	{
		return new TaskProgressModel(title, stages.ToArray());
	}

	public TaskStage[] ObservableStages
	{
		get => _ObservableStages;
		private set
		{
			_ObservableStages = value;
			OnPropertyChanged(nameof(ObservableStages));
		}
	}

	/// <summary>
	/// When a different stage starts running, the previous one is finished. For example, with A
	/// running, B.Start() makes A Succeeded, or HasWarnings if it was marked.
	/// </summary>
	internal void NotifyStageRunning(TaskStage ops, TaskStage.StageStatus newStatus)
	{
		if(newStatus == TaskStage.StageStatus.Running && ops != _CurrentStage)
		{
			_CurrentStage?.StopIfRunning();
			_CurrentStage = ops;
		}
	}

	/// <summary>
	/// Warnings are queued at level Twice. On failure the exception is logged and Completed is
	/// raised, and a handler can set _Suppressed to mark the model cancelled. The finally block
	/// applies that even if a handler throws, though ReviewMessage is then left unset. On success
	/// the fallback message is used first, then a warning notice if any warnings were added.
	/// </summary>
	internal void FinishWith(Exception error)
	{
		System.Collections.Generic.List<LogEntry> diagnosticDataToAdd = _DiagnosticDataToAdd;
		lock (diagnosticDataToAdd)
		{
			foreach (var l in _NonCriticalErrors ?? new System.Collections.Generic.List<string>())
				_DiagnosticDataToAdd.Add(new LogEntry(l, RetryMode.Twice));
		};
		_GUIReporter?.Toggle(false);

		ProgressSummary = null;
		if (error != null)
		{
			AppendException(null, error);
			var eventArgs = new ExceptionEventArgs(error);
			try
			{
				Completed?.Invoke(this, eventArgs);
				ReviewMessage = new StatusMessage(error);
			}
			finally
			{
				if (eventArgs._Suppressed)
					IsCancelled = true;
			}
		}
		else
		{

			if (_FinalMessage != null)
				ReviewMessage = _FinalMessage;
			else if (_NonCriticalErrors.Count > 0)
				ReviewMessage = new StatusMessage(StatusReportType.Warning, "The task completed with some warnings. Please review them before proceeding.");
		}
	}

	TaskStage[] _ObservableStages;

	/// <summary>
	/// Replaces the given stage with the specified stages
	/// </summary>
	/// <param name="stage">Stage to replace</param>
	/// <param name="newStages">New stages to apply</param>
	public void ReplaceStage(TaskStage stage, TaskStage[] newStages)
	{
		System.Collections.Generic.List<TaskStage> stages = _Stages;
		lock (stages)
		{
			int index = _Stages.IndexOf(stage);
			if (index < 0)
				return;

			_Stages.RemoveAt(index);
			foreach (var s in newStages)
				s.SetOwner(this);
			_Stages.InsertRange(index, newStages);
			_RebuildStageArray();
		}
	}

	/// <summary>
	/// Each line of the exception details becomes its own entry at level Once. A null details
	/// string still yields a single empty entry, because splitting "" returns one element.
	/// </summary>
	internal void AppendException(TaskStage stage, System.Exception error)
	{
		string text = StatusMessage.BuildDetails(error, null) ?? "";
		System.Collections.Generic.List<LogEntry> diagnosticDataToAdd = _DiagnosticDataToAdd;
		lock (diagnosticDataToAdd)
		{
			foreach (var l in text.Split('\n'))
				_DiagnosticDataToAdd.Add(new LogEntry(l, RetryMode.Once));
		};
		_GUIReporter?.Toggle(false);
	}

	public event TypedEventHandler<TaskProgressModel, ExceptionEventArgs> Completed;

	/// <summary>
	/// The entry only reaches the sink on the next throttled flush or SetSink call.
	/// </summary>
	public void AppendLog(string text, RetryMode level = RetryMode.Never)
	{
		System.Collections.Generic.List<LogEntry> diagnosticDataToAdd = _DiagnosticDataToAdd;
		lock (diagnosticDataToAdd)
		{
			_DiagnosticDataToAdd.Add(new LogEntry(text, level));
		};
		_GUIReporter?.Toggle(false);
	}

	public double Progress
	{
		get => _Progress;

		set
		{
			_Progress = value;
			OnPropertyChanged(nameof(Progress));
			OnPropertyChanged(nameof(HasNoProgress));
		}
	}
	/// <summary>
	/// A negative or NaN value means no known progress.
	/// </summary>
	public bool HasNoProgress => _Progress < 0 || double.IsNaN(_Progress);

	/// <summary>
	/// Unlike the Progress setter, this raises no notification itself; it only flags the change.
	/// Several calls between flushes therefore produce one set of notifications that carry the last
	/// value.
	/// </summary>
	public void SetProgress(double value, string summary = null)
	{
		_Progress = value;
		_Summary = summary;
		System.Threading.Interlocked.Exchange(ref _DynamicStatusChanges, 1);
		_GUIReporter?.Toggle(false);
	}

	public string ProgressSummary {
		get => _Summary;
		set
		{
			_Summary = value;
			OnPropertyChanged(nameof(ProgressSummary));
		}
	}

	/// <summary>
	/// Shows "Cancel" while the run is open and switches to the close text once a review message
	/// exists.
	/// </summary>
	public string CloseButtonText => ReviewMessage == null ? "Cancel" : _CloseButtonText;

	StatusMessage _ReviewMessage;

	/// <summary>
	/// Call this function to notify the user when the operation has completed.
	/// </summary>
	public void Finish()
	{
		FinishWith(null);
	}

	/// <summary>
	/// Also notifies CloseButtonText, because that text is derived from this value.
	/// </summary>
	public StatusMessage ReviewMessage { get => _ReviewMessage; private set { _ReviewMessage = value; OnPropertyChanged(nameof(ReviewMessage)); OnPropertyChanged(nameof(CloseButtonText)); } }
	public bool IsCancelled { get => _IsCancelled; private set => _IsCancelled = value; }

	/// <summary>
	/// Flushes at once, so entries queued before the sink existed are written immediately.
	/// </summary>
	public void SetSink(IMessageSink logger)
	{
		_Log = logger;
		_OnDynamicStatusChanged();
	}

	public void SetFallbackMessage(StatusMessage finalMessage)
	{
		// Used only by a successful FinishWith; a failure always builds the message from the
		// error.
		_FinalMessage = finalMessage;
	}

	/// <summary>
	/// Recorded for FinishWith, and marks the current stage so that its Finish gives HasWarnings.
	/// </summary>
	public void AddWarning(string msg)
	{
		_NonCriticalErrors.Add(msg);
		_CurrentStage?.MarkWarning(msg);
	}

	public struct LogEntry
	{
		public string text;
		public RetryMode level;
		public LogEntry(string text, RetryMode level)
		{
			this.text = text;
			this.level = level;
		}
	}

	public class ExceptionEventArgs : EventArgs
	{
		public readonly Exception Exception;
		public bool _Suppressed;
		public ExceptionEventArgs(Exception ex)
		{
			Exception = ex;
			// Starts out true for cancellations, so they mark the model cancelled unless a handler
			// clears the flag.
			_Suppressed = ex is OperationCanceledException;
		}
	}

	public interface IMessageSink
	{
		void WriteEntries(LogEntry[] entries);
	}
}
