/*
 * Reverses a byte range in place when the caller says the byte order must change.
 */
using System.Linq;
using System.Security.Cryptography;
using System;

public static class EndianHelper
{
	public static void ReverseIfNeeded(bool shouldSwap, byte[] value, int offset, int count)
	{
		if (shouldSwap)
			Array.Reverse(value, offset, count);
	}
}
