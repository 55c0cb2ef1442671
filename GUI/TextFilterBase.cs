/*
 * Turns a text filter string into a matcher and produces highlighted text for matches.
 * CreateFilter chooses a plain substring filter, or a pattern filter when the string has any
 * special character. ApplyFilter rebuilds CurrentFilter from TextFilter. HighlightEnum uses the
 * current filter and falls back to unhighlighted text when there is no filter or no highlight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Text;
using Dravidor.GUI.Portable.Filters;

public abstract class TextFilterBase : FilterControllerBase
{
    public interface ITextFilter
    {
        bool Matches(string text);
        ColoredTextBlockCollection Highlight(string text, Type enumType, int enumValue, string prefix = null);
    }

    protected TextFilterBase(IFilterSuggestionManager collection) : base(collection)
    {
    }

    protected ITextFilter CurrentFilter { get; private set; }

    /// <summary>
    /// Examples: "foo" gives a case-insensitive substring filter; "foo;-bar" gives a pattern filter
    /// that needs foo and rejects bar. A null or empty string gives null, which means no filtering.
    /// </summary>
    public static ITextFilter CreateFilter(string filter)
    {
        if (string.IsNullOrEmpty(filter))
            return null;
        if (filter.IndexOfAny(PatternTextFilter.SpecialChars) != -1)
            return new PatternTextFilter(filter);
        else
            return new SubstringTextFilter(filter);
    }

    protected override void ApplyFilter()
    {
        CurrentFilter = CreateFilter(TextFilter);
    }

    public ColoredTextBlockCollection HighlightEnum<T>(string text, T value) where T : Enum
    {
        // A pattern filter returns null when nothing matches or a negated term matches; the ??
        // then yields plain text.
        return CurrentFilter?.Highlight(text, typeof(T), Convert.ToInt32(value)) ?? ColoredTextBlockCollection.MakeSimple(text);
    }

    protected class SubstringTextFilter : ITextFilter
    {
        private readonly string _Text;
        public SubstringTextFilter(string text) { _Text = text; }
        public bool Matches(string text)
        {
            // Null or empty text never matches, even when the filter text is empty.
            if (string.IsNullOrEmpty(text))
                return false;
            return -1 != text.IndexOf(_Text, StringComparison.InvariantCultureIgnoreCase);
        }

        public ColoredTextBlockCollection Highlight(string text, Type enumType, int enumValue, string prefix = null)
        {
            return ColoredTextBlockCollection.HighlightAll(text, _Text, StringComparison.InvariantCultureIgnoreCase, enumType, enumValue, prefix);
        }
    }

    /// <summary>
    /// A filter string is split on ';' into terms. '-' negates a term, '^' anchors it to the start
    /// and '$' to the end. The text matches if no negated term matches and at least one positive
    /// term does.
    /// </summary>
    protected class PatternTextFilter : ITextFilter
    {
        public const char AnchorStart = '^', AnchorEnd = '$', TermSeparator = ';', NegationPrefix = '-';
        public static readonly char[] SpecialChars = { AnchorStart, AnchorEnd, TermSeparator, NegationPrefix };
        FilterTerm[] _Conditions;

        public PatternTextFilter(string text)
        {
            // Terms left empty after their markers are stripped, such as "" or "^", are dropped.
            _Conditions = text.Split(TermSeparator).Select(c => FilterTerm.Parse(c)).Where(c => c.Text.Length > 0).ToArray();
        }
        public bool Matches(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;
            // With only negated terms, found stays false, so no text matches.
            var found = false;
            foreach (var condition in _Conditions)
            {
                if (condition.IsExcluded && condition.Matches(text))
                    return false;
                if (!condition.IsExcluded && !found)
                    found = condition.Matches(text);
            }

            return found;
        }

        /// <summary>
        /// Each positive match adds a +1 marker at its start and a -1 marker at its end. After
        /// sorting by index, walking the running sum splits the text into alternating plain and
        /// highlighted blocks. The result is null if a negated term matches or no term produces
        /// markers.
        /// </summary>
        public ColoredTextBlockCollection Highlight(string text, Type enumType, int enumValue, string prefix = null)
        {
            var set = new List<MatchMarker>();
            foreach (var condition in _Conditions)
            {
                if (condition.IsExcluded)
                {
                    if (condition.Matches(text))
                        return null;
                }
                else
                    condition.CollectMatches(text, set);
            }

            if (set.Count == 0)
                return null;
            set.Sort((a, b) => a.Index.CompareTo(b.Index));

            var blocks = new List<ColoredTextBlock>();

            if (!string.IsNullOrEmpty(prefix))
                blocks.Add(new ColoredTextBlock(prefix, 0, 0));

            int pos = 0, delta = 0;

            foreach (var break_ in set)
            {
                int ndelta = delta + break_.Change;
                // A block boundary is a marker where the depth crosses between zero and non-zero.
                // Markers inside overlapping matches change the depth without crossing zero and
                // are skipped.
                bool StartBlock = (delta != 0) != (ndelta != 0);
                delta = ndelta;
                if (!StartBlock || break_.Index <= pos)
                    continue;

                // When depth returns to zero, the segment that just closed was inside a match and
                // gets enumValue. Example: "abcab" with term "ab" gives markers 0+1, 2-1, 3+1,
                // 5-1, which produce blocks "ab" (highlighted), "c" (plain) and "ab"
                // (highlighted).
                bool match = ndelta == 0;
                blocks.Add(new ColoredTextBlock(text.Substring(pos, break_.Index - pos), match ? enumValue : 0, 0));
                pos = break_.Index;
            }
            if (pos < text.Length)
                blocks.Add(new ColoredTextBlock(text.Substring(pos), 0, 0));
            return new ColoredTextBlockCollection(enumType, blocks);
        }

        struct MatchMarker
        {
            public readonly int Index, Change;

            public MatchMarker(int index, int change)
            {
                Index = index;
                Change = change;
            }

            public static void AddMarkers(List<MatchMarker> set, int start, int delta)
            {
                set.Add(new MatchMarker(start, 1));
                set.Add(new MatchMarker(start + delta, -1));
            }

            public override string ToString()
            {
                return $"[{Index}] = {Change}";
            }
        }

        /// <summary>
        /// StartsWith and EndsWith combine by bitwise OR into Exact (1 | 2 = 3), and Contains is 0.
        /// </summary>
        enum TermKind
        {
            Contains,
            StartsWith,
            EndsWith,
            Exact,
        }

        struct FilterTerm
        {
            public readonly TermKind Kind;
            public readonly string Text;
            public readonly bool IsExcluded;

            public FilterTerm(TermKind kind, string text, bool isExcluded)
            {
                Kind = kind;
                Text = text;
                IsExcluded = isExcluded;
            }

            /// <summary>
            /// Example: "-^ab$" sets negation and StartsWith, then ORs in EndsWith to get Exact,
            /// leaving Text "ab" with IsExcluded true.
            /// </summary>
            public static FilterTerm Parse(string item)
            {
                bool negative = false;
                var type = TermKind.Contains;
                int beg = 0, end = 0;
                if (item.Length > beg && item[beg] == NegationPrefix)
                {
                    negative = true;
                    beg++;
                }
                if (item.Length > beg && item[beg] == AnchorStart)
                {
                    type |= TermKind.StartsWith;
                    beg++;
                }
                // Only one trailing '$' is removed. The check still runs on a term that is only
                // "-" or "^", whose remaining text is empty and gets filtered out.
                if (item.Length > end && item[item.Length - 1 - end] == AnchorEnd)
                {
                    type |= TermKind.EndsWith;
                    end++;
                }
                return new FilterTerm(type, item.Substring(beg, item.Length - beg - end), negative);
            }

            private const StringComparison Cmp = StringComparison.InvariantCultureIgnoreCase;

            public bool Matches(string text)
            {
                switch (Kind)
                {
                    case TermKind.StartsWith:
                        return text.StartsWith(Text, Cmp);
                    case TermKind.EndsWith:
                        return text.EndsWith(Text, Cmp);
                    case TermKind.Exact:
                        return text.Equals(Text, Cmp);
                    default:
                        return -1 != text.IndexOf(Text, Cmp);
                }
            }

            public void CollectMatches(string text, List<MatchMarker> ranges)
            {
                switch (Kind)
                {
                    case TermKind.StartsWith:
                        if (text.StartsWith(Text, Cmp))
                            MatchMarker.AddMarkers(ranges, 0, Text.Length);
                        break;
                    case TermKind.EndsWith:
                        if (text.EndsWith(Text, Cmp))
                            MatchMarker.AddMarkers(ranges, text.Length - Text.Length, Text.Length);
                        break;
                    case TermKind.Exact:
                        if (text.Equals(Text, Cmp))
                            MatchMarker.AddMarkers(ranges, 0, Text.Length);
                        break;
                    default:
                        // Searching resumes after each hit, so overlapping occurrences are not
                        // counted. Example: "aaa" with term "aa" marks only 0..2. The length check
                        // keeps an empty term from looping forever.
                        if (Text.Length > 0)
                            for (int pos = 0; ;)
                            {
                                int next = text.IndexOf(Text, pos, Cmp);
                                if (next == -1)
                                    break;
                                MatchMarker.AddMarkers(ranges, next, Text.Length);
                                pos = next + Text.Length;
                            }
                        break;
                }
            }
        }
    }
}
