using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Where inserted text ends: after the last line break it is on a later line, at the length of
/// the text's last line.
/// </summary>
public static class CoordinateCalculator
{
	public static SourceCoordinates GetEndPosition(SourceCoordinates start, string text)
	{
		if (string.IsNullOrEmpty(text))
			return start;
		int lineBreaks = 0, lastLineStart = 0;
		for (int i = 0; i < text.Length; i++)
			if (text[i] == '\n')
			{
				lineBreaks++;
				lastLineStart = i + 1;
			}
		if (lineBreaks == 0)
			return new SourceCoordinates(start.Line, start.CharOffset + text.Length);
		return new SourceCoordinates(start.Line + lineBreaks, text.Length - lastLineStart);
	}
}
