/// <summary>
/// Bundles a source position with a start and an end character into a single value type.
/// </summary>
public struct SourceMarker
{
    public ZalmeZa.Editor.Coordinates.SourceCoordinates Position;
    public char StartChar;
    public char EndChar;
}
