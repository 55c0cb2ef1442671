/// <summary>
/// A detail of a watched value that shows raw bytes, such as a hex dump.
/// </summary>
public interface BufferDetailSource : IProvider<SavedRawBuffer>
{
}
