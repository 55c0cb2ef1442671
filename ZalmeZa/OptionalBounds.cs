/// <summary>
/// A pair of nullable bit lists, and HasAny is true when either bound is set.
/// </summary>
public struct OptionalBounds
{
    public BitList? Start, End;
    public bool HasAny
    {
    get { return Start != null || End != null; }
    }
    public OptionalBounds(BitList? start, BitList? end)
    {
    Start = start;
    End = end;
    }
}
