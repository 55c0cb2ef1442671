/*
 * Event data carrying one read-only active flag, set at construction.
 */
using System;

public class StateChangedEventArgs : EventArgs
{
	public readonly bool IsActive;
	public StateChangedEventArgs(bool isActive)
	{
		IsActive = isActive;
	}
}
