/// <summary>
/// Immutable pair of strings in which a null second string means absent.
/// </summary>
public struct OptionalStringPair
{
	public readonly string First;
	public readonly string Second;
	public bool HasSecond => Second != null;
	public OptionalStringPair(string first, string second)
	{
		First = first;
		Second = second;
	}
}
