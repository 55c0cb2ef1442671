/*
 * Pairs an old and a new indentation prefix and rewrites lines by splitting off each line's
 * leading whitespace, mapping it through LineTokenizer.ReindentLine and reattaching the rest of
 * the line. ChangeLines skips all work when there is no real change.
 */
using MeldeTia.Text;
using System.Runtime.CompilerServices;

public struct IndentationChange
{
	public string OldPrefix;
	public string NewPrefix;

	public IndentationChange(string originalIndent, string newIndent)
	{
		OldPrefix = originalIndent;
		NewPrefix = newIndent;
	}

	public bool IsChange => OldPrefix != null && NewPrefix != null && OldPrefix != NewPrefix;


	public string ChangeLine(string text, SimpleIndentationSettings indentationSettings)
	{
		string origin = LineTokenizer.GetLeadingWhitespace(text) ?? "";
		string newIndent = LineTokenizer.ReindentLine(OldPrefix, origin, NewPrefix, indentationSettings);

		return newIndent + text.Substring(origin.Length);
	}

	public string[] ChangeLines(string[] lines, SimpleIndentationSettings indentationSettings)
	{
		// When either prefix is null or both are equal, the same array instance is returned rather
		// than a copy.
		if (!IsChange)
			return lines;
		string[] ret = new string[lines.Length];
		for (int i = 0; i < lines.Length; i++)
			ret[i] = ChangeLine(lines[i], indentationSettings);
		return ret;
	}
}
