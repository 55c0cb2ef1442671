/// <summary>
/// A mask of Length bits kept as bytes, eight bits a byte, lowest bit first.
/// </summary>
public class ByteBitmask
{
	public readonly int Length;
	readonly byte[] _Bytes;

	public ByteBitmask(int length, byte[] bytes)
	{
		Length = length;
		_Bytes = bytes;
	}

	public byte[] GetBytes() => _Bytes;
}
