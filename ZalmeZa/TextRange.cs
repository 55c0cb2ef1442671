/*
 * A pair of text positions that can be put in order through a cursor and compared endpoint by
 * endpoint.
 */
using System;

public struct TextRange
{
	public readonly TextPosition Start;
	public readonly TextPosition End;
	public bool IsValid => Start.IsValid && End.IsValid;

	public TextRange(TextPosition start, TextPosition end)
	{
		Start = start;
		End = end;
	}

	public TextRange Normalize(IOutlineCursor cursor)
	{
		// A null cursor makes the comparison null, and since null > 0 is false, the range returns
		// unchanged.
		int? comparison = cursor?.CompareTo(Start, End);
		if (comparison > 0)
			return new TextRange(End, Start);
		return this;
	}

	/// <summary>
	/// Endpoints are matched in place, so a range and its reversed copy differ.
	/// </summary>
	public bool IsSameAs(TextRange other)
	{
		if (Start.SameAs(other.Start))
			return End.SameAs(other.End);
		return false;
	}

	public override string ToString() => $"[({Start}) - ({End})]";
}
