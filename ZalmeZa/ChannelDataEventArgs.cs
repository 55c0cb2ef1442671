using System;

/// <summary>
/// Data that a channel session received.
/// </summary>
public class ChannelDataEventArgs : EventArgs
{
	public readonly byte[] Data;

	public ChannelDataEventArgs(byte[] data)
	{
		Data = data;
	}
}
