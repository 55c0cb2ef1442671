/// <summary>
/// Names a memory address with a byte size and an optional type string.
/// </summary>
public record struct PreResolvedLiveExpressionRequest(string Name, ulong Address, int SizeInBytes, string OptionalType);
