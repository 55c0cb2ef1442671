using System.Collections.Generic;

/// <summary>
/// Reads the address range lists of .debug_ranges (DWARF 2 to 4). A list is a run of start and
/// end address pairs relative to the unit's base address; an all-ones start sets a new base, and
/// two zeros end the list. The ranges are returned as absolute addresses.
/// </summary>
public class DebugRangesReader : ISequenceProvider
{
	readonly ElfReader.SectionStream _Stream;

	public DebugRangesReader(ElfReader.SectionStream stream)
	{
		_Stream = stream;
	}

	public IEnumerable<RangeTuple> GetSequence(SymbolTable.UnitHeader header, long offset)
	{
		var result = new List<RangeTuple>();
		int size = header.AddressSize;
		ulong baseSelector = size == 8 ? ulong.MaxValue : (1UL << (size * 8)) - 1;
		ulong baseAddress = header.LowPc;
		lock (_Stream)
		{
			_Stream.Position = offset;
			while (!_Stream.AtEnd)
			{
				ulong start = _Stream.ReadUIntPointer(size);
				ulong end = _Stream.ReadUIntPointer(size);
				if (start == 0 && end == 0)
					break;
				if (start == baseSelector)
					baseAddress = end;
				else
					result.Add(new RangeTuple(baseAddress + start, baseAddress + end));
			}
		}
		return result;
	}
}
