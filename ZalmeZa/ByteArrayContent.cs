/// <summary>
/// Wraps a byte array as an IRawBytesSource; GetBytes returns that same array, not a copy.
/// </summary>
public class ByteArrayContent : IRawBytesSource
{
    private readonly byte[] _data;

    public ByteArrayContent(byte[] data)
    {
        _data = data;
    }

    public byte[] GetBytes()
    {
        return _data;
    }
}
