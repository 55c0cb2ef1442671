/*
 * Stands in for a replaceable view binding under a fixed key, forwarding its model, task, items
 * and change notifications. The inner binding is set through Target2 and the process context
 * through the write-only Target. Either can be set first, because the context is cached and pushed
 * to each new inner binding.
 */
using System;
using System.ComponentModel;
using MeldeTia.Tasks;
using MeldeTia.Tools;

public class TargetWrapper : NotifyPropertyChangedImpl, IViewBinding, INotifyPropertyChanged
{
	private IViewBinding _Target;
	private readonly string _Key;
	private ProcessSignals.IProcessContext _Context;

	public TargetWrapper(string key)
	{
		_Key = key;
	}

	public IListModel Model
	{
		get { return _Target?.Model; }
	}

	public IViewBinding Target2
	{
		get { return _Target; }
		set
		{
			// Reassigning the same instance returns early, so no events fire and handlers are not
			// subscribed twice.
			if (ReferenceEquals(_Target, value))
				return;

			if (_Target != null)
			{
				// Detaching first keeps the replaced binding's notifications from reaching this
				// wrapper.
				_Target.PropertyChanged -= OnTargetPropertyChanged;
				_Target.Updated -= OnTargetUpdated;
			}

			_Target = value;

			if (_Target != null)
			{
				_Target.PropertyChanged += OnTargetPropertyChanged;
				_Target.Updated += OnTargetUpdated;
				if (_Context != null)
					_Target.Target = _Context;
			}

			// This fires even when the new value is null, since Items and the other forwarded
			// values may have changed.
			Updated?.Invoke(this, EventArgs.Empty);
			OnPropertyChanged("Extension");
		}
	}

	public ProcessSignals.IProcessContext Target
	{
		set
		{
			_Context = value;
			if (_Target != null)
				_Target.Target = value;
		}
	}

	public IRunningTask Task
	{
		get { return _Target?.Task; }
	}

	public IDebugNode[] Items
	{
		// With no inner binding, or when its Items is null, an empty array is returned instead of
		// null.
		get { return _Target?.Items ?? new IDebugNode[0]; }
	}

	public string Key
	{
		get { return _Key; }
	}

	public event EventHandler Updated;

	private void OnTargetPropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		OnPropertyChanged(e.PropertyName);
	}

	/// <summary>
	/// Re-raises the event with this wrapper as the sender, so listeners do not see the inner
	/// binding.
	/// </summary>
	private void OnTargetUpdated(object sender, EventArgs e)
	{
		Updated?.Invoke(this, e);
	}
}
