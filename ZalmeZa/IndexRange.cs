/// <summary>
/// Pairs a start index with an end index; nothing checks that they are in order.
/// </summary>
public struct IndexRange
{
    public int StartIndex;
    public int EndIndex;

    public IndexRange(int startIndex, int endIndex)
    {
        StartIndex = startIndex;
        EndIndex = endIndex;
    }
}
