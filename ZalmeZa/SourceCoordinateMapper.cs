/*
 * Converts between flat character offsets and line/character coordinates, summing each line's Text
 * length under a lock on _session.State, taking GetFrame(li) as line li and ThreadId as the line
 * count.
 */
using ZalmeZa.Editor.Coordinates;

public class SourceCoordinateMapper
{
	readonly IDebugSession _session;
	public SourceCoordinateMapper(IDebugSession session) { _session = session;  }
	/// <summary>
	/// Converts the specified character index to line/char representation
	/// </summary>
	/// <param name="charIndex">0-based index of the character. E.g. 1 would correspond to the second character</param>
	public SourceCoordinates OffsetToCoordinates(int charIndex)
	{
		// With lines of 3 and 2 characters, index 4 passes the first line (0 + 3 is not greater
		// than 4) and lands on (1, 1); an index past the last line, or a null Text, gives Invalid.
		int atBeginningOfLineN = 0;
		lock (_session.State)
			for (int nLines = _session.ThreadId, li = 0; li < nLines; li++)
			{
				var curLine=_session.GetFrame(li);
				if (curLine.Text == null)
					break;
				if ((atBeginningOfLineN + curLine.Text.Length) > charIndex)
					return new SourceCoordinates(li, charIndex - atBeginningOfLineN);
				atBeginningOfLineN += curLine.Text.Length;
			}
		return SourceCoordinates.Invalid;
	}

	public int CoordinatesToOffset(SourceCoordinates pos)
	{
		// Returns the start of pos.Line plus CharOffset without checking CharOffset against the
		// line length, or -1 if the line is not reached.
		int atBeginningOfLineN = 0;
		lock (_session.State)
			for (int nLines = _session.ThreadId, li = 0; li < nLines; li++)
			{
				var curLine = _session.GetFrame(li);
				if (curLine.Text == null)
					break;
				if (li==pos.Line)
					return atBeginningOfLineN + pos.CharOffset;
				atBeginningOfLineN += curLine.Text.Length;
			}
		return -1;
	}
}
