/*
 * Event data pairing a toggleable source with a result code, and both stay settable after
 * construction.
 */
using System;

public class SourceChangeEventArgs : EventArgs
{
	private IToggleable _Source;
	public IToggleable Source
	{
		get { return _Source; }
		set { _Source = value; }
	}
	private ResultCode _Target;
	public ResultCode Target
	{
		get { return _Target; }
		set { _Target = value; }
	}
	public SourceChangeEventArgs(IToggleable source, ResultCode target)
	{
		Source = source;
		Target = target;
	}
}
