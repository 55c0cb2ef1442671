using System;
using System.Collections.Generic;

/// <summary>
/// The text helpers that the icon rules parse their options and overlays with.
/// </summary>
public static class StringHelper
{
	/// <summary>
	/// Splits at the first separator; text without it gives the two default parts.
	/// </summary>
	public static KeyValuePair<string, string> SplitIntoTwoParts(string text, string separator, string defaultKey, string defaultValue)
	{
		int index = text?.IndexOf(separator, StringComparison.Ordinal) ?? -1;
		if (index < 0)
			return new KeyValuePair<string, string>(defaultKey, defaultValue);
		return new KeyValuePair<string, string>(text.Substring(0, index), text.Substring(index + separator.Length));
	}

	public static KeyValuePair<string, string> SplitIntoTwoParts(string text, char separator, string defaultKey, string defaultValue)
	{
		return SplitIntoTwoParts(text, separator.ToString(), defaultKey, defaultValue);
	}
}

public static class StringExtensions
{
	public const string DollarLabelMacroStart = "${";

	/// <summary>
	/// Replaces each macro (the start marker, a name, '}') by the resolver's value for the name;
	/// a name that the resolver does not know is left as it is.
	/// </summary>
	public static string ExpandMacros(string text, string macroStart, Func<string, string> resolver)
	{
		int pos = 0;
		for (;;)
		{
			int start = text.IndexOf(macroStart, pos, StringComparison.Ordinal);
			if (start < 0)
				return text;
			int end = text.IndexOf('}', start + macroStart.Length);
			if (end < 0)
				return text;
			var value = resolver(text.Substring(start + macroStart.Length, end - start - macroStart.Length));
			if (value == null)
			{
				pos = end + 1;
				continue;
			}
			text = text.Substring(0, start) + value + text.Substring(end + 1);
			pos = start + value.Length;
		}
	}
}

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
