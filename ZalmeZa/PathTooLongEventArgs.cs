/*
 * Event data carrying a message and two flags about a path that is too long.
 */
using System;

public class PathTooLongEventArgs : EventArgs
{
	public string Message;
	public bool IsRequired;
	public bool IsHandled;
}
