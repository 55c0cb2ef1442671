using System;
using MeldeTia.Tools;

/// <summary>
/// The subscriber side of an ObservableSlot.
/// </summary>
public interface INodeUpdateSource<TSender, TArgs, TFormat> where TArgs : EventArgs
{
	event TypedEventHandler<TSender, TArgs> Updated;
}

/// <summary>
/// An event that its owner raises and hands out as an INodeUpdateSource.
/// </summary>
public class ObservableSlot<TSender, TArgs, TFormat> : INodeUpdateSource<TSender, TArgs, TFormat> where TArgs : EventArgs
{
	public event TypedEventHandler<TSender, TArgs> Updated;

	public void Raise(TSender sender, TArgs args)
	{
		Updated?.Invoke(sender, args);
	}
}
