/// <summary>
/// A highlighted run of one line: its line, start column, length and text.
/// </summary>
public struct HighlightRange
{
	public int Line;
	public int Start;
	public int Length;
	public string Text;
}
