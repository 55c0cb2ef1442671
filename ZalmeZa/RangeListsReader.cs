using System;
using System.Collections.Generic;

/// <summary>
/// Reads the range lists of .debug_rnglists (DWARF 5). Each entry starts with a DW_RLE code;
/// indexed addresses are looked up in .debug_addr through the address reader. The ranges are
/// returned as absolute addresses.
/// </summary>
public class RangeListsReader : ISequenceProvider
{
	const byte DW_RLE_end_of_list = 0, DW_RLE_base_addressx = 1, DW_RLE_startx_endx = 2, DW_RLE_startx_length = 3,
		DW_RLE_offset_pair = 4, DW_RLE_base_address = 5, DW_RLE_start_end = 6, DW_RLE_start_length = 7;

	readonly ElfReader.SectionStream _Stream;
	readonly IAddressTableReader _AddressReader;

	public RangeListsReader(ElfReader.SectionStream stream, IAddressTableReader addressReader)
	{
		_Stream = stream;
		_AddressReader = addressReader;
	}

	public IEnumerable<RangeTuple> GetSequence(SymbolTable.UnitHeader header, long offset)
	{
		var result = new List<RangeTuple>();
		int size = header.AddressSize;
		ulong baseAddress = header.LowPc;
		lock (_Stream)
		{
			_Stream.Position = offset;
			while (!_Stream.AtEnd)
			{
				byte kind = (byte)_Stream.ReadByte();
				switch (kind)
				{
					case DW_RLE_end_of_list:
						return result;
					case DW_RLE_base_addressx:
						baseAddress = _AddressReader.ReadAddress(_Stream.ReadUnsignedLeb(), header.AddressSize);
						break;
					case DW_RLE_startx_endx:
					{
						ulong start = _AddressReader.ReadAddress(_Stream.ReadUnsignedLeb(), header.AddressSize);
						ulong end = _AddressReader.ReadAddress(_Stream.ReadUnsignedLeb(), header.AddressSize);
						result.Add(new RangeTuple(start, end));
						break;
					}
					case DW_RLE_startx_length:
					{
						ulong start = _AddressReader.ReadAddress(_Stream.ReadUnsignedLeb(), header.AddressSize);
						result.Add(new RangeTuple(start, start + _Stream.ReadUnsignedLeb()));
						break;
					}
					case DW_RLE_offset_pair:
					{
						ulong start = _Stream.ReadUnsignedLeb();
						ulong end = _Stream.ReadUnsignedLeb();
						result.Add(new RangeTuple(baseAddress + start, baseAddress + end));
						break;
					}
					case DW_RLE_base_address:
						baseAddress = _Stream.ReadUIntPointer(size);
						break;
					case DW_RLE_start_end:
					{
						ulong start = _Stream.ReadUIntPointer(size);
						result.Add(new RangeTuple(start, _Stream.ReadUIntPointer(size)));
						break;
					}
					case DW_RLE_start_length:
					{
						ulong start = _Stream.ReadUIntPointer(size);
						result.Add(new RangeTuple(start, start + _Stream.ReadUnsignedLeb()));
						break;
					}
					default:
						throw new Exception("Unknown range list entry kind " + kind + " at 0x" + (_Stream.Position - 1).ToString("x"));
				}
			}
		}
		return result;
	}
}
