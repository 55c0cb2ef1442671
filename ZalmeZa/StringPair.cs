/// <summary>
/// Holds a pair of strings.
/// </summary>
public struct StringPair
{
    public readonly string First;
    public readonly string Second;

    /// <summary>
    /// Both values are stored as given.
    /// </summary>
    public StringPair(string first, string second)
    {
        First = first;
        Second = second;
    }
}
