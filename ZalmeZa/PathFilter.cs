/*
 * Holds gitignore-style name patterns in three stores: plain names in an exact-match dictionary,
 * slash-free globs in a regex list, and patterns containing '/' in a tree of FilterNode
 * components. A caller walking directories gets a FilterMatcher from CreateMatcher, calls Descend
 * for each directory it enters and calls Matches for each entry name. The flat stores are tested
 * at every depth, but tree rules apply only along the path Descend followed.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

public class PathFilter
{
    #region Construction

    public enum FilterAction
    {
        Exclude,
    }

    public struct FilterEntry
    {
        public string Pattern;
        public FilterAction Action;
        public FilterEntry(string pattern, FilterAction action = FilterAction.Exclude)
        {
            Pattern = pattern; 
            Action = action;
        }

        /// <summary>
        /// Parses a .gitignore line: empty lines are ignored; everything after `#` is a comment
        /// </summary>
        public static bool TryParseGitignoreLine(string line, out FilterEntry entry)
        {
            // Example: "  bin # build output" yields Pattern "bin", and a comment-only line yields
            // false; a '#' anywhere in the line starts the comment.
            line = line?.Trim();
            entry = default;
            if (string.IsNullOrEmpty(line))
                return false;

            var commentIndex = line.IndexOf('#');
            if (commentIndex >= 0)
                line = line.Substring(0, commentIndex).Trim();

            if (line == "")
                return  false;

            entry = new FilterEntry(line);
            return true;
        }

    }

    internal struct FilterRule
    {
        /// <summary>
        /// Order is the 1-based position among the non-empty patterns passed to the constructor.
        /// </summary>
        public int Order;
        public FilterAction Action2;

        public FilterRule(int id, FilterAction action)
        {
            Order = id;
            Action2 = action;
        }
    }

    internal class FilterNode
    {
        /// <summary>
        /// Set only on the node for a pattern's last component; intermediate nodes keep it null.
        /// </summary>
        public FilterRule? MatchedRule;
        public Dictionary<string, FilterNode> Children;
        public Dictionary<Regex, FilterNode> RegexChildren;


        public FilterNode GetOrAddChild(string name, bool caseSensitive)
        {
            // A component containing '?' or '*' becomes a regex child; the flag passed in is the
            // filter's ignoreCase value, so true gives literal children OrdinalIgnoreCase.
            if (name.IndexOfAny(WildcardChars) != -1)
            {
                if (RegexChildren == null)
                    RegexChildren = new Dictionary<Regex, FilterNode>();
                var regex = GlobPattern.MakeFileNameFilter(name, caseSensitive, false);
                return RegexChildren.GetOrInsertNew(regex);
            }
            if (Children == null)
                Children = new Dictionary<string, FilterNode>(caseSensitive ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            return Children.GetOrInsertNew(name);
        }

        public FilterNode FindChild(string name)
        {
            // Literal children are checked first, then regex children, where the first match in
            // dictionary enumeration order wins.
            if (Children?.TryGetValue(name, out var component) == true)
                return component;
            if (RegexChildren != null)
                foreach (var kv in RegexChildren)
                    if (kv.Key.IsMatch(name))
                        return kv.Value;
            return null;

        }
    }
    #endregion

    readonly Dictionary<string, FilterRule> m_ExactFilenameMatches;
    readonly List<KeyValuePair<Regex, FilterRule>> AdditionalRegexMatches = new List<KeyValuePair<Regex, FilterRule>>();
    readonly FilterNode m_NestedMatches;

    public PathFilter(FilterEntry[] pathMatches, bool ignoreCase)
    {
        if (ignoreCase)
            m_ExactFilenameMatches = new Dictionary<string, FilterRule>(StringComparer.OrdinalIgnoreCase);
        else
            m_ExactFilenameMatches = new Dictionary<string, FilterRule>();

        int index = 0;
        foreach (var match in pathMatches.EnsureNotNull())
        {
            if (string.IsNullOrEmpty(match.Pattern))
                continue;
            var action = new FilterRule(++index, match.Action);
            var normalized = match.Pattern.Replace('\\', '/');
            if (normalized.IndexOf('/') >= 0)
            {
                FilterNode root = m_NestedMatches ?? (m_NestedMatches = new FilterNode());
                // Empty components are dropped, so "/foo" and "foo/" both put a rule on the root's
                // child foo, which matches only at the walk's top level, while a plain "foo"
                // matches at any depth.
                foreach (var component in normalized.Split(new char[] { '/' }).Where(c=>c != ""))
                    root = root.GetOrAddChild(component, ignoreCase);
                // A pattern made only of slashes adds no components and sets no rule.
                if (root != m_NestedMatches)
                    root.MatchedRule = action;
            }
            else if (normalized.IndexOfAny(WildcardChars) != -1)
            {
                Regex r = GlobPattern.MakeFileNameFilter(normalized, ignoreCase, false);
                AdditionalRegexMatches.Add(new KeyValuePair<Regex, FilterRule>(r, action));
            }
            else
                m_ExactFilenameMatches[normalized] = action;
        }
    }

    /// <summary>
    /// Creates a matcher for walking a directory tree, or null if there are no rules.
    /// </summary>
    public FilterMatcher CreateMatcher()
    {
        // Callers must handle a null result when no non-empty patterns were given.
        if (m_NestedMatches == null && m_ExactFilenameMatches.Count == 0 && AdditionalRegexMatches.Count == 0)
            return null;
        else
            return new FilterMatcher(this, m_NestedMatches);
    }


    static readonly char[] WildcardChars = new[] { '?', '*' };

    public class FilterMatcher
    {
        PathFilter m_Owner;
        FilterNode m_NestedMatch;

        internal FilterMatcher(PathFilter owner, FilterNode nestedMatch)
        {
            m_Owner = owner; 
            m_NestedMatch = nestedMatch;
        }

        public FilterMatcher Descend(string name)
        {
            // Without a tree, one matcher serves every depth; once FindChild returns null, the new
            // matcher's Descend keeps returning itself, so only flat rules remain below that
            // point.
            if (m_NestedMatch == null)
                return this;
            return new FilterMatcher(m_Owner, m_NestedMatch.FindChild(name));
        }

        public bool Matches(string name)
        {
            if (m_Owner.m_ExactFilenameMatches.TryGetValue(name, out var action))
                return true;
            foreach (var regex in m_Owner.AdditionalRegexMatches)
                if (regex.Key.IsMatch(name))
                    return true;
            // Example: for "build/out", Matches("build") at the root is false because that node
            // has no rule, but after Descend("build"), Matches("out") is true.
            if (m_NestedMatch?.FindChild(name)?.MatchedRule != null)
                return true;
            return false;
        }
    }
}
