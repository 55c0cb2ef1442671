/// <summary>
/// A detail of a watched value that opens the memory at the address it gives.
/// </summary>
public interface MemoryDetailSource : IProvider<IOffsetHolder>
{
}
