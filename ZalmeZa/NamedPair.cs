
/// <summary>
/// Holds two untyped values side by side, with no further behaviour.
/// </summary>
public struct NamedPair
{
	public readonly object First;
	public readonly object Second;
	
	public NamedPair(object first, object second)
	{
		First = first;
		Second = second;
	}
}
