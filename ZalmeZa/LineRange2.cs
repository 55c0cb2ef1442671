using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// A span of Length characters on one line, starting at StartColumn.
/// </summary>
public struct LineRange2
{
	public int Line;
	public int StartColumn;
	public int Length;
	public ParseResult.Kind Owner;

	public LineRange2(int line, int startColumn, int length, ParseResult.Kind owner)
	{
		Line = line;
		StartColumn = startColumn;
		Length = length;
		Owner = owner;
	}

	public override string ToString()
	{
		// Prints the end column exclusively; line 3, column 4, length 2 gives "L3: 4..6".
		return string.Format("L{0}: {1}..{2}", Line, StartColumn, StartColumn + Length);
	}
}
