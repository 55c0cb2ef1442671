using System;

public class WheelEventArgs : EventArgs
{
	public readonly ConnectionState2 Unit;
	public readonly double Delta;
	public bool Handled;
	public WheelEventArgs(ConnectionState2 unit, double delta)
	{
		Unit = unit;
		Delta = delta;
	}

	/// <summary>
	/// Unknown units give 0, meaning no scroll.
	/// </summary>
	public int GetScrollAmount(int scale)
	{
		int wheelDirection;
		switch (Unit)
		{
			case ConnectionState2.Idle:
				wheelDirection = -1;
				break;
			case ConnectionState2.Connecting:
				wheelDirection = 1;
				break;
			case ConnectionState2.Connected:
				wheelDirection = -scale;
				break;
			case ConnectionState2.Faulted:
				wheelDirection = scale;
				break;
			case ConnectionState2.Closing:
				// The division truncates toward zero: Delta 120 gives -3, and Delta 30 gives 0.
				wheelDirection = (int)(Delta / -40d);
				break;
			case ConnectionState2.Closed:
				// The cast truncates the fractional part of Delta.
				wheelDirection = (int)Delta;
				break;
			default:
				wheelDirection = 0;
				break;
		}

		return wheelDirection;
	}
}
