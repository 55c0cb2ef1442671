/*
 * Helpers for the leading spaces and tabs of a line. ReindentLine moves a line's indent from an
 * old base indent to a new one, trying exact match, unchanged base, shared prefix and shared
 * suffix before falling back to width arithmetic. Widths count a tab as advancing to the next
 * multiple of the tab size.
 */
using MeldeTia.Text;
using System;


public static class LineTokenizer
{
	public static string GetLeadingWhitespace(string line)
	{
		// A null line gives "", and a line made only of spaces and tabs is returned whole.
		if (line == null)
			return "";
		char c;
		for (int i = 0; i < line.Length; i++)
		{
			c = line[i];
			if (c != '\t' && c != ' ')
				return line.Substring(0, i);
		}

		return line;
	}


	public static void PrependIndent(ref string text, SimpleIndentationSettings settings)
	{
		text = settings.IndentText + text;
	}

	public static string ReindentLine(string originalIndent, string origin, string newIndent, SimpleIndentationSettings settings)
	{
		if (origin == originalIndent)
			return newIndent;
		if (originalIndent == newIndent)
			return origin;

		// With base "\t", line indent "\t  " and new base "    ", the base is swapped and the
		// extra two spaces kept, giving six spaces.
		if (origin.StartsWith(originalIndent))
			return newIndent + origin.Substring(originalIndent.Length);

		if (originalIndent.StartsWith(origin))
		{
			string suffix = originalIndent.Substring(origin.Length);
			if (newIndent.EndsWith(suffix))
				return newIndent.Substring(0, newIndent.Length - suffix.Length);
		}

		if (originalIndent.EndsWith(origin))
		{
			string prefix = originalIndent.Substring(0, originalIndent.Length - origin.Length);
			if (newIndent.StartsWith(prefix))
				return newIndent.Substring(prefix.Length);
		}

		/* Different prefixes/suffixes means that the lines have complex different indentation (e.g. spaces before tabs).
		 * Convert all to tab widths and do simple math:
		 */
		int originWidth = GetIndentWidth(originalIndent, settings.IndentSize);
		// With IndentSize 4, base "\t" is width 4 and line indent "  \t  " is width 6, an offset
		// of 2; new base "    " gives target 6, written as "\t  " in tabs mode or six spaces
		// otherwise.
		int off = GetIndentWidth(origin, settings.IndentSize) - originWidth;
		int targetWidth = GetIndentWidth(newIndent, settings.IndentSize) + off;
		if (targetWidth < 0) 
			targetWidth = 0;
		if (settings.InsertTabs)
			return new string('\t', targetWidth / settings.IndentSize) + new string(' ', targetWidth % settings.IndentSize);
		else
			return new string(' ', targetWidth);
	}

	static int GetIndentWidth(string indent, int tabSize)
	{
		int width = 0;
		foreach (char c in indent)
		{
			switch (c)
			{
				case ' ':
					width++;
					break;
				case '\t':
					// A tab rounds down to the last stop and adds one full stop: width 2 becomes
					// 4, and width 4 becomes 8.
					width = width / tabSize * tabSize + tabSize;
					break;
				default:
					return width;
			}
		}
		return width;
	}

	public static int DistanceToNextTabStop(int width, int tabSize)
	{
		// Width 5 with tab size 4 gives 3; a width already on a stop gives a full tab size, never
		// 0.
		return tabSize - width % tabSize;
	}
}
