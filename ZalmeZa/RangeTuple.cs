using System;

/// <summary>
/// One entry of an address range list (.debug_ranges): a start and an end address. A pair of zeros ends a list; an all-ones start selects a new base address.
/// </summary>
public struct RangeTuple
{
	public readonly ulong Start;
	public readonly ulong End;

	public RangeTuple(ulong start, ulong end)
	{
		Start = start;
		End = end;
	}

	/// <summary>
	/// Reads the index-th tuple of raw little-endian data; a tuple is two 4-byte or two 8-byte addresses.
	/// </summary>
	public RangeTuple(byte[] data, int index, int tupleSize)
	{
		int offset = index * tupleSize;
		if (tupleSize == 16)
		{
			Start = BitConverter.ToUInt64(data, offset);
			End = BitConverter.ToUInt64(data, offset + 8);
		}
		else
		{
			Start = BitConverter.ToUInt32(data, offset);
			End = BitConverter.ToUInt32(data, offset + 4);
		}
	}

	public static int GetTupleSize(bool is64Bit) => is64Bit ? 16 : 8;

	public bool IsEnd => Start == 0 && End == 0;

	public override string ToString() => string.Format("0x{0:x}..0x{1:x}", Start, End);
}
