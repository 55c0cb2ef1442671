/// <summary>
/// A chunk of memory read from the target. A location list entry gives one per address range:
/// Data holds the location expression that applies from Start up to End.
/// </summary>
public class MemoryChunk
{
	public ulong Start, End;
	public byte[] Data;
}
