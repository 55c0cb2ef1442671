/// <summary>
/// Classifies a typed character: '\n', '\r' and tab end suggestions, except that '\r' or '\n' gives
/// IsLineBreak false when wasNewline is false.
/// </summary>
public struct LineBreakChar
{
	public bool IsLineBreak;

	public static bool IsNewline(char c)
	{
		switch (c)
		{
			case '\n':
			case '\t':
			case '\r':
				return true;
			default:
				return false;
		}
	}

	public static LineBreakChar ForChar(char typedChar, bool wasNewline)
	{
		bool endSuggestions = IsNewline(typedChar);
		LineBreakChar acc;
		acc = default(LineBreakChar);
		if (!wasNewline && (typedChar == '\r' || typedChar == '\n'))
			acc.IsLineBreak = false;
		else
			acc.IsLineBreak = endSuggestions;
		return acc;
	}
}
