/*
 * Computes a line diff between two texts, refines changed lines into character edits, and turns
 * the result into text edits. The string constructor builds a DiffInput that splits both texts
 * into lines and diffs them with all whitespace removed. The main constructor walks those line
 * hunks in order and fills Items with DiffChange entries for whole-line blocks and LineChange
 * entries for line pairs. Multi-line replacements are split by token matching, with MatchLines
 * voting on which lines pair up. GetChanges and EnumerateItems later read Items. Flag Shared folds
 * CRLF into LF, and flag Exclusive turns off line refinement.
 */
using MeldeTia.Text;
using ZalmeZa.Editor.Coordinates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MeldeTia.Tools;
using ZalmeZa.Tools;

public partial class TextDiffer {
    /// <summary>
    /// Filled once by the constructor in ascending line order, mixing DiffChange and LineChange
    /// entries.
    /// </summary>
    public readonly DiffItem[] Items;
    public readonly TextBlock2 Original;
    public readonly TextBlock2 Modified;

    private readonly ReadFlags flags;
    private string label;
    public string Label {
        get { return label; } set { label = value; }
    }

    /// <summary>
    /// Base of the two item kinds; ClearCache drops whatever per-item view state the subclass
    /// holds.
    /// </summary>
    public abstract class DiffItem { public abstract void ClearCache(); }

    /// <summary>
    /// One-shot helper that builds a differ with default line hunks and returns its edits in
    /// reverse document order.
    /// </summary>
    public static TextEdit[] ComputeChanges(string originalText, string modifiedText, ReadFlags flags) {
        TextDiffer differ = new TextDiffer(originalText, modifiedText, flags);
        return differ.GetChanges();
    }

    /// <summary>
    /// Joins the non-whitespace runs of a line, for example "  foo  bar\r\n" gives "foobar". Lines
    /// that differ only in spaces, tabs or line endings therefore give equal diff keys.
    /// </summary>
    static string StripWhitespace(string text) {
        var result = new StringBuilder();
        var wordStart = -1;
        for (var i = 0; i < text.Length; i++) {
            if (text[i] != ' ' && text[i] != '\t' && text[i] != '\r' && text[i] != '\n') {
                if (wordStart == -1)
                    wordStart = i;
            }
            else if (wordStart != -1) {
                result.Append(text.Substring(wordStart, i - wordStart));
                wordStart = -1;
            }
        }
        if (wordStart != -1)
            result.Append(text.Substring(wordStart));
        return result.ToString();
    }

    /// <summary>
    /// Stores the trailing newlines apart, diffs the two lines token by token with ordinal
    /// comparison, filters the token hunks and converts them to character offsets. The stored texts
    /// and edits exclude the newline, which TryGetChange handles on its own.
    /// </summary>
    private LineChange CreateLineChange(int originalLine, int modifiedLine, string originalText, string modifiedText) {
        var originalNewline = StringHelpers.TakeTrailingNewlines(ref originalText);
        var modifiedNewline = StringHelpers.TakeTrailingNewlines(ref modifiedText);
        var originalTokens = DiffEngine.Tokenize(originalText, 0, false).ToArray();
        var modifiedTokens = DiffEngine.Tokenize(modifiedText, 0, false).ToArray();
        IEnumerable<LineMap.DiffHunk> hunks = LineMap.Diff(originalTokens.Select(a => a.Text).ToArray(), modifiedTokens.Select(b => b.Text).ToArray(), StringComparer.Ordinal);
        var edits = new List<LineMap.DiffHunk>();
        foreach (var hunk in DiffEngine.FilterHunks(hunks, originalTokens.Length, i => !DataExtensions.IsNonTrivial(originalTokens[i].Text)))
            edits.Add(DiffEngine.ToCharacterHunk(hunk, originalTokens, modifiedTokens, originalText.Length, modifiedText.Length));
        return new LineChange(originalLine, modifiedLine, originalText, modifiedText, edits.ToArray(), originalNewline, modifiedNewline);
    }

    bool HasFlag(ReadFlags flag) { return (flags & flag) != 0; }
    /// <summary>
    /// Shared is the flag that also makes the constructor normalize CRLF to LF before comparing
    /// lines.
    /// </summary>
    public bool IgnoreLineEndings { get { return HasFlag(ReadFlags.Shared); } }
    public static TextBlock2 FromText(string text) { return TextBlock2.FromText(text, true); }

    /// <summary>
    /// Chains through DiffInput because a constructor initializer cannot compute the line hunks
    /// into locals first.
    /// </summary>
    public TextDiffer(string originalText, string modifiedText, ReadFlags flags = ReadFlags.None)
      : this(new DiffInput(originalText, modifiedText), flags) { }

    private TextDiffer(DiffInput input, ReadFlags flags) : this(input.OriginalText, input.ModifiedText, input.Hunks, flags) { }

    /// <summary>
    /// Bundles both text blocks with the line hunks so they can be passed as a unit to the main
    /// constructor.
    /// </summary>
    public struct DiffInput {
        public readonly TextBlock2 OriginalText;
        public readonly TextBlock2 ModifiedText;
        public readonly IEnumerable<LineMap.DiffHunk> Hunks;

        public DiffInput(TextBlock2 originalText, TextBlock2 modifiedText, IEnumerable<LineMap.DiffHunk> hunks) { OriginalText = originalText; ModifiedText = modifiedText; Hunks = hunks; }
        public DiffInput(string originalText, string modifiedText) {
            OriginalText = FromText(originalText);
            ModifiedText = FromText(modifiedText);
            // Lines are read without terminators and stripped of whitespace. Whitespace-only
            // changes therefore fall outside the hunks and are caught later by the exact line
            // comparisons.
            Hunks = LineMap.Diff(OriginalText.GetLineTexts(AccessMask.None).Select(StripWhitespace).ToArray(), ModifiedText.GetLineTexts(AccessMask.None).Select(StripWhitespace).ToArray(), StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// The hunks must be in ascending order and must cover every line difference in their own key
    /// space. Each stretch between hunks must have the same length on both sides, or the index
    /// checks below fail.
    /// </summary>
    public TextDiffer(TextBlock2 original, TextBlock2 modified, IEnumerable<LineMap.DiffHunk> hunks, ReadFlags flags = ReadFlags.None)
    {
        this.flags = flags;
        Original = original; Modified = modified;
        // With Exclusive set, every hunk stays a whole-line DiffChange and no character refinement
        // happens.
        var refineLines = !HasFlag(ReadFlags.Exclusive);
        var items = new List<DiffItem>();
        // Terminators are kept so that lines differing only in their line ending still compare
        // unequal below.
        var originalLines = Original.GetLineTexts(AccessMask.IncludeCarriageReturn | AccessMask.IncludeTerminator).ToArray();
        var modifiedLines = Modified.GetLineTexts(AccessMask.IncludeCarriageReturn | AccessMask.IncludeTerminator).ToArray();
        if (HasFlag(ReadFlags.Shared)) { NormalizeLineEndings(originalLines); NormalizeLineEndings(modifiedLines); }
        var originalIndex = 0;
        var modifiedIndex = 0;
        foreach (var hunk in DiffEngine.FilterHunks(hunks, Original.LineCount, i => !DataExtensions.IsNonTrivial(originalLines[i]))) {
            // Lines before the hunk are equal by key, so both indices move together. Any
            // exact-text difference, such as indentation, becomes a LineChange.
            while (originalIndex < hunk.StartA) {
                if (originalLines[originalIndex] != modifiedLines[modifiedIndex]) items.Add(CreateLineChange(originalIndex, modifiedIndex, originalLines[originalIndex], modifiedLines[modifiedIndex]));
                ++originalIndex; ++modifiedIndex;
            }
            // After the equal stretch, the modified index must land exactly on the hunk's modified
            // start.
            if (modifiedIndex != hunk.StartB) throw new Exception("Found corrupt diff records");
            // A one-for-one line replacement is refined straight into character edits.
            if (refineLines && hunk.LengthB == 1 && hunk.LengthA == 1)
                items.Add(CreateLineChange(hunk.StartA, hunk.StartB, originalLines[hunk.StartA], modifiedLines[hunk.StartB]));
            else if (refineLines && hunk.LengthB > 0 && hunk.LengthA > 0) {
                // Each token carries its line number relative to the hunk, and MatchLines reads
                // that back as LineIndex.
                var originalTokens = Enumerable.Range(0, hunk.LengthA).SelectMany(a => DiffEngine.Tokenize(originalLines[hunk.StartA + a], a, false)).ToArray();
                var modifiedTokens = Enumerable.Range(0, hunk.LengthB).SelectMany(a => DiffEngine.Tokenize(modifiedLines[hunk.StartB + a], a, false)).ToArray();
                var tokenHunks = LineMap.Diff(originalTokens.Select(a => a.Text).ToArray(), modifiedTokens.Select(a => a.Text).ToArray(), StringComparer.Ordinal);
                // The mapping gives, for each modified line in the hunk, the original line that
                // shares the most matched tokens.
                var lineMapping = MatchLines(tokenHunks, hunk.LengthA, hunk.LengthB, originalTokens, modifiedTokens);
                // Paired lines come back as changed segments of one line each. The rest become
                // whole-line hunks, merged where they touch.
                foreach (var segment in DiffSegmenter.ToSegmentsWithMatches(hunk, lineMapping))
                    if (segment.IsChanged) {
                        if (segment.LengthA != 1) throw new Exception("Matched items should be reported one-by-one");
                        items.Add(CreateLineChange(segment.StartA, segment.StartB, originalLines[segment.StartA], modifiedLines[segment.StartB]));
                    }
                    else AddOrMergeHunk(items, segment.ToDiffHunk());
            }
            else
                items.Add(new DiffChange(this, hunk));
            // Skips both indices past the hunk so the next equal stretch starts in step.
            originalIndex = hunk.EndA;
            modifiedIndex = hunk.EndB;
        }
        // The stretch after the last hunk is handled like the gaps; it relies on both sides having
        // the same number of remaining lines.
        while (originalIndex < originalLines.Length) {
            if (originalLines[originalIndex] != modifiedLines[modifiedIndex]) items.Add(CreateLineChange(originalIndex, modifiedIndex, originalLines[originalIndex], modifiedLines[modifiedIndex]));
            ++originalIndex; ++modifiedIndex;
        }
        Items = items.ToArray();
    }

    static string RemoveWhitespace(string text) { return text.Replace(" ", "").Replace("\t", "").Replace("\r", "").Replace("\n", ""); }

    /// <summary>
    /// If the previous item is a pure insertion at the same original line, and it ends where this
    /// hunk starts in the modified text, it takes over this hunk's original length. For example, {A
    /// 5+0, B 7+2} followed by {A 5+3, B 9+0} becomes {A 5+3, B 7+2}, a single replacement.
    /// </summary>
    void AddOrMergeHunk(List<DiffItem> items, LineMap.DiffHunk hunk) {
        var last = items.LastOrDefault() as DiffChange;
        if (last != null && last.Hunk.LengthA == 0 && last.Hunk.StartA == hunk.StartA && last.Hunk.EndB == hunk.StartB)
            last.Hunk.LengthA = hunk.LengthA;
        else
            items.Add(new DiffChange(this, hunk));
    }

    /// <summary>
    /// Rewrites the array in place: "abc\r\n" becomes "abc\n". A lone "\r" and one-character lines
    /// are left as they are.
    /// </summary>
    void NormalizeLineEndings(string[] lines) {
        for (var i = 0; i < lines.Length; i++) {
            var length = lines[i].Length;
            if (length > 1 && lines[i][length - 2] == '\r' && lines[i][length - 1] == '\n')
                lines[i] = lines[i].Substring(0, length - 2) + "\n";
        }
    }

    int[] MatchLines(IEnumerable<LineMap.DiffHunk> hunks, int originalLineCount, int modifiedLineCount, DiffEngine.DiffToken[] originalTokens, DiffEngine.DiffToken[] modifiedTokens) {
        var mapping = new int[modifiedLineCount];
        var currentLine = -1;
        var votes = new int[originalLineCount];
        foreach (var step in DiffEngine.EnumerateSteps(hunks, originalTokens.Length, modifiedTokens.Length)) {
            if (step.IsMatch) {
                if (modifiedTokens[step.ModifiedIndex].LineIndex > currentLine) {
                    var best = 0;
                    for (var x = 0; x < votes.Length; x++) {
                        if (votes[x] > votes[best]) best = x;
                    }
                    // Votes are reset only after the winner is picked, so each modified line is
                    // judged on its own tokens.
                    Array.Clear(votes, 0, votes.Length);
                    if (currentLine >= 0)
                        mapping[currentLine] = best;
                    currentLine = modifiedTokens[step.ModifiedIndex].LineIndex;
                }
                ++votes[originalTokens[step.OriginalIndex].LineIndex];
            }
        }
        // The last modified line is never followed by a higher index, so its vote is settled here.
        if (currentLine >= 0) {
            var best = 0;
            for (var x = 0; x < votes.Length; x++) {
                if (votes[x] > votes[best])
                    best = x;
            }
            mapping[currentLine] = best;
        }
        return mapping;
    }

    /// <summary>
    /// Emits edits from the end of the document backwards. Applying them in sequence then leaves
    /// the coordinates of the edits not yet applied unchanged.
    /// </summary>
    public TextEdit[] GetChanges() {
        var changes = new List<TextEdit>();
        var ignoreLineEndings = HasFlag(ReadFlags.Shared);
        foreach (var item in Enumerable.Reverse(Items))
            if (item is DiffChange) {
                var change = ((DiffChange)item).ToChange(ignoreLineEndings);
                // Two whole-line changes at the same start are fused. The newer one, which came
                // earlier in Items, is passed first so its text comes first.
                if (changes.Count > 0 && change.Range.InclusiveStart == changes[changes.Count - 1].Range.InclusiveStart)
                    changes[changes.Count - 1] = CombineChanges(change, changes[changes.Count - 1]);
                else changes.Add(change);
            }
            else if (item is LineChange) {
                TextEdit newlineChange;
                // The newline edit sits at the line's end, after every character edit, so it is
                // added first to keep the reverse order.
                if (((LineChange)item).TryGetChange(out newlineChange)) changes.Add(newlineChange);
                foreach (var edit in Enumerable.Reverse(((LineChange)item).Edits)) changes.Add(edit.ToChange(ignoreLineEndings));
            }
        return changes.ToArray();
    }

    /// <summary>
    /// Requires equal starts and at most one non-empty range. The result spans to the farther end
    /// and joins the texts, first then second. For example, insert "x" at (3,0) combined with
    /// delete (3,0)-(5,0) gives (3,0)-(5,0) replaced by "x".
    /// </summary>
    private TextEdit CombineChanges(TextEdit first, TextEdit second) {
        if (first.Range.InclusiveStart != second.Range.InclusiveStart) throw new Exception("Cannot combine changes at different locations");
        if (!first.Range.IsEmpty && !second.Range.IsEmpty) throw new Exception("Only one of the combined changes can have a non-zero length");
        var end = first.Range.ExclusiveEnd > second.Range.ExclusiveEnd ? first.Range.ExclusiveEnd : second.Range.ExclusiveEnd;
        var range = new SourceRange(first.Range.InclusiveStart, end);
        var text = first.Text + second.Text;
        return new TextEdit(range, text, first.Mode);
    }

    /// <summary>
    /// A whole-line hunk that supports selection on both sides and can produce its forward and
    /// reverse edits.
    /// </summary>
    public class DiffChange : DiffItem, ISelectionState {
        private readonly TextDiffer owner;
        /// <summary>
        /// Kept as a mutable field so AddOrMergeHunk can widen the original length in place.
        /// </summary>
        public LineMap.DiffHunk Hunk;
        private LineCache cache;
        private TextAlignment3 focus;
        private IDocumentController anchor;

        public DiffChange(TextDiffer owner, LineMap.DiffHunk hunk) { this.owner = owner; Hunk = hunk; }

        public LineCache Cache { get { return cache; } set { cache = value; } }

        public ZalmeZa.Editor.Coordinates.SourceRange SelectionEnd {
            get {
                var start = new SourceCoordinates(Hunk.StartB, 0);
                var end = new SourceCoordinates(Hunk.EndB, 0);
                if (Hunk.EndB >= owner.Modified.LineCount)
                    end = new SourceCoordinates(owner.Modified.LineCount - 1, owner.Modified.Lines.Last().Length);
                return new SourceRange(start, end);
            }
        }

        /// <summary>
        /// Same as SelectionEnd, but for the original text.
        /// </summary>
        public ZalmeZa.Editor.Coordinates.SourceRange SelectionStart {
            get {
                var start = new SourceCoordinates(Hunk.StartA, 0);
                var end = new SourceCoordinates(Hunk.EndA, 0);
                if (Hunk.EndA >= owner.Original.LineCount)
                    end = new SourceCoordinates(owner.Original.LineCount - 1, owner.Original.Lines.Last().Length);
                return new SourceRange(start, end);
            }
        }

        /// <summary>
        /// Swaps the A and B sides, giving the edit that turns the modified lines back into the
        /// original ones.
        /// </summary>
        public TextEdit Snapshot() {
            return DiffEngine.CreateTextEdit(new LineMap.DiffHunk { StartA = Hunk.StartB, StartB = Hunk.StartA, LengthA = Hunk.LengthB, LengthB = Hunk.LengthA }, owner.Modified, owner.Original, false);
        }

        public TextAlignment3 Focus { get { return focus; } set { focus = value; } }
        public IDocumentController Anchor { get { return anchor; } set { anchor = value; } }
        public override void ClearCache() { Cache = null; }

        public override string ToString() {
            return Hunk.ToString();
        }

        public TextEdit ToChange(bool ignoreLineEndings) { return DiffEngine.CreateTextEdit(Hunk, owner.Original, owner.Modified, ignoreLineEndings); }
    }

    /// <summary>
    /// One original line paired with one modified line, refined into character edits whose offsets
    /// count within the line text without its newline.
    /// </summary>
    public class LineChange : DiffItem {
        public readonly int OriginalLine;
        public readonly int ModifiedLine;

        private readonly string originalText;
        private readonly string modifiedText;
        public readonly CharacterEdit[] Edits;
        private readonly string originalNewline;
        private readonly string modifiedNewline;

        private IPositionMapper state;

        public IPositionMapper State { get { return state; } set { state = value; } }

        public LineChange(int originalLine, int modifiedLine, string originalText, string modifiedText, LineMap.DiffHunk[] edits, string originalNewline, string modifiedNewline) {
            OriginalLine = originalLine; ModifiedLine = modifiedLine;
            this.originalText = originalText; this.modifiedText = modifiedText;
            Edits = edits.ArraySelect(CreateEdit);
            this.originalNewline = originalNewline; this.modifiedNewline = modifiedNewline;
        }

        public override void ClearCache() { State = null; }

        /// <summary>
        /// Yields an edit only when both lines end in a newline and the two newlines differ, for
        /// example "\r\n" against "\n". The edit replaces the span from the end of the original
        /// text to the start of the next line.
        /// </summary>
        public bool TryGetChange(out TextEdit change) {
            change = null;
            if (originalNewline == modifiedNewline) return false;
            if (string.IsNullOrEmpty(originalNewline) || string.IsNullOrEmpty(modifiedNewline)) return false;
            change = new TextEdit(new SourceRange(new SourceCoordinates(OriginalLine, originalText.Length), new SourceCoordinates(OriginalLine + 1, 0)), modifiedNewline, LineBreakHandling.KeepTextBreaks);
            return true;
        }

        public override string ToString() {
            return string.Format("@(A={0},B={1}): {2} edits", OriginalLine, ModifiedLine, Edits.Length);
        }

        /// <summary>
        /// Splits the text into plain and highlighted runs from the edits, which must be in
        /// ascending order. Parts already passed are clipped. For example, "abcdef" with edit A 2+2
        /// on the original side gives "ab", "cd" as Removed, and "ef".
        /// </summary>
        public ColoredTextBlockCollection ToColoredBlocks(string text, bool original, int startOffset = 0)
        {
            var blocks = new List<ColoredTextBlock>();
            var kind = original ? DiffTextKind.Removed : DiffTextKind.New;
            var position = startOffset;
            foreach (var edit in Edits) {
                var start = original ? edit.Hunk.StartA : edit.Hunk.StartB;
                var length = original ? edit.Hunk.LengthA : edit.Hunk.LengthB;
                if (start < position) {
                    var overlap = position - start;
                    start += overlap;
                    length -= overlap;
                }
                if (length > 0) {
                    if (start != position) blocks.Add(new ColoredTextBlock(text.Substring(position, start - position), 0, 0));
                    blocks.Add(new ColoredTextBlock(text.Substring(start, length), (int)kind, 0));
                    position = start + length;
                }
            }
            if (position < text.Length) blocks.Add(new ColoredTextBlock(text.Substring(position), 0, 0));
            return new ColoredTextBlockCollection(typeof(DiffTextKind), blocks.ToArray());
        }

        /// <summary>
        /// Reads the current line from the owning differ's blocks by index, not the text stored at
        /// construction.
        /// </summary>
        public string GetLineText(TextDiffer differ, bool original) {
            return original ?
            differ.Original.Lines[OriginalLine].GetText(differ.Original.Text, AccessMask.None) :
            differ.Modified.Lines[ModifiedLine].GetText(differ.Modified.Text, AccessMask.None);
        }

        CharacterEdit CreateEdit(LineMap.DiffHunk hunk) { return new CharacterEdit(this, hunk); }

        /// <summary>
        /// A single character-range edit inside a LineChange, selectable on both sides.
        /// </summary>
        public class CharacterEdit : ISelectionState {
            public readonly LineChange Line;
            public readonly LineMap.DiffHunk Hunk;

            private TextAlignment3 focus;
            private IDocumentController anchor;

            public CharacterEdit(LineChange line, LineMap.DiffHunk hunk) { Line = line; Hunk = hunk; }

            public override string ToString()
            {
                return Hunk.ToString();
            }

            /// <summary>
            /// Replaces the original columns with the modified substring. A zero-length modified
            /// side gives an empty text, which makes it a deletion.
            /// </summary>
            public TextEdit ToChange(bool ignoreLineEndings) { return new TextEdit(SelectionStart, Hunk.LengthB == 0 ? "" : Line.modifiedText.Substring(Hunk.StartB, Hunk.LengthB), ignoreLineEndings ? LineBreakHandling.MatchStartLine : LineBreakHandling.KeepTextBreaks); }

            public SourceRange SelectionStart {
                get {
                    return new SourceRange(new SourceCoordinates(Line.OriginalLine, Hunk.StartA), new SourceCoordinates(Line.OriginalLine, Hunk.StartA + Hunk.LengthA));
                }
            }
            public SourceRange SelectionEnd {
                get {
                    return new SourceRange(new SourceCoordinates(Line.ModifiedLine, Hunk.StartB), new SourceCoordinates(Line.ModifiedLine, Hunk.StartB + Hunk.LengthB));
                }
            }

            public TextAlignment3 Focus { get { return focus; } set { focus = value; } }
            public IDocumentController Anchor { get { return anchor; } set { anchor = value; } }

            /// <summary>
            /// Reverse of ToChange: puts the original substring back over the modified range.
            /// </summary>
            public TextEdit Snapshot() { return new TextEdit(SelectionEnd, Hunk.LengthA == 0 ? "" : Line.originalText.Substring(Hunk.StartA, Hunk.LengthA), LineBreakHandling.KeepTextBreaks); }

            /// <summary>
            /// Succeeds only when both line prefixes up to the edit's end are whitespace, so the
            /// edit lies within leading indentation. For example, "    x" against "\tx" with ends 4
            /// and 1. A null prefix compares unequal to "" and fails.
            /// </summary>
            public bool TryGetWhitespacePair(out LinePrefixPair pair) {
                var left = StringHelpers.SafeSubstring(Line.originalText, 0, Hunk.EndA);
                var right = StringHelpers.SafeSubstring(Line.modifiedText, 0, Hunk.EndB);
                pair = new LinePrefixPair();
                if ((left == null ? null : left.Trim()) != "") return false;
                if ((right == null ? null : right.Trim()) != "") return false;
                pair = new LinePrefixPair(left, right);
                return true;
            }
        }
    }

    /// <summary>
    /// A default instance has null fields, which is the case IsComplete reports as false.
    /// </summary>
    public struct LinePrefixPair {
        public readonly string Left;
        public readonly string Right;
        public bool IsComplete { get { return Left != null && Right != null; } }
        public LinePrefixPair(string left, string right) { Left = left; Right = right; }
    }

    /// <summary>
    /// Tells whether the given range of the chosen side holds any non-whitespace text.
    /// </summary>
    public bool ContainsRange(SourceRange range, bool modified) {
        var text = modified ? Modified : Original;
        return text.HasNonWhitespace(text.GetSpan(range.InclusiveStart.Line, range.InclusiveStart.CharOffset, range.ExclusiveEnd.Line, range.ExclusiveEnd.CharOffset));
    }

    /// <summary>
    /// Flattens Items into selectable entries in document order, expanding each LineChange into its
    /// edits. Edits inside leading indentation are optionally omitted.
    /// </summary>
    public IEnumerable<ISelectionState> EnumerateItems(bool skipWhitespaceEdits) {
        foreach (var item in Items)
            if (item is DiffChange)
                yield return (ISelectionState)item;
            else if (item is LineChange)
                foreach (var edit in ((LineChange)item).Edits)
                    if (!skipWhitespaceEdits || !edit.TryGetWhitespacePair(out LinePrefixPair pair)) yield return edit;
    }
}

/// <summary>
/// Event data with a settable Handled flag, false until set.
/// </summary>
public class DiffEventArgs : EventArgs {
    private bool handled;
    public bool Handled { get { return handled; } set { handled = value; } }
}
