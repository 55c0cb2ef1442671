/*
 * Tags a span with an enum kind, where End is exclusive: start 3 with length 4 gives End 7,
 * printed "3..7".
 */
using System;

public struct EnumRange<T> where T : struct, Enum
{
	public readonly T Kind;
	public readonly int Start;
	public readonly int Length;

	public EnumRange(T kind, int start, int length)
	{
		Kind = kind;
		Start = start;
		Length = length;
	}

	public int End => Start + Length;

	public override string ToString() => $"{Start}..{Start + Length}: {Kind}";
}
