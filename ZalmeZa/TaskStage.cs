using System;
using MeldeTia.Tools;

public class TaskStage : NotifyPropertyChangedImpl
{
	public TaskStage(string label) => Name = label;
	private StageStatus _Status;
	private string _Name;
	private TaskProgressModel _Tracker;
	private bool _HasWarnings;

	/// <summary>
	/// Raised when the stage starts running
	/// </summary>
	public event EventHandler Started;

	/// <summary>
	/// The owner is notified before Started fires, so the previous stage is already finished when
	/// Started handlers run.
	/// </summary>
	public StageStatus Status { get => _Status; private set { _Status = value; OnPropertyChanged(nameof(Status)); _Tracker?.NotifyStageRunning(this, value); if (Status == StageStatus.Running) Started?.Invoke(this, EventArgs.Empty); } }
	public string Name { get => _Name; set { _Name = value; OnPropertyChanged(nameof(Name)); } }

	public void Start() => Status = StageStatus.Running;
	public void Finish()
	{
		// Only a running stage can finish, so Finish after Fail or Skip keeps the Failed or
		// Skipped status.
		if (_Status == StageStatus.Running)
			Status = _HasWarnings ? StageStatus.HasWarnings : StageStatus.Succeeded;
	}

	public void Fail(Exception ex )
	{
		Status = StageStatus.Failed;
		if(ex != null)
			_Tracker?.AppendException(this, ex);
	}

	/// <summary>
	/// Marks the stage as running. If the stage produces one or more subsequent stages, it has to be replaced manually by calling ReplaceStage
	/// </summary>
	/// <returns>IDisposable token that finishes the stage when disposed</returns>
	public IDisposable Begin()
	{
		Start();
		return new DisposeHelper(Finish);
	}

	internal void SetOwner(TaskProgressModel operationProgressTracker)
	{
		_Tracker = operationProgressTracker;
	}

	internal void StopIfRunning()
	{
		if (_Status == StageStatus.Running)
			Finish();
	}

	public void Skip()
	{
		Status = StageStatus.Skipped;
	}

	public void MarkWarning(string msg)
	{
		// The message itself is not kept here; it only makes Finish report HasWarnings.
		_HasWarnings = true;
	}
	public enum StageStatus
	{
		Queued,
		Skipped,
		Running,
		Succeeded,
		HasWarnings,
		Failed,
	}
}
