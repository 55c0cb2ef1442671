using System;

/// <summary>
/// Parses an enum member by name, ignoring case; null when the text names none.
/// </summary>
public static class EnumParser<T> where T : struct, Enum
{
	public static T? TryParse(string text)
	{
		if (Enum.TryParse(text, true, out T value))
			return value;
		return null;
	}
}
