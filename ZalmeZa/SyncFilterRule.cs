/*
 * Turns user filter text into ordered include and exclude rules that match forward-slash paths by
 * regex. Rules come from raw regexes (Parse), from globs via Glob2Regex (FromWildcard), from runs
 * of globs (ParseMultiple, ParseExcludes), or from explicit path lists (FromPathList). The
 * constructor precomputes two shortcuts that Matches uses to avoid the full regex.
 */
using ManagedLibSSH2.QuickSync;
using MeldeTia;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

public struct SyncFilterRule
{
	public readonly Regex Pattern;
	public readonly QuickSyncAction Action;
	public override string ToString()
	{
		if (Action == QuickSyncAction.Include)
			return Pattern.ToString();
		return "-" + Pattern?.ToString();
	}

	/// <summary>
	/// Tries to parse the rule, where wildcarded symbols are regex-specific
	/// </summary>
	public static SyncFilterRule Parse(string rule, bool caseInsensitive)
	{
		if (rule == null)
			throw new ArgumentException("mask");

		QuickSyncAction action = QuickSyncAction.Include;
		// A leading "-" makes the rule an exclusion and is not part of the regex.
		if (rule.StartsWith("-"))
		{
			action = QuickSyncAction.Exclude;
			rule = rule.Substring(1);
		}

		return new SyncFilterRule(new Regex(rule, caseInsensitive ? RegexOptions.IgnoreCase : RegexOptions.None), action);
	}

	/// <summary>
	/// Parses a wildcard rule, using forward slashes as path separators
	/// </summary>
	public static SyncFilterRule FromWildcard(string rule, bool caseInsensitive)
	{
		if (rule == null)
			throw new ArgumentException("mask");

		// Backslashes become forward slashes before translation, so Windows-style globs match
		// forward-slash paths; the exclusion flag comes from Glob2Regex.
		rule = rule.Replace('\\', '/');
		var parsed = Glob2Regex.TranslateGlob(rule, caseInsensitive);
		return new SyncFilterRule(parsed.Regex, parsed.Exclude ? QuickSyncAction.Exclude : QuickSyncAction.Include);
	}

	public SyncFilterRule(Regex mask, QuickSyncAction filterAction)
	{
		Pattern = mask;
		Action = filterAction;

		var s = mask.ToString();
		if (s.StartsWith("(^|.*/)") && s.IndexOf('/', "(^|.*/)".Length) == -1)	//Optimization: getting rid of regexps for the most popular masks
			m_FileNameOnlyPattern = new Regex("^" + s.Substring("(^|.*/)".Length), mask.Options);
		else
			m_FileNameOnlyPattern = null;

		// ".*" and "^.*$" match any string, so Matches returns true for them without running a
		// regex.
		m_Fast = s == ".*" || s == "^.*$";
	}

	private readonly Regex m_FileNameOnlyPattern;
	private readonly bool m_Fast;

	public static SyncFilterRule[] FromPathList(IEnumerable<string> files, bool caseInsensitive)
	{
		HashSet<string> allParents = new HashSet<string>(), files2 = new HashSet<string>(), dirsWithContents = new HashSet<string>();
		bool hasEverything = false;
		foreach (var file in files)
		{
			if (string.IsNullOrEmpty(file))
				continue;
			var canonicalized = file.Replace('\\', '/');
			if (canonicalized == "*")
				hasEverything = true;
			else if (canonicalized.EndsWith("/*"))
				dirsWithContents.Add(canonicalized.Substring(0, canonicalized.Length - 2));
			else
				files2.Add(canonicalized);

			for (string s = PathHelper.GetParentDirectory(canonicalized); !string.IsNullOrEmpty(s); s = PathHelper.GetParentDirectory(s))
				allParents.Add(s);
		}

		var rules = new List<SyncFilterRule>();
		if (allParents.Count > 0)
			rules.Add(new SyncFilterRule(new Regex("^(" + string.Join("|", allParents.ArraySelect(Regex.Escape)) + ")$", caseInsensitive ? RegexOptions.IgnoreCase : RegexOptions.None), QuickSyncAction.Include));

		if (files2.Count > 0)
			rules.Add(new SyncFilterRule(new Regex("^(" + string.Join("|", files2.ArraySelect(Regex.Escape)) + ")($|/.*)", caseInsensitive ? RegexOptions.IgnoreCase : RegexOptions.None), QuickSyncAction.Include));

		if (dirsWithContents.Count > 0)
			rules.Add(new SyncFilterRule(new Regex("^(" + string.Join("|", dirsWithContents.ArraySelect(Regex.Escape)) + ")/\\.$", caseInsensitive ? RegexOptions.IgnoreCase : RegexOptions.None), QuickSyncAction.Include));

		if (hasEverything)
			rules.Add(new SyncFilterRule(new Regex(@"^\.$"), QuickSyncAction.Include));

		return rules.ToArray();
	}

	public static SyncFilterRule[] ParseMultiple(string input, bool caseInsensitive, char delimiter = ';')
	{
		if (input == null)
			return null;

		string[] args = input.Split(new char[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);
		if (args.Length == 0)
			return null;
		return ParseMultiple(args, caseInsensitive);
	}

	/// <summary>
	/// Consecutive entries with the same sign are joined with ';' into one FromWildcard rule, so
	/// order is kept. Example: "*.c", "*.h", "-*.o", "*" gives three rules. currentExclusionState
	/// is true for entries without a leading "-".
	/// </summary>
	public static SyncFilterRule[] ParseMultiple(IEnumerable<string> files, bool caseInsensitive)
	{
		if (files == null)
			return null;
		List<string> rulePartials = new List<string>();
		bool previousExclusionState = false;
		var result = new List<SyncFilterRule>();
		foreach (var file in files)
		{
			bool currentExclusionState = true;

			string actual = file;
			if (file.StartsWith("-"))
			{
				currentExclusionState = false;
				actual = file.Substring(1);
			}

			if (rulePartials.Count > 0 && currentExclusionState != previousExclusionState)
			{
				result.Add(FromWildcard((previousExclusionState ? "" : "-") + string.Join(";", rulePartials.ToArray()), caseInsensitive));
				rulePartials.Clear();
			}
			rulePartials.Add(actual);
			previousExclusionState = currentExclusionState;
		}
		if(rulePartials.Count > 0)
			result.Add(FromWildcard((previousExclusionState ? "" : "-") + string.Join(";", rulePartials.ToArray()), caseInsensitive));
		return result.ToArray();

	}

	public bool Matches(string extractedPath)
	{
		if (Pattern == null || extractedPath == null)
			return false;

		if (m_Fast)
			return true;

		if (m_FileNameOnlyPattern != null)
		{
			// Only the text after the last slash is tested against the file-name pattern.
			var idx = extractedPath.LastIndexOf('/');
			if (idx != -1)
				extractedPath = extractedPath.Substring(idx + 1);
			return m_FileNameOnlyPattern.IsMatch(extractedPath);
		}

		return Pattern.IsMatch(extractedPath);
	}

	public static SyncFilterRule[] ParseExcludes(string[] excludePatterns, bool caseInsensitive)
	{
		if (excludePatterns == null)
			return null;
		// Each pattern becomes an exclusion, and a trailing "*" is then passed to AppendSlow so
		// that the remaining paths are included.
		return ParseMultiple(excludePatterns.Select(s => "-" + s).AppendSlow("*"), caseInsensitive);
	}

	public static readonly SyncFilterRule MatchAll = new SyncFilterRule(new Regex(".*"), QuickSyncAction.Include);
	public static readonly SyncFilterRule[] DefaultFilters = new SyncFilterRule[] { MatchAll };
}
