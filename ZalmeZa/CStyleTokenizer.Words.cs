using ZalmeZa.Editor.Coordinates;

public partial class CStyleTokenizer
{
	/// <summary>
	/// The run of characters of one type (identifier characters, white space or other characters)
	/// at the position: around it for CustomKind.Word, from it on for Forward, and up to it for
	/// Backward. An empty run gives the empty range at the position.
	/// </summary>
	public static SourceRange GetCharacterTypeSelectionRanges(string line, SourceCoordinates position, CustomKind kind)
	{
		int offset = System.Math.Max(0, System.Math.Min(position.CharOffset, line.Length));
		int start = offset, end = offset;
		if (kind != CustomKind.Backward && offset < line.Length)
		{
			int type = GetCharacterType(line[offset]);
			while (end < line.Length && GetCharacterType(line[end]) == type)
				end++;
			if (kind == CustomKind.Word)
				while (start > 0 && GetCharacterType(line[start - 1]) == type)
					start--;
		}
		else if (kind == CustomKind.Backward && offset > 0)
		{
			int type = GetCharacterType(line[offset - 1]);
			while (start > 0 && GetCharacterType(line[start - 1]) == type)
				start--;
		}
		return new SourceRange(new SourceCoordinates(position.Line, start), new SourceCoordinates(position.Line, end));
	}

	static int GetCharacterType(char c)
	{
		if (char.IsWhiteSpace(c))
			return 0;
		return IsIdentifierChar(c) ? 1 : 2;
	}
}
