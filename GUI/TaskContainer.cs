using System.ComponentModel;
using MeldeTia.Tasks;

/// <summary>
/// Holds the task that a TaskStatusPresenter shows; it raises PropertyChanged when the task is
/// replaced.
/// </summary>
public interface TaskContainer : INotifyPropertyChanged
{
	IRunningTask Task { get; }
}
