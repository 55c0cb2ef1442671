/*
 * Holds immutable value types for a parse request: a scan state of line, offset and depth, the
 * line text with its prefix and position, a span of immediate text, and a plain array of ranges.
 */
using ZalmeZa.Editor.Coordinates;

public struct ScanState
{
	public readonly int Offset;
	public readonly int Line;
	public readonly int Depth;

	public ScanState(int line, int offset, int depth)
	{
		Line = line;
		Offset = offset;
		Depth = depth;
	}

	/// <summary>
	/// Returns a copy in which only the offset changes, keeping the line and depth.
	/// </summary>
	public ScanState WithOffset(int offset)
	{
		return new ScanState(Line, offset, Depth);
	}
}

public struct ParseContext
{
	public readonly string LineText;
	public readonly string Prefix;
	public readonly SourceCoordinates Position;
	public readonly ScanState State;
	public readonly bool IsSpeculative;

	public ParseContext(string lineText, string prefix, SourceCoordinates position, ScanState state, bool isSpeculative)
	{
		LineText = lineText;
		Prefix = prefix;
		Position = position;
		State = state;
		IsSpeculative = isSpeculative;
	}
}

public class ImmediateSpan
{
	public readonly SourceRange Range;
	public readonly string Text;

	public ImmediateSpan(SourceRange range, string text)
	{
		Range = range;
		Text = text;
	}
}

public class RangeList
{
	public readonly SourceRange[] Ranges;

	public RangeList(SourceRange[] ranges)
	{
		Ranges = ranges;
	}
}
