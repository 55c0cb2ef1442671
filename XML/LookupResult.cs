/// <summary>
/// The outcome of a symbol lookup from the editor; the default value has found nothing.
/// </summary>
public struct LookupResult<T>
{
	public T[] Results;
}

public class SymbolDefinition
{
}
