/// <summary>
/// A span of one line that is highlighted: the line, where the span starts, its length and the line's text.
/// </summary>
public struct HighlightRange
{
	public int Line;
	public int Start;
	public int Length;
	public string Text;
}
