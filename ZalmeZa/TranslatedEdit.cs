/*
 * Describes one text edit after it has been resolved against the document's lines. It holds the
 * request, the replaced text, the first line and count of old lines, the new lines, and the
 * document text kept before and after the range. ToParts turns this into one EditPart per new
 * line, with the kept prefix on the first part and the kept suffix on the last; the document
 * rebuilds its lines from these parts. NewEnd and NewRange work out where the inserted text ends
 * from the new line count and the last line's length.
 */
using System;
using System.Linq;
using MeldeTia.Tools;

public class TranslatedEdit
{
    public readonly TextEdit Change;
    public readonly string Text;
    public int NewLineCount
    {
    get { return lines.Length; }
    }
    public readonly int StartLine, OldLineCount;
    readonly TranslatedEdit.TranslatedLine[] lines;
    public OptionalBounds Bounds;
    public TranslatedEdit(TextEdit change, string text, int startLine, int oldLineCount, TranslatedEdit.TranslatedLine[] newLines, TranslatedEdit.Segment.DocumentSegment prefix, TranslatedEdit.Segment.DocumentSegment suffix)
    {
    Change = change;
    Text = text;
    StartLine = startLine;
    OldLineCount = oldLineCount;
    lines = newLines;
    PrefixSegment = prefix;
    SuffixSegment = suffix;
    // A null or empty array throws, because ToParts and LastLineLength index the first and last
    // new line.
    if (newLines.IsNullOrEmpty())
        throw new System.ArgumentException("Translated edits must have at least 1 new line");
    }
    /// <summary>
    /// With a single new line the prefix shares that line, so a prefix "ab" and an inserted "xyz"
    /// give 5. With several lines only the last line's text counts, and the suffix never counts.
    /// </summary>
    public int LastLineLength
    {
    get
    {
        int cc = 0;
        if (lines.Length == 1 && PrefixSegment != null)
        cc = PrefixSegment.Length;
        cc += lines.Last().Text.Length;
        return cc;
    }
    }
    public ZalmeZa.Editor.Coordinates.SourceCoordinates NewEnd
    {
    // For example, StartLine 3 with 2 new lines and a last line "q" gives (4, 1).
    get { return new ZalmeZa.Editor.Coordinates.SourceCoordinates(StartLine + NewLineCount - 1, LastLineLength); }
    }
    public ZalmeZa.Editor.Coordinates.SourceRange OldRange
    {
    get { return Change.Range; }
    }
    public ZalmeZa.Editor.Coordinates.SourceRange NewRange
    {
    get { return new ZalmeZa.Editor.Coordinates.SourceRange(Change.Range.InclusiveStart, NewEnd); }
    }
    public override string ToString()
    {
    return string.Format("{0} => {1}", OldRange, NewRange);
    }
    public RangeMapping ToTextReplacement()
    {
    return new RangeMapping(Change.Range.InclusiveStart, Change.Range.ExclusiveEnd, NewEnd);
    }
    /// <summary>
    /// With a single new line, the first and last part are the same object, so it receives both the
    /// prefix and the suffix.
    /// </summary>
    public TranslatedEdit.EditPart[] ToParts()
    {
    TranslatedEdit.EditPart[] r = new TranslatedEdit.EditPart[lines.Length];
    for (int i = 0; i < r.Length; i++)
        r[i] = new TranslatedEdit.EditPart(lines[i].HasLineBreak, new TranslatedEdit.Segment.OutsideSegment(lines[i].Text));
    r[0].Prefix = PrefixSegment;
    r[r.Length - 1].Suffix = SuffixSegment;
    return r;
    }
    public readonly TranslatedEdit.Segment.DocumentSegment PrefixSegment, SuffixSegment;
    public abstract class Segment 
{
    public readonly string Text;
    protected Segment(string text)
    {
        Text = text;
    }
    //Internal line
    public class DocumentSegment: TranslatedEdit.Segment 
    {
    public readonly ZalmeZa.Editor.Coordinates.SourceCoordinates Start;
    public readonly int Length;
    /// <summary>
    /// Takes up to length characters from start, and the int.MaxValue default means to the end of
    /// the line. For example, "hello" from 2 gives "llo" with Length 3.
    /// </summary>
    public DocumentSegment(string line, int lineIndex, int start, int length = int.MaxValue): base(line.Substring(start, Math.Min(line.Length - start, length)))
    {
        Start = new ZalmeZa.Editor.Coordinates.SourceCoordinates(lineIndex, start);
        Length = Math.Min(line.Length - start, length);
    }
    public override string ToString()
    {
        return string.Format("'{0}' from {1}", Text, Start);
    }
    }
    //External line
    public class OutsideSegment: TranslatedEdit.Segment 
{
    public OutsideSegment(string text): base(text)
    {
    }
    public override string ToString()
    {
        return "'" + Text + "' from outside the document";
    }
}
}
    /// <summary>
    /// One rebuilt line, made of a kept prefix, the inserted outside text and a kept suffix.
    /// ToParts fills StartsLine from the new line's HasLineBreak flag, and the document passes it
    /// on to TextLine2.Create.
    /// </summary>
    public class EditPart
{
    public bool StartsLine;
    public TranslatedEdit.Segment.DocumentSegment Prefix;
    public TranslatedEdit.Segment.OutsideSegment Outside;
    public TranslatedEdit.Segment.DocumentSegment Suffix;
    public EditPart(bool startsLine, TranslatedEdit.Segment.DocumentSegment prefix, TranslatedEdit.Segment.OutsideSegment outside, TranslatedEdit.Segment.DocumentSegment suffix)
    {
    StartsLine = startsLine;
    Prefix = prefix;
    Suffix = suffix;
    Outside = outside;
    }
    public EditPart(bool startsLine, TranslatedEdit.Segment.OutsideSegment outside): this(startsLine, null, outside, null)
    {
    }
    /// <summary>
    /// Yields the present segments in the order prefix, outside, suffix, skipping any that are
    /// null.
    /// </summary>
    public System.Collections.Generic.IEnumerable<TranslatedEdit.Segment> Segments
    {
    get
    {
        if (Prefix != null)
        yield return Prefix;
        if (Outside != null)
        yield return Outside;
        if (Suffix != null)
        yield return Suffix;
    }
    }
    public string Text
    {
    get
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        foreach (var segment in Segments)
        sb.Append(segment.Text);
        return sb.ToString();
    }
    }
    public int PrefixLength
    {
    get { return Prefix?.Length ?? 0; }
    }
    /// <summary>
    /// The offset where the inserted text ends on this line, so a prefix of 2 and outside text of 3
    /// give 5; Outside must be set.
    /// </summary>
    public int EndOffset
    {
    get { return PrefixLength + Outside.Text.Length; }
    }
    public override string ToString()
    {
    return string.Join(" ", Segments.Select(segment => string.Format("[{0}]", segment)).ToArray() ?? new string[0]);
    }
    }
    /// <summary>
    /// A new line's text and break flag, with null text stored as "".
    /// </summary>
    public struct TranslatedLine
{
    public readonly string Text;
    public bool HasLineBreak;
    public TranslatedLine(string text, bool hasLineBreak)
    {
    Text = text ?? "";
    HasLineBreak = hasLineBreak;
    }
}
}
