using System;

/// <summary>
/// Tells the one listener of a navigation the item navigated to.
/// </summary>
public class SingleListenerPropertyEventArgs<T> : EventArgs
{
	public readonly T Value;

	public SingleListenerPropertyEventArgs(T value)
	{
		Value = value;
	}
}
