using System;
using System.Windows.Input;

namespace Dravidor.GUI.Portable.Abstractions
{
	/// <summary>
	/// A portable control with children that also hands on mouse presses in their portable form
	/// before its children see them.
	/// </summary>
	public class PortableAdvancedControl : PortableSimpleControlWithChildren
	{
		public PortableAdvancedControl()
		{
			base.PreviewMouseDown += (s, e) =>
			{
				var args = new PortableMouseDownEventArgs(e);
				PreviewMouseDown?.Invoke(this, args);
				e.Handled |= args.Handled;
			};
		}

		public new event EventHandler<PortableMouseDownEventArgs> PreviewMouseDown;
	}

	public class PortableMouseDownEventArgs : EventArgs
	{
		readonly MouseButtonEventArgs _Args;
		public bool Handled;

		public PortableMouseDownEventArgs(MouseButtonEventArgs args)
		{
			_Args = args;
		}

		public object OriginalSource => _Args.OriginalSource;

		public ClickedButtonAction GetMouseButton() => _Args.GetClickedButtonAction();
	}
}
