/*
 * Turns diff-style edits into line-range replacements and hands them to a patcher. ApplyEdits
 * matches the incoming snippets against the Documents array and groups the matched patches by file
 * path. For each group it parses every diff into hunks and places each hunk in the document text,
 * trying an exact comparison first and then a whitespace-insensitive one. A hunk that cannot be
 * placed at exactly one position raises a PatchException, and its message becomes a RejectedEdit.
 * When nothing has been rejected, BuildEdits walks the placed hunks in start-line order and emits
 * one CoarseTextEdit per run of removed or added lines, which the patcher then applies.
 */
using ZalmeZa.Documents;
using ZalmeZa.Parsing.SemanticOutline.Patcher;

public class DiffApplier
{
    /// <summary>
    /// Candidate files that the incoming snippets are matched against in ApplyEdits.
    /// </summary>
    public Snippet[] Documents;

    public IEditingParamsProvider Host;

    public DiffApplier(Snippet[] documents, IEditingParamsProvider host)
    {
        Documents = documents;
        this.Host = host;
    }

    /// <summary>
    /// Results come back only through rejectedEdits, and an empty array means every group was
    /// applied. All hunks of a group are mapped before any edit of that group reaches the patcher,
    /// so a group with one bad hunk changes nothing.
    /// </summary>
    public void ApplyEdits(int index, Snippet[] snippets, ISemanticPatcher patcher, out RejectedEdit[] rejectedEdits)
    {
        System.Collections.Generic.List<PatchDocument> files = PatchFileMatcher.MatchPatchesToFiles(snippets, patcher, Documents);
        System.Collections.Generic.List<RejectedEdit> rejected = new System.Collections.Generic.List<RejectedEdit>();
        // Grouping by FilePath lets several patches for the same file be mapped together and
        // turned into one ordered edit list for that file.
        foreach (System.Linq.IGrouping<DocumentPath, PatchDocument> group in System.Linq.Enumerable.GroupBy<PatchDocument, DocumentPath>(files, DiffApplier.DelegateCache.DocumentSelector ?? (DiffApplier.DelegateCache.DocumentSelector = new System.Func<PatchDocument, DocumentPath>(DiffApplier.DelegateCache.Instance.GetDocument))))
        {
            System.Collections.Generic.List<MappedHunk> hunks = new System.Collections.Generic.List<MappedHunk>();
            bool failed = false;
            foreach (PatchDocument file in group)
            {
                // A failure in one patch does not stop the mapping of the others in the group, so
                // every bad patch of the file is reported, each under its own EditId.
                try
                {
                    hunks.AddRange(this.MapHunks(file));
                }
                catch (System.Exception ex)
                {
                    failed = true;
                    rejected.Add(new RejectedEdit(file.EditId, ex.Message));
                }
            }

            // The rejected list covers all groups processed so far. After a rejection in one
            // group, no later group is applied either, while groups applied before it keep their
            // edits.
            if (rejected.Count == 0 && !failed)
            {
                // The first document of the group supplies the source text. All hunks in the group
                // were located against the same file text, so their line positions share one
                // coordinate space.
                foreach (CoarseTextEdit coarseTextEdit in DiffApplier.BuildEdits(System.Linq.Enumerable.First<PatchDocument>(group), hunks))
                    patcher.Apply(coarseTextEdit);
            }
        }

        rejectedEdits = rejected.ToArray();
    }

    /// <summary>
    /// Returns the located hunks of one patch in diff order, or throws PatchException on the first
    /// hunk that cannot be placed uniquely. Hunks made only of context lines are skipped because
    /// they change nothing.
    /// </summary>
    private MappedHunk[] MapHunks(PatchDocument document)
    {
        Hunk[] parsedHunks = Hunk.Parse(document.DiffLines);
        System.Collections.Generic.List<MappedHunk> result = new System.Collections.Generic.List<MappedHunk>();
        foreach (Hunk hunk in parsedHunks)
        {
            if (System.Linq.Enumerable.Any<Hunk.HunkLine>(hunk.Lines, DiffApplier.DelegateCache.IsChangedLine ?? (DiffApplier.DelegateCache.IsChangedLine = new System.Func<Hunk.HunkLine, bool>(DiffApplier.DelegateCache.Instance.IsNotContext))))
            {
                Hunk.MatchResult match = hunk.Locate(document);
                switch (match)
                {
                    case Hunk.MatchResult.UniqueMatch unique:
                        result.Add(new MappedHunk(hunk, unique.Location, unique.Indentation));
                        break;
                    // Example: a hunk headed 'Foo' that was found at 3 places gets the message
                    // 'Hunk Foo is ambiguous and corresponds to 3 possible locations. Rewrite the
                    // edit with more context.'
                    default:
                        string message = string.IsNullOrEmpty(hunk.Header) ? "Unnamed hunk" : "Hunk " + hunk.Header;
                        switch (match)
                        {
                            case Hunk.MatchResult.AmbiguousMatch ambiguous:
                                message += string.Format(" is ambiguous and corresponds to {0} possible locations. Rewrite the edit with more context.", ambiguous.Candidates.Length);
                                break;
                            case Hunk.MatchResult.NoMatch noMatch:
                                message += " could not be mapped to the original file.";
                                // An empty missing list means every original line exists somewhere
                                // in the file, but not as one consecutive block. A hunk made only
                                // of added lines also lands here, since it has no original lines
                                // to match. A non-null LineNumbers marks the document as an
                                // excerpt, which changes the wording.
                                if (noMatch.MissingLines.Length == 0)
                                    message += " All original lines are found in the file, but not one after another.";
                                else if (document.LineNumbers != null)
                                    message += string.Format(" {0} hunk lines were not found in the original file excerpt.", noMatch.MissingLines.Length);
                                else
                                    message += string.Format(" {0} hunk lines do not exist in the original file.", noMatch.MissingLines.Length);
                                break;
                            default:
                                message += " failed to apply.";
                                break;
                        }
                        // Caught in ApplyEdits, where this message becomes the RejectedEdit text.
                        throw new PatchException(message);
                }
            }
        }
        return result.ToArray();
    }

    private static System.Collections.Generic.List<CoarseTextEdit> BuildEdits(SourceLineMap source, System.Collections.Generic.List<MappedHunk> hunks)
    {
        EditState state;
        state.Text = source;
        state.Edits = new System.Collections.Generic.List<CoarseTextEdit>();
        MeldeTia.Text.SimpleIndentationSettings indentation = new MeldeTia.Text.SimpleIndentationSettings(4, false);
        // Sorting by start line makes the emitted edits for a file come out in ascending position.
        foreach (var mapped in System.Linq.Enumerable.OrderBy<MappedHunk, int>(hunks, DiffApplier.DelegateCache.StartLineSelector ?? (DiffApplier.DelegateCache.StartLineSelector = new System.Func<MappedHunk, int>(DiffApplier.DelegateCache.Instance.GetStartLine))))
        {
            PendingEdit pending;
            IndentationChange delta = mapped.IndentationDelta;
            // line is the current source line. It advances once per context or removed line and
            // stays put for added lines.
            int line = state.Text.ToSourceLine(mapped.StartingLineNumber, false);
            // A Start of -1 marks that no edit run is open.
            pending.Start = -1;
            pending.Limit = -1;
            pending.Lines = new System.Collections.Generic.List<TaggedLine>();

            foreach (Hunk.HunkLine hunkLine in mapped.Hunk.Lines)
            {
                // Every context and removed line is rechecked against the source line it claims to
                // be, ignoring surrounding whitespace, because the hunk may have been placed by
                // the loose comparison. A mismatch throws a plain Exception rather than a
                // PatchException.
                if (hunkLine.Kind != Hunk.HunkLineKind.Added)
                {
                    // A null result is compared as empty text.
                    string actual = MeldeTia.Tools.DataExtensions.TryGet<string>(state.Text.Lines, line) ?? "";
                    if (actual.Trim() != hunkLine.Text.Trim())
                        throw new System.Exception(string.Format("Internal patcher error: mismatchign line #{0}. Expected: '{1}', got: '{2}'", line + 1, hunkLine.Text, actual));
                }
                switch (hunkLine.Kind)
                {
                    // A context line closes any open run, so each run of removed and added lines
                    // between context lines becomes its own edit.
                    case Hunk.HunkLineKind.Context:
                        FlushPending(ref state, ref pending);
                        line = state.Text.GetNextLine(line);
                        continue;
                    // Consecutive removed lines widen the half-open range [Start, Limit) by one
                    // line each.
                    case Hunk.HunkLineKind.Removed:
                        if (pending.Start < 0)
                        {
                            pending.Start = line;
                            pending.Limit = line + 1;
                        }
                        else
                            pending.Limit = line + 1;
                        line = state.Text.GetNextLine(line);
                        continue;
                    // With no open run, an addition opens an empty range at the current line,
                    // which means insert before that line. Additions that follow removals extend
                    // the replacement text of the same run.
                    case Hunk.HunkLineKind.Added:
                        if (pending.Start < 0)
                        {
                            pending.Start = line;
                            pending.Limit = line;
                        }
                        // The indentation change found during loose matching is reapplied to added
                        // lines so they follow the file's indentation rather than the diff's.
                        string text = delta.IsChange ? delta.ChangeLine(hunkLine.Text, indentation) : hunkLine.Text;
                        pending.Lines.Add(new TaggedLine()
                        {
                            Text = text,
                            Kind = TaggedLineKind.New
                        });
                        continue;
                    default:
                        continue;
                }
            }

            // Closes a run that reaches the end of the hunk with no trailing context line.
            FlushPending(ref state, ref pending);
        }

        return state.Edits;
    }

    /// <summary>
    /// Emits the open run, if any, as a CoarseTextEdit and resets pending to the no-run state. Both
    /// structs are passed by ref so the caller's copies are updated.
    /// </summary>
    private static void FlushPending(ref EditState state, ref PendingEdit pending)
    {
        if (pending.Start >= 0)
        {
            state.Edits.Add(new CoarseTextEdit(state.Text.FilePath, pending.Start, pending.Limit, pending.Lines.ToArray()));
            pending.Start = -1;
            pending.Limit = -1;
            pending.Lines = new System.Collections.Generic.List<TaggedLine>();
        }
    }

    /// <summary>
    /// One diff hunk: the header text from its '@@' line, if any, and its lines in order.
    /// </summary>
    private struct Hunk
    {
        public string Header;
        public HunkLine[] Lines;

        public Hunk(string header, HunkLine[] lines)
        {
            this.Header = header;
            this.Lines = lines;
        }

        public override string ToString()
        {
            int added = 0;
            int removed = 0;
            if (this.Lines != null)
            {
                foreach (HunkLine line in this.Lines)
                {
                    if (line.Kind == HunkLineKind.Added)
                        ++added;
                    else if (line.Kind == HunkLineKind.Removed)
                        ++removed;
                }
            }
            // Example: header Foo with two added lines and one removed line prints '@@Foo: +2,
            // -1'.
            return string.Format("@@{0}: +{1}, -{2}", this.Header, added, removed);
        }

        /// <summary>
        /// Lines before the first '@@' form a headerless hunk, and each '@@' line starts a new hunk
        /// whose header is the rest of that line, trimmed. Blank lines, whether empty or a space
        /// prefix followed only by whitespace, are dropped until the hunk has its first line and
        /// are kept as context afterwards. Example: '@@ Foo', '', ' x', '-y', '+z' yields one hunk
        /// headed Foo with context x, removed y and added z.
        /// </summary>
        public static Hunk[] Parse(string[] lines)
        {
            ParseState state;
            state.Hunks = new System.Collections.Generic.List<Hunk>();
            state.CurrentHeader = null;
            state.CurrentLines = new System.Collections.Generic.List<HunkLine>();
            state.HasHeader = false;
            for (int i = 0; i < lines.Length; ++i)
            {
                string line = lines[i];
                if (line.StartsWith("@@"))
                {
                    // Closes the previous hunk before the new header replaces the collected state.
                    DiffApplier.Hunk.FlushHunk(ref state);
                    state.CurrentHeader = line.Substring(2).Trim();
                    state.CurrentLines = new System.Collections.Generic.List<HunkLine>();
                    state.HasHeader = true;
                }
                else if (line.Length == 0)
                {
                    if (state.CurrentLines.Count > 0)
                        state.CurrentLines.Add(new HunkLine(HunkLineKind.Context, ""));
                }
                else
                {
                    char prefix = line[0];
                    string text = line.Substring(1);
                    switch (prefix)
                    {
                        case ' ':
                            if (state.CurrentLines.Count > 0 || text.Trim().Length > 0)
                            {
                                state.CurrentLines.Add(new HunkLine(HunkLineKind.Context, text));
                                break;
                            }
                            break;
                        case '+':
                            state.CurrentLines.Add(new HunkLine(HunkLineKind.Added, text));
                            break;
                        case '-':
                            state.CurrentLines.Add(new HunkLine(HunkLineKind.Removed, text));
                            break;
                        default:
                            // The index in this message is zero-based.
                            throw new PatchException(string.Format("Invalid diff line at index {0}: '{1}'. Line must start with ' ', '+', or '-'.", i, line));
                    }
                }
            }
            // Closes the last hunk, which has no following '@@' to trigger the flush.
            DiffApplier.Hunk.FlushHunk(ref state);
            return state.Hunks.ToArray();
        }

        /// <summary>
        /// Returns the text the hunk expects to find in the file: context and removed lines in
        /// order. Added lines are left out because they do not exist in the file yet.
        /// </summary>
        private string[] GetOriginalLines()
        {
            if (this.Lines == null)
                return new string[0];
            System.Collections.Generic.List<string> result = new System.Collections.Generic.List<string>();
            foreach (HunkLine line in this.Lines)
            {
                if (line.Kind == HunkLineKind.Context || line.Kind == HunkLineKind.Removed)
                    result.Add(line.Text);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Slides the hunk's original lines over every start position where they fit and collects
        /// each start where all lines agree. Both sides ignore trailing whitespace; with
        /// ignoreWhitespace they also ignore leading whitespace, and the first line's difference in
        /// leading whitespace is recorded as the IndentationChange. Example: 10 document lines and
        /// 3 original lines try starts 0 through 7, while a hunk longer than the document tries
        /// none and falls through to the NoMatch analysis.
        /// </summary>
        private static MatchResult FindMatch(PatchDocument document, string[] originalLines, bool ignoreWhitespace)
        {
            LocateContext context = new LocateContext();
            context.Document = document;
            context.IgnoreWhitespace = ignoreWhitespace;
            // An empty set of original lines cannot be placed and is reported as NoMatch with
            // nothing found or missing.
            if (originalLines.Length == 0)
                return new MatchResult.NoMatch(new string[0], new string[0]);

            int lineCount = context.Document.LogicalLength;
            int hunkLength = originalLines.Length;
            System.Collections.Generic.List<SourceLineMap.LineIndex> matches = new System.Collections.Generic.List<SourceLineMap.LineIndex>();
            IndentationChange indentation = default(IndentationChange);
            // Document lines are normalized once, up front, with the same trimming rule that is
            // applied to the expected lines.
            string[] documentLines = MeldeTia.Tools.DataExtensions.ArraySelect<int, string>(System.Linq.Enumerable.Range(0, lineCount), new System.Func<int, string>(context.LineAt));

            for (int start = 0; start <= lineCount - hunkLength; ++start)
            {
                bool matched = true;
                IndentationChange candidateIndentation = default(IndentationChange);
                for (int i = 0; i < hunkLength; ++i)
                {
                    string expected = originalLines[i].TrimEnd();
                    if (context.IgnoreWhitespace)
                    {
                        if (documentLines[start + i] != expected.TrimStart())
                        {
                            matched = false;
                            break;
                        }
                        if (i == 0)
                        {
                            // The indentation is read from the document line again, because
                            // documentLines has its leading whitespace stripped in this mode.
                            string actual = context.Document.GetLine(new SourceLineMap.LineIndex(start + i))?.TrimEnd() ?? "";
                            candidateIndentation = new IndentationChange(LineTokenizer.GetLeadingWhitespace(expected), LineTokenizer.GetLeadingWhitespace(actual));
                        }
                    }
                    else if (documentLines[start + i] != expected)
                    {
                        matched = false;
                        break;
                    }
                }

                if (matched)
                {
                    matches.Add(new SourceLineMap.LineIndex(start));
                    // When several starts match, the indentation of the last one is kept. It is
                    // only used when the match is unique.
                    indentation = candidateIndentation;
                }
            }

            if (matches.Count == 1)
                return new MatchResult.UniqueMatch(matches[0], indentation);
            if (matches.Count > 1)
                return new MatchResult.AmbiguousMatch(matches.ToArray(), indentation);

            // With no match, each original line is looked up on its own among the normalized
            // document lines, splitting the lines into found and missing for the error message.
            System.Collections.Generic.HashSet<string> knownLines = new System.Collections.Generic.HashSet<string>(documentLines, System.StringComparer.Ordinal);
            System.Collections.Generic.List<string> foundLines = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<string> missingLines = new System.Collections.Generic.List<string>();
            foreach (string line in originalLines)
            {
                string key = context.IgnoreWhitespace ? line.TrimEnd().TrimStart() : line.TrimEnd();
                if (knownLines.Contains(key))
                    foundLines.Add(line);
                else
                    missingLines.Add(line);
            }
            return new MatchResult.NoMatch(foundLines.ToArray(), missingLines.ToArray());
        }

        /// <summary>
        /// Exact comparison wins when it yields a single position; otherwise the
        /// whitespace-insensitive result is used if it is unique. Loose matching accepts every
        /// position that exact matching does, so an exact ambiguity stays ambiguous. When neither
        /// result is unique and the exact search found nothing, the exact NoMatch is returned, so a
        /// hunk that matches loosely at several places is reported as unmapped.
        /// </summary>
        public MatchResult Locate(PatchDocument document)
        {
            string[] originalLines = this.GetOriginalLines();
            MatchResult exactMatch = DiffApplier.Hunk.FindMatch(document, originalLines, false);
            if (exactMatch is MatchResult.UniqueMatch)
                return exactMatch;
            MatchResult looseMatch = DiffApplier.Hunk.FindMatch(document, originalLines, true);
            if (looseMatch is MatchResult.UniqueMatch)
                return looseMatch;
            if (exactMatch is MatchResult.NoMatch)
                return exactMatch;
            return looseMatch;
        }

        /// <summary>
        /// Skips an empty, headerless hunk, which is the state before any input line. A header with
        /// no lines still yields a hunk.
        /// </summary>
        private static void FlushHunk(ref ParseState state)
        {
            if (!state.HasHeader && state.CurrentLines.Count <= 0)
                return;
            state.Hunks.Add(new Hunk(state.CurrentHeader, state.CurrentLines.ToArray()));
        }

        [Flag]
        public struct HunkLine
        {
            public readonly HunkLineKind Kind;
            public readonly string Text;

            public HunkLine(HunkLineKind kind, string text)
            {
                this.Kind = kind;
                this.Text = text;
            }

            public override string ToString()
            {
                string result;
                switch (this.Kind)
                {
                    case HunkLineKind.Added:
                        result = "+" + this.Text;
                        break;
                    case HunkLineKind.Removed:
                        result = "-" + this.Text;
                        break;
                    default:
                        result = " " + this.Text;
                        break;
                }
                return result;
            }
        }

        /// <summary>
        /// The outcome of placing a hunk, with one subclass per outcome, each carrying its
        /// indentation change. NoMatch always carries the default.
        /// </summary>
        public abstract class MatchResult
        {
            public readonly IndentationChange Indentation;

            protected MatchResult(IndentationChange indentation) => this.Indentation = indentation;

            public class UniqueMatch : MatchResult
            {
                public readonly SourceLineMap.LineIndex Location;

                public UniqueMatch(SourceLineMap.LineIndex location, IndentationChange indentation) : base(indentation) => this.Location = location;
            }

            public class NoMatch : MatchResult
            {
                public readonly string[] FoundLines;
                public readonly string[] MissingLines;

                public NoMatch(string[] foundLines, string[] missingLines) : base(default(IndentationChange)) {
                    this.FoundLines = foundLines;
                    this.MissingLines = missingLines;
                }
            }

            public class AmbiguousMatch : MatchResult
            {
                public readonly SourceLineMap.LineIndex[] Candidates;

                public AmbiguousMatch(SourceLineMap.LineIndex[] candidates, IndentationChange indentation) : base(indentation) => this.Candidates = candidates;
            }
        }

        /// <summary>
        /// Holds the document and the trimming mode so that LineAt can be passed as a delegate when
        /// building the normalized line array.
        /// </summary>
        private sealed class LocateContext
        {
            public PatchDocument Document;
            public bool IgnoreWhitespace;

            internal string LineAt(int index)
            {
                string line = this.Document.GetLine(new SourceLineMap.LineIndex(index))?.TrimEnd() ?? "";
                if (!this.IgnoreWhitespace)
                    return line;
                return line.TrimStart();
            }
        }

        public enum HunkLineKind
        {
            Context,
            Added,
            Removed,
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct ParseState
        {
            public System.Collections.Generic.List<Hunk> Hunks;
            public string CurrentHeader;
            public bool HasHeader;
            public System.Collections.Generic.List<HunkLine> CurrentLines;
        }
    }

    /// <summary>
    /// A hunk together with the line where its original lines start and the indentation change to
    /// apply to its added lines. Equality and hashing cover all three members.
    /// </summary>
    private struct MappedHunk : System.IEquatable<MappedHunk>
    {
        private Hunk hunk;
        private SourceLineMap.LineIndex startingLineNumber;
        private IndentationChange indentationDelta;

        public MappedHunk(Hunk hunk, SourceLineMap.LineIndex startingLineNumber, IndentationChange indentationDelta)
        {
            this.hunk = hunk;
            this.startingLineNumber = startingLineNumber;
            this.indentationDelta = indentationDelta;
        }

        public Hunk Hunk
        {
            [Flag] get => this.hunk;
            set => this.hunk = value;
        }

        public SourceLineMap.LineIndex StartingLineNumber
        {
            [Flag] get => this.startingLineNumber;
            set => this.startingLineNumber = value;
        }

        public IndentationChange IndentationDelta
        {
            [Flag] get => this.indentationDelta;
            set => this.indentationDelta = value;
        }

        [Flag]
        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append("MappedHunk");
            builder.Append(" { ");
            this.PrintMembers(builder);
            builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        [Flag]
        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append("Hunk = ");
            builder.Append(this.Hunk.ToString());
            builder.Append(", StartingLineNumber = ");
            builder.Append(this.StartingLineNumber.ToString());
            builder.Append(", IndentationDelta = ");
            builder.Append(this.IndentationDelta.ToString());
            return true;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public static bool IsNotEqual(MappedHunk left, MappedHunk right)
        {
            return !DiffApplier.MappedHunk.IsEqual(left, right);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public static bool IsEqual(MappedHunk left, MappedHunk right)
        {
            return left.Equals(right);
        }

        [Flag]
        public override int GetHashCode()
        {
            return (System.Collections.Generic.EqualityComparer<Hunk>.Default.GetHashCode(this.hunk) * -1521134295 + System.Collections.Generic.EqualityComparer<SourceLineMap.LineIndex>.Default.GetHashCode(this.startingLineNumber)) * -1521134295 + System.Collections.Generic.EqualityComparer<IndentationChange>.Default.GetHashCode(this.indentationDelta);
        }

        [Flag]
        public override bool Equals(object obj)
        {
            return obj is MappedHunk && this.Equals((MappedHunk) obj);
        }

        [Flag]
        public bool Equals(MappedHunk other)
        {
            return System.Collections.Generic.EqualityComparer<Hunk>.Default.Equals(this.hunk, other.hunk) && System.Collections.Generic.EqualityComparer<SourceLineMap.LineIndex>.Default.Equals(this.startingLineNumber, other.startingLineNumber) && System.Collections.Generic.EqualityComparer<IndentationChange>.Default.Equals(this.indentationDelta, other.indentationDelta);
        }

        [Flag]
        public void Deconstruct(out Hunk hunk, out SourceLineMap.LineIndex startingLineNumber, out IndentationChange indentationDelta)
        {
            hunk = this.Hunk;
            startingLineNumber = this.StartingLineNumber;
            indentationDelta = this.IndentationDelta;
        }
    }

    [System.Serializable]
    private sealed class DelegateCache
    {
        public static System.Func<PatchDocument, DocumentPath> DocumentSelector;
        public static System.Func<Hunk.HunkLine, bool> IsChangedLine;
        public static System.Func<MappedHunk, int> StartLineSelector;
        public static readonly DelegateCache Instance;

        static DelegateCache() => DiffApplier.DelegateCache.Instance = new DiffApplier.DelegateCache();

        public DelegateCache()
        {
        }

        internal DocumentPath GetDocument(PatchDocument document)
        {
            return document.FilePath;
        }

        internal bool IsNotContext(Hunk.HunkLine line)
        {
            return line.Kind != Hunk.HunkLineKind.Context;
        }

        internal int GetStartLine(MappedHunk hunk)
        {
            // Zero-based start index, used to order hunks in BuildEdits.
            return hunk.StartingLineNumber.ZeroBasedIndex;
        }
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct PendingEdit
    {
        public int Start;
        public int Limit;
        public System.Collections.Generic.List<TaggedLine> Lines;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct EditState
    {
        public System.Collections.Generic.List<CoarseTextEdit> Edits;
        public SourceLineMap Text;
    }
}
