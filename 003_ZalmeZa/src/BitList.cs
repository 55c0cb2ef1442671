using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A fixed list of flags, one for each line of an edited range.
/// </summary>
public struct BitList
{
	readonly bool[] _Bits;

	public BitList(IEnumerable<bool> bits)
	{
		_Bits = bits.ToArray();
	}

	public int Count => _Bits?.Length ?? 0;

	public bool this[int index] => _Bits[index];
}
