using System;

namespace VisualGDB.GUI.Portable.Debugging
{
	/// <summary>
	/// The open GDB session window, which a stop can bring to the front.
	/// </summary>
	public class GdbSessionWindowTracker
	{
		public static readonly GdbSessionWindowTracker Instance = new GdbSessionWindowTracker();
		GDBSessionToolControl.ModelImpl _Window;

		/// <summary>
		/// Called when the window opens; it is forgotten when it is disposed.
		/// </summary>
		public void Track(GDBSessionToolControl.ModelImpl window)
		{
			_Window = window;
			window.Disposed += (s, e) =>
			{
				if (_Window == window)
					_Window = null;
			};
		}

		public GDBSessionToolControl.ModelImpl TryGetWindow() => _Window;
	}
}

namespace DravidorDevGUI
{
	public enum DebuggerActionIcons
	{
		None,
		Breakpoint,
	}
}

namespace Dravidor.IDE.GUI.ToolWindows
{
	public enum DebugToolWindowType
	{
		Breakpoints,
	}
}
