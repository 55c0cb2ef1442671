/*
 * Describes replacing the text just before a position with other text, and turns that into an edit
 * or a shifted position.
 */
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;

public struct TextReplacement
{
    public string Original;
    public string Replacement;

    public bool IsChange => Original != null && Replacement != null;
    public int LengthDelta => (Replacement?.Length ?? 0) - (Original?.Length ?? 0);

    public void AdjustCoordinates(ref SourceCoordinates coords)
    {
        coords = coords.WithCharOffset(coords.CharOffset + LengthDelta);
    }

    public TextEdit ToEdit(SourceCoordinates coords)
    {
        // The coordinates mark the end of Original on one line, so offset 10 with Original fn
        // covers 8 to 10; Original must not be null.
        return new TextEdit(
            SourceRange.MakeSingleLine(coords.Line, coords.CharOffset - Original.Length, coords.CharOffset),
            Replacement, LineBreakHandling.MatchStartLine);
    }

    public override string ToString()
    {
        if (!IsChange)
            return "(none)";
        return "'" + Original + "' => '" + Replacement + "'";
    }
}
