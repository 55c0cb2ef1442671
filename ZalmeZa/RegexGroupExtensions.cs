/*
 * Replaces the text a regex group matched in source with newValue, using the group's Index and
 * Length.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

public static class RegexGroupExtensions
{
	public static string ReplaceGroup(this System.Text.RegularExpressions.Group g, string source, string newValue)
	{
		return source.Substring(0, g.Index) + newValue + source.Substring(g.Index + g.Length);
	}
}
