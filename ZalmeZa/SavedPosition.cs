/// <summary>
/// A plain holder for one caret position and one source range.
/// </summary>
public class SavedPosition
{
    public ZalmeZa.Editor.Coordinates.SourceCoordinates Caret;
    public ZalmeZa.Editor.Coordinates.SourceRange Range;
}
