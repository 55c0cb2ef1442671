/*
 * Turns a semantic outline into a snippet by picking nodes at chosen detail levels and copying
 * their source text. Callers record a detail per node with SetQuoteDetail, may call
 * EnableImportExclusion, then call Merge, which walks the top-level nodes through GetChildren.
 * GetChildren appends lines to a LineCollector in document order and returns the plan of chosen
 * nodes. Each collected line keeps its zero-based source line, so output can be numbered by source
 * or by position.
 */
using MeldeTia.Tools;
using ZalmeZa.Parsing.SemanticOutline;
using System.Collections.Generic;

public class OutlineSnippetBuilder
{
    public enum LineKind
    {
        Source,
        Placeholder,
        Message
    }

    /// <summary>
    /// One output line with its kind; SourceLine is the zero-based source line, or -1 for message
    /// and blank separator lines.
    /// </summary>
    public struct OutputLine
    {
        public readonly string Text;
        public readonly LineKind Kind;
        public readonly int SourceLine;

        public OutputLine(string text, LineKind kind, int sourceLine)
        {
            Text = text;
            Kind = kind;
            SourceLine = sourceLine;
        }

        /// <summary>
        /// Original numbers by source line, e.g. SourceLine 9 gives "10: text", and turns a line
        /// with no source line into an empty string; Condensed numbers by output position, index +
        /// 1; otherwise the text is returned as is.
        /// </summary>
        public string Format(int index, CodeMergingStrategy curBuilderMode)
        {
            if (curBuilderMode != null && curBuilderMode.LineNumberMode == CodeMergingStrategy.LineNumberOutputMode.Original)
            {
                if (SourceLine < 0)
                    return "";
                return $"{SourceLine + 1}: {Text}";
            }

            if (curBuilderMode != null && curBuilderMode.LineNumberMode == CodeMergingStrategy.LineNumberOutputMode.Condensed)
                return $"{index + 1}: {Text}";
            return Text;
        }
    }

    class LineCollector
    {
        public readonly MergeRequest Source;
        readonly List<OutputLine> _Lines = new List<OutputLine>();
        public OutputLine[] Lines => _Lines.ToArray();

        public LineCollector(MergeRequest source)
        {
            Source = source;
        }

        public void AddLine(string text, LineKind kind = LineKind.Source, int sourceLine = -1)
        {
            _Lines.Add(new OutputLine(text, kind, sourceLine));
        }

        public void AddQuote(RootedSemanticOutlineNode entity, ExportSnippet q)
        {
            if (!q.IsRangeValid)
            {
                if (!string.IsNullOrEmpty(q.Text))
                    AddLine(q.Text, LineKind.Message);
                return;
            }
            var range = q.Range;
            for (int i = range.InclusiveStart.Line; i <= range.ExclusiveEnd.Line; i++)
            {
                var line = Source.Lines[i];
                int cstart = 0;
                int cend = line.Length;
                string suffix = "";
                if (i == range.InclusiveStart.Line)
                {
                    var start = range.InclusiveStart.CharOffset;
                    // The start line is copied from column 0 to keep indentation, so any
                    // non-whitespace before the start offset belongs to something else and raises
                    // NodeOrderException.
                    if (line.Substring(0, start).Trim() != "")
                        throw new NodeOrderException($"{entity.Name} is not the first item in a source line", entity);
                }
                if (i == range.ExclusiveEnd.Line)
                {
                    cend = range.ExclusiveEnd.CharOffset;
                    suffix = q.Text;
                }
                // An end offset past the line, e.g. 12 on a 10-character line, is clamped to 10 so
                // Substring does not throw.
                if (cend > line.Length)
                    cend = line.Length;
                AddLine(line.Substring(cstart, cend - cstart) + suffix, LineKind.Source, i);
            }
        }
    }

    /// <summary>
    /// Written only by SetQuoteDetail, which never lowers a node's detail.
    /// </summary>
    System.Collections.Generic.Dictionary<RootedSemanticOutlineNode, QuoteDetail> _QuotingModes = new System.Collections.Generic.Dictionary<RootedSemanticOutlineNode, QuoteDetail>();
    private readonly WrappedSemanticOutline _Outline;
    private readonly CodeMergingStrategy _CodeMergingMode;
    bool _SuppressImports;

    public OutlineSnippetBuilder(WrappedSemanticOutline Outline, CodeMergingStrategy codeMergingMode)
    {
        _Outline = Outline;
        _CodeMergingMode = codeMergingMode;
    }

    public void SetQuoteDetail(RootedSemanticOutlineNode entity, QuoteDetail quotingMode)
    {
        if (!_QuotingModes.TryGetValue(entity, out var oldQuotingMode) || quotingMode > oldQuotingMode)
            _QuotingModes[entity] = quotingMode;
    }

    /// <summary>
    /// A node with no recorded detail gives the zero value, which GetChildren leaves out.
    /// </summary>
    QuoteDetail GetQuotingMode(RootedSemanticOutlineNode entity) => _QuotingModes.GetOrDefault(entity);

    PlannedQuote[] GetChildren(RootedOutlineNodeCollection coll, LineCollector info)
    {
        var res = new System.Collections.Generic.List<PlannedQuote>();
        // End line of the previous node emitted from this collection; -1 keeps a separator from
        // being added before the first one.
        int lastLineIncluded = -1;
        foreach (var entity in coll.AllNodes)
        {
            var flags = entity.Flags;
            var mode = GetQuotingMode(entity);

            // Atomically exported nodes cannot be split into children, so Expanded is raised to
            // Whole.
            if ((flags & SemanticOutlineNodeFlags.ExportedAtomically) != 0 && mode == QuoteDetail.Expanded)
                mode = QuoteDetail.Whole;

            // With imports suppressed, import statements are excluded.
            if (_SuppressImports && (flags & SemanticOutlineNodeFlags.IsImportStatement) != 0)
                mode = 0;

            if (mode != 0)
            {
                ColorScheme bodyMode;
                // Each detail maps to a scheme for BuildQuote; any other nonzero value is skipped,
                // adding neither lines nor a plan entry.
                if (mode == QuoteDetail.Whole)
                    bodyMode = ColorScheme.HighContrast;
                else if (mode == QuoteDetail.Condensed)
                    bodyMode = ColorScheme.Dark;
                else if (mode == QuoteDetail.Expanded)
                    bodyMode = ColorScheme.Light;
                else
                    continue;
                var q = entity.BuildQuote(bodyMode);
                if (lastLineIncluded >= 0 && q.IsRangeValid)
                {
                    var xstart = q.Range.InclusiveStart.Line;
                    int blanks = 0;
                    for (int ii = lastLineIncluded + 1; ii < xstart; ii++)
                        if (string.IsNullOrEmpty(info.Source.Lines[ii]?.Trim()))
                            blanks++;
                    if (blanks > 0)
                        info.AddLine("", LineKind.Source);
                }

                info.AddQuote(entity, q);
                // Taken from EntireRange, not the quote range, so after an Expanded node the gap
                // check for the next sibling starts past its closing part.
                lastLineIncluded = entity.EntireRange.ExclusiveEnd.Line;
                // Expanded emits the node's header, then its children recursively, then the closing
                // part built with the Custom scheme; that order builds the nesting.
                if (mode == QuoteDetail.Expanded)
                {
                    var children = GetChildren(entity.ChildNodes, info);

                    q = entity.BuildQuote(ColorScheme.Custom);
                    info.AddQuote(entity, q);
                    res.Add(new PlannedQuote(entity, mode, children));
                }
                else
                    res.Add(new PlannedQuote(entity, mode, null));
            }
        }
        return res.ToArray();
    }

    /// <summary>
    /// Walks the top-level nodes of outline, then formats each collected line with this builder's
    /// numbering; Offsets runs parallel to Lines with each line's source line or -1. Language hint
    /// and parser come from the constructor's outline, not the argument.
    /// </summary>
    public Snippet Merge(WrappedSemanticOutline outline, MergeRequest request)
    {
        var info = new LineCollector(request);
        var nodes = GetChildren(outline.TopLevelNodes, info);
        var lines = new string[info.Lines.Length];
        for (int i = 0; i < lines.Length; i++)
            lines[i] = info.Lines[i].Format(i, _CodeMergingMode);
        return new Snippet
        {
            Lines = lines,
            Offsets = info.Lines.ArraySelect(l => l.SourceLine),
            Extension = _Outline.AILanguageHint,
            Name = request.Name,
            Source = new ParseRequest(request.Path, new ParserBinding(_Outline.Parser, nodes), _Outline.Parser?.DriverID, request.Name, request.Lines, request.IncludeAll, request.StepIndex, null)
        };
    }

    /// <summary>
    /// One-way switch; it only affects walks started after it is called.
    /// </summary>
    public void EnableImportExclusion()
    {
        _SuppressImports = true;
    }
}
