using System;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// A sync rule as a path regex. The rule holds masks separated by ';' and may start with '-'.
/// Masks without '/' match a file name in any folder; with '/' they match the path from the root
/// (a leading '/' is dropped). Wildcards stop at '/'. Exclude is set for a rule with the '-' sign.
/// </summary>
public static class Glob2Regex
{
	public struct TranslatedGlob
	{
		public Regex Regex;
		public bool Exclude;
	}

	public static TranslatedGlob TranslateGlob(string rule, bool caseInsensitive)
	{
		bool negated = rule.StartsWith("-");
		if (negated)
			rule = rule.Substring(1);
		string[] masks = rule.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
		string pattern;
		if (masks.All(m => m.IndexOf('/') == -1))
			pattern = "(^|.*/)(" + string.Join("|", masks.Select(m => GlobPattern.TranslateMask(m, false))) + ")$";
		else
			pattern = "^(" + string.Join("|", masks.Select(m => m.IndexOf('/') == -1 ? "(.*/)?" + GlobPattern.TranslateMask(m, false) : GlobPattern.TranslateMask(m.TrimStart('/'), false))) + ")$";
		var regex = new Regex(pattern, caseInsensitive ? RegexOptions.IgnoreCase : RegexOptions.None);
		return new TranslatedGlob { Regex = regex, Exclude = negated };
	}
}
