using System;

/// <summary>
/// A LEB128 number that runs past the end of its data.
/// </summary>
public class LebTooLongException : Exception
{
	public LebTooLongException()
		: base("LEB128 value runs past the end of the data")
	{
	}
}
