using System;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.WPF.Controls.Basic
{
	/// <summary>
	/// The OK and Cancel buttons of a dialog window. OK raises OKClicked and closes the window with
	/// a true result unless a handler sets Cancel; Cancel closes it with no result.
	/// </summary>
	public class OKCancelBar : UserControl
	{
		public class CancellableEventArgs : EventArgs
		{
			public bool Cancel;
		}

		public event EventHandler<CancellableEventArgs> OKClicked;

		public OKCancelBar()
		{
			var ok = new Button { Content = "_OK", IsDefault = true, MinWidth = 75, Margin = new Thickness(5) };
			var cancel = new Button { Content = "_Cancel", IsCancel = true, MinWidth = 75, Margin = new Thickness(5) };
			ok.Click += (s, e) =>
			{
				var args = new CancellableEventArgs();
				OKClicked?.Invoke(this, args);
				if (!args.Cancel)
					Window.GetWindow(this).DialogResult = true;
			};
			Content = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } };
		}
	}
}
