using System.Collections;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A fixed list of flags, one for each line of an edited range.
/// </summary>
public struct BitList : IEnumerable<bool>
{
	readonly bool[] _Bits;

	public BitList(IEnumerable<bool> bits)
	{
		_Bits = bits.ToArray();
	}

	public int BitCount => _Bits?.Length ?? 0;

	public bool this[int index] => _Bits[index];

	/// <summary>
	/// The bit at index, or null when the list holds no such bit.
	/// </summary>
	public bool? TryGetBit(int index) => _Bits != null && index >= 0 && index < _Bits.Length ? _Bits[index] : null;

	public IEnumerator<bool> GetEnumerator() => ((IEnumerable<bool>)(_Bits ?? new bool[0])).GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
