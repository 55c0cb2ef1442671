using System;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// What a click or wheel on an AdvancedScrollBar asks for. The bar names the steps by their
	/// direction on screen, the lists by their direction in the items; both names stand for one
	/// value.
	/// </summary>
	public enum ScrollBarAction
	{
		Scroll,
		DecrementScrollBarValue,
		ScrollLeft = DecrementScrollBarValue,
		IncrementScrollBarValue,
		ScrollRight = IncrementScrollBarValue,
		PageBack,
		PageUp = PageBack,
		PageForward,
		PageDown = PageForward,
		MouseWheelForward,
		MouseWheel = MouseWheelForward,
		MouseWheelBack,
	}

	/// <summary>
	/// Lets a listener take over a scroll-bar action; the bar does its own step only when nobody
	/// handled it.
	/// </summary>
	public class ScrollBarActionEventArgs : EventArgs
	{
		public readonly ScrollBarAction ActionType;
		public readonly double MouseWheelDelta;
		public bool IsHandled;

		public ScrollBarActionEventArgs(ScrollBarAction action, double mouseWheelDelta)
		{
			ActionType = action;
			MouseWheelDelta = mouseWheelDelta;
		}

		public bool IsFiltered => IsHandled;

		public bool ScrollHandleConsumed => IsHandled;
	}
}
