using System.ComponentModel;
using System.Windows;
using Dravidor.GUI.Portable.Controls.Status;
using MeldeTia.Tasks;

namespace Dravidor.GUI.Portable.Dialogs
{
	/// <summary>
	/// The window that FileDialogService.RunWithProgress shows while a background operation runs
	/// longer than its timeout: the task's status with a cancel button. It closes itself when the
	/// task stops running.
	/// </summary>
	public class ItemizedProgressWindow : Window
	{
		readonly IRunningTask _Task;

		public ItemizedProgressWindow(AppHost host, IRunningTask task)
		{
			_Task = task;
			Title = host?.AppName;
			SizeToContent = SizeToContent.Height;
			Width = 450;
			ResizeMode = ResizeMode.NoResize;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			Content = new TaskStatusPresenter { Task = task, Margin = new Thickness(10) };
			task.PropertyChanged += Task_PropertyChanged;
			Loaded += (s, e) => CloseIfDone();
			Closed += (s, e) => task.PropertyChanged -= Task_PropertyChanged;
		}

		void Task_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			Dispatcher.BeginInvoke(new System.Action(CloseIfDone));
		}

		void CloseIfDone()
		{
			if (!_Task.IsRunning && IsLoaded)
				Close();
		}
	}
}
