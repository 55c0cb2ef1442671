using ZalmeZa.Editor.Coordinates;

static class LineArrayExtensions
{
	/// <summary>
	/// The whole lines from the range's first line to its last, clipped to the array; with
	/// trimEmptyLines, blank lines at the end are left out.
	/// </summary>
	public static string[] GetLines(this string[] lines, SourceRange range, bool trimEmptyLines)
	{
		int first = range.InclusiveStart.Line < 0 ? 0 : range.InclusiveStart.Line;
		int last = range.ExclusiveEnd.Line < lines.Length ? range.ExclusiveEnd.Line : lines.Length - 1;
		if (trimEmptyLines)
			while (last >= first && string.IsNullOrWhiteSpace(lines[last]))
				last--;
		if (last < first)
			return new string[0];
		var result = new string[last - first + 1];
		System.Array.Copy(lines, first, result, 0, result.Length);
		return result;
	}
}
