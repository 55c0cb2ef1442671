using System;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Controls.Basic;

namespace Dravidor.GUI.Portable.Dialogs
{
	/// <summary>
	/// The window that AppHost.ShowModel shows a dialog model in: the model's control above a
	/// button bar. A button press closes the window with the model's result, unless the model throws
	/// to refuse it; the error is then reported and the window stays open.
	/// </summary>
	public class ModalContentWindow : Window
	{
		public readonly BottomButtonBar ButtonBar = new BottomButtonBar();

		ModalContentWindow()
		{
			SizeToContent = SizeToContent.WidthAndHeight;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			ShowInTaskbar = false;
		}

		public class ResultSlot<T1>
		{
			public T1 Result;
		}

		public static ModalContentWindow CreateForModel<T1>(AppHost host, IDialogContentProvider<T1> model, out ResultSlot<T1> slot)
		{
			var window = new ModalContentWindow();
			var result = slot = new ResultSlot<T1>();
			var control = model.ConfigureWindowAndCreateControl(host, window, window.ButtonBar);

			var grid = new Grid();
			grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			grid.Children.Add(control);
			Grid.SetRow(window.ButtonBar, 1);
			grid.Children.Add(window.ButtonBar);
			window.Content = grid;

			window.ButtonBar.ButtonClicked += (s, e) =>
			{
				try
				{
					result.Result = model.CompleteOrThrow(e);
				}
				catch (Exception ex)
				{
					host.ReportError(ex);
					return;
				}
				window.Close();
			};
			return window;
		}
	}
}
