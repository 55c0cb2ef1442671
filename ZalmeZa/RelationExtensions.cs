/// <summary>
/// Reads range relations from SourceRange.CompareTo; IsOverlapping is false only for the touching
/// or disjoint results.
/// </summary>
public static class RelationExtensions
{
    public static bool IsUnchanged(this MessageKind r) {
        return r == MessageKind.Trace || r == MessageKind.Output;
    }

    public static bool IsOverlapping(this MessageKind r) {
        switch (r)
        {
            case MessageKind.Unknown: case MessageKind.Info: case MessageKind.Error: case MessageKind.Build:
                return false;
            default:
                return true;
        }
    }
}
