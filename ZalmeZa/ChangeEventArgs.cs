using System;

/// <summary>Event data describing a change</summary>
public class ChangeEventArgs : EventArgs
{
	/// <summary>New value, if any</summary>
	public readonly double? Value;
	/// <summary>Index of the changed item (-1 if not specified)</summary>
	public readonly int Index;
	/// <summary>Construct object</summary>
	public ChangeEventArgs(double? value = null, int index = -1)
		{ Value = value; Index = index; }
}
