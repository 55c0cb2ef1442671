using System;
using Dravidor.ObjectSystem.Keyboard;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// A character cell of the text area: column and row, counted from the top left.
	/// Written from its caller, AdvancedEditorPresenter.GetTerminalCoordinates.
	/// </summary>
	public struct TerminalCoordinates
	{
		public readonly int Column;
		public readonly int Row;

		public TerminalCoordinates(int column, int row)
		{
			Column = column;
			Row = row;
		}
	}

	/// <summary>
	/// A mouse event over the text area in character cells, raised before the editor handles it
	/// (PreviewTerminalMouseEvent); a handler that consumes it sets it handled. Written from the
	/// editor's calls.
	/// </summary>
	public abstract class TerminalMouseEventArgs : EventArgs
	{
		bool _Handled;

		public readonly TerminalCoordinates Coordinates;
		public readonly PortableKeyModifiers Modifiers;

		protected TerminalMouseEventArgs(TerminalCoordinates coordinates, PortableKeyModifiers modifiers)
		{
			Coordinates = coordinates;
			Modifiers = modifiers;
		}

		public bool IsHandled() => _Handled;

		public void SetHandled(bool handled)
		{
			_Handled = handled;
		}

		public enum TerminalMouseButton
		{
			Left,
			Middle,
			Right,
		}

		/// <summary>
		/// A button press, or its release when IsRelease is set.
		/// </summary>
		public class TerminalPressEventArgs : TerminalMouseEventArgs
		{
			public readonly TerminalMouseButton Button;
			public readonly bool IsRelease;

			public TerminalPressEventArgs(TerminalCoordinates coordinates, TerminalMouseButton button, PortableKeyModifiers modifiers, bool isRelease)
				: base(coordinates, modifiers)
			{
				Button = button;
				IsRelease = isRelease;
			}
		}

		public class TerminalMoveEventArgs : TerminalMouseEventArgs
		{
			public TerminalMoveEventArgs(TerminalCoordinates coordinates, PortableKeyModifiers modifiers)
				: base(coordinates, modifiers)
			{
			}
		}

		public class TerminalWheelEventArgs : TerminalMouseEventArgs
		{
			public readonly int Delta;

			public TerminalWheelEventArgs(TerminalCoordinates coordinates, PortableKeyModifiers modifiers, int delta)
				: base(coordinates, modifiers)
			{
				Delta = delta;
			}
		}
	}
}
