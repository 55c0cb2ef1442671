using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Wildcard masks ('*' any run, '?' one character) as regular expressions over a file name or a
/// path; every other character stands for itself.
/// </summary>
public static class GlobPattern
{
	/// <summary>
	/// With wildcardsCrossSlashes off, '*' and '?' stop at '/', so a mask matches one path
	/// component.
	/// </summary>
	public static Regex MakeFileNameFilter(string mask, bool ignoreCase, bool wildcardsCrossSlashes)
	{
		return new Regex("^" + TranslateMask(mask, wildcardsCrossSlashes) + "$", ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
	}

	/// <summary>
	/// The regex text of a mask, without anchors. '**' matches across slashes in any case.
	/// </summary>
	public static string TranslateMask(string mask, bool wildcardsCrossSlashes)
	{
		string any = wildcardsCrossSlashes ? ".*" : "[^/]*";
		string one = wildcardsCrossSlashes ? "." : "[^/]";
		StringBuilder result = new StringBuilder();
		for (int i = 0; i < mask.Length; i++)
		{
			char c = mask[i];
			if (c == '*' && i + 1 < mask.Length && mask[i + 1] == '*')
			{
				result.Append(".*");
				i++;
			}
			else if (c == '*')
				result.Append(any);
			else if (c == '?')
				result.Append(one);
			else
				result.Append(Regex.Escape(c.ToString()));
		}
		return result.ToString();
	}
}
