using System.Text.RegularExpressions;

/// <summary>
/// A sync rule as a path regex: a leading '!' sets Exclude; a rule without '/' matches a file name
/// in any folder, one with '/' matches from the root (a leading '/' is dropped).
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
		bool exclude = rule.StartsWith("!");
		if (exclude)
			rule = rule.Substring(1);
		string prefix = rule.IndexOf('/') == -1 ? "(^|.*/)" : "^";
		var regex = new Regex(prefix + GlobPattern.TranslateMask(rule.TrimStart('/'), false) + "$", caseInsensitive ? RegexOptions.IgnoreCase : RegexOptions.None);
		return new TranslatedGlob { Regex = regex, Exclude = exclude };
	}
}
