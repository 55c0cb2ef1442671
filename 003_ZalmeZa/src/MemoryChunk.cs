/// <summary>
/// A chunk of memory read from the target.
/// </summary>
public class MemoryChunk
{
}
