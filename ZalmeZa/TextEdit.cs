/// <summary>
/// A requested replacement of a source range by text, together with a line-break rule. The
/// constructor throws on an invalid range and stores the range after OrderAscending.
/// </summary>
public class TextEdit
{
    public ZalmeZa.Editor.Coordinates.SourceRange Range;
    public string Text;
    public readonly LineBreakHandling Mode;
    public TextEdit(ZalmeZa.Editor.Coordinates.SourceRange range, string text, LineBreakHandling mode = LineBreakHandling.MatchStartLine)
    {
    if (!range.IsValid)
        throw new System.Exception("Cannot request a text change without a valid range");
    Range = range.OrderAscending();
    Text = text;
    Mode = mode;
    }
    /// <summary>
    /// Maps the old range to a range from the same start to where the text would end once inserted.
    /// </summary>
    public RangeMapping ToTextReplacement()
    {
    var tu = CoordinateCalculator.GetEndPosition(Range.InclusiveStart, Text);
    return new RangeMapping(Range.InclusiveStart, Range.ExclusiveEnd, tu);
    }
    /// <summary>
    /// Makes newline, carriage return, tab and space visible for display; null stays null.
    /// </summary>
    public static string Escape(string text)
    {
    return text?.Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace(" ", "<space>");
    }
    public override string ToString()
    {
    return string.Format("({0}) = '{1}'", Range, Escape(Text));
    }
    public static TextEdit ReplaceAll(string text, LineBreakHandling mode)
    {
    return new TextEdit(ZalmeZa.Editor.Coordinates.SourceRange.EntireDocument, text, mode);
    }
    /// <summary>
    /// Builds an edit covering the span this edit's text would occupy after insertion, replacing it
    /// with newText under KeepTextBreaks.
    /// </summary>
    public TextEdit ChangeText(string newText)
    {
    var end = CoordinateCalculator.GetEndPosition(Range.InclusiveStart, Text);
    return new TextEdit(new ZalmeZa.Editor.Coordinates.SourceRange(Range.InclusiveStart, end), newText, LineBreakHandling.KeepTextBreaks);
    }
}
