/// <summary>
/// Pairs one parsed entry's wire type code with its body bytes.
/// </summary>
internal record struct Artifact(WireCode Type, ByteSegment Body);
