/// <summary>
/// File name and one-based line, or an address; decoders use ulong.MaxValue for no address.
/// </summary>
public record struct GigatraceLocation(string FileName, int OneBasedLine, ulong Address);
