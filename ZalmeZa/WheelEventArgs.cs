/*
 * Scroll input whose unit decides how Delta becomes a signed step count, and Handled is a writable
 * flag.
 */
using System;

public class WheelEventArgs : EventArgs
{
	public readonly ScrollUnit Unit;
	public readonly double Delta;
	public bool Handled;
	public WheelEventArgs(ScrollUnit unit, double delta)
	{
		Unit = unit;
		Delta = delta;
	}

	public int GetScrollAmount(int scale)
	{
		// Line units give ±1 and page units give ±scale.
		int wheelDirection;
		switch (Unit)
		{
			case ScrollUnit.LineBack:
				wheelDirection = -1;
				break;
			case ScrollUnit.LineForward:
				wheelDirection = 1;
				break;
			case ScrollUnit.PageBack:
				wheelDirection = -scale;
				break;
			case ScrollUnit.PageForward:
				wheelDirection = scale;
				break;
			case ScrollUnit.Wheel:
				// Wheel deltas are divided by -40 and truncated, flipping the sign: 120 gives -3,
				// and 30 gives 0.
				wheelDirection = (int)(Delta / -40d);
				break;
			case ScrollUnit.Thumb:
				// Thumb passes Delta through, truncated toward zero.
				wheelDirection = (int)Delta;
				break;
			default:
				// Other units scroll nothing.
				wheelDirection = 0;
				break;
		}

		return wheelDirection;
	}
}
