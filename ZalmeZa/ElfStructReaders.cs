/*
 * Turns raw bytes into 32-bit ELF records through the IBinaryReader interface. GetReader supplies
 * hand-written field-by-field readers for section headers and symbols, and DefaultSerializer reads
 * any struct by marshalling it from the pinned array. ByteSwappingReader wraps another reader for
 * byte-reversed data: it flips each multi-byte field in place, delegates, then flips them back. On
 * every reader, Position gives the record's size in bytes.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Reflection;

static class ElfStructReaders
{
	/// <summary>
	/// Returns null for any type other than the two handled here.
	/// </summary>
	public static IBinaryReader GetReader(Type t)
	{
		if (t == typeof(Elf32SectionHeader))
			return new UInt32RecordReader();
		if (t == typeof(Elf32Symbol))
			return new MixedRecordReader();
		return null;
	}



	#region Private Classes


	class UInt32RecordReader: IBinaryReader
	{
		public object ReadValue(byte[] ab, int position)
		{
			return new Elf32SectionHeader
			{
				Name = BitConverter.ToUInt32(ab, position),
				Type = BitConverter.ToUInt32(ab, 4 + position),
				Flags2 = BitConverter.ToUInt32(ab, 8 + position),
				Address = BitConverter.ToUInt32(ab, 12 + position),
				Offset = BitConverter.ToUInt32(ab, 16 + position),
				Size2 = BitConverter.ToUInt32(ab, 20 + position),
				Link = BitConverter.ToUInt32(ab, 24 + position),
				Info = BitConverter.ToUInt32(ab, 28 + position),
				AddressAlign = BitConverter.ToUInt32(ab, 32 + position),
				EntrySize = BitConverter.ToUInt32(ab, 36 + position),
			};
		}

		/// <summary>
		/// Ten 4-byte fields at offsets 0 through 36 make 40 bytes.
		/// </summary>
		public int Position { get { return 40; } }
	}



	class MixedRecordReader: IBinaryReader
	{
		public object ReadValue(byte[] ab, int position)
		{
			return new Elf32Symbol
			{
				Name = BitConverter.ToUInt32(ab, position),
				Value = BitConverter.ToUInt32(ab, 4 + position),
				Size = BitConverter.ToUInt32(ab, 8 + position),
				Info = ab[12 + position],
				Other = ab[13 + position],
				SectionIndex = BitConverter.ToUInt16(ab, 14 + position)
			};
		}

		/// <summary>
		/// Three 4-byte fields (12 bytes), two single bytes at 12 and 13, and a 2-byte index at 14
		/// make 16 bytes.
		/// </summary>
		public int Position { get { return 16; } }
	}

	#endregion
}
class ByteSwappingReader: IBinaryReader
{
	IBinaryReader m_originalLittleEndianMarshaller;
	List<SwapField> m_reverseFields = new List<SwapField>();
	struct SwapField
	{
		public int Offset;
		public int Length;

		public void ReverseBytes(byte[] ab, int position)
		{
			Array.Reverse(ab, position + Offset, Length);
		}

		public override string ToString()
		{
			return String.Format("{0}, {1}", Offset, Length);
		}
	}



	public ByteSwappingReader(IBinaryReader originalMarshaller, Type tForFields)
	{
		m_originalLittleEndianMarshaller = originalMarshaller;
		// Offsets come from the marshalled layout, so they must agree with the fixed offsets the
		// wrapped reader uses.
		foreach(FieldInfo fi in tForFields.GetFields())
		{
			if (fi.FieldType == typeof(byte[]))
				continue;

			TypeCode tc = Type.GetTypeCode(fi.FieldType);
			switch(tc)
			{
			// Single bytes have no byte order, so nothing is swapped.
			case TypeCode.SByte:
			case TypeCode.Byte:
				break;
			case TypeCode.Int16:
			case TypeCode.UInt16:
			case TypeCode.Int32:
			case TypeCode.UInt32:
			case TypeCode.Int64:
			case TypeCode.UInt64:
				m_reverseFields.Add(new SwapField
				{
					Offset = (int)Marshal.OffsetOf(tForFields, fi.Name),
					Length = Marshal.SizeOf(fi.FieldType)
				});
				break;
			default:
				// Any other type code, such as Single or Char, is rejected.
				throw new Exception("Unexpected ELF field type: " + fi);
			}
		}
	}


	public int Position { get { return m_originalLittleEndianMarshaller.Position; } }
	public object ReadValue(byte[] ab, int position)
	{
		try
		{
			// Each field is reversed inside the caller's array; for example, a UInt32 at offset 4
			// holding 00 00 00 2A becomes 2A 00 00 00 before the wrapped reader runs.
			foreach(SwapField rfi in m_reverseFields)
				rfi.ReverseBytes(ab, position);

			{
				return m_originalLittleEndianMarshaller.ReadValue(ab, position);
			}
		}
		finally
		{
			// Reversing again restores the array, whether the read succeeds or throws.
			foreach(SwapField rfi in m_reverseFields)
				rfi.ReverseBytes(ab, position);
		}
	}
}

/// <summary>
/// Reads a record of any other struct type through its marshalled layout; Position is the
/// marshalled size.
/// </summary>
class DefaultSerializer: IBinaryReader
{
	readonly Type m_type;
	readonly int m_size;

	public DefaultSerializer(Type type)
	{
		m_type = type;
		m_size = Marshal.SizeOf(type);
	}

	public int Position { get { return m_size; } }

	public object ReadValue(byte[] ab, int position)
	{
		// Pinning keeps the array from moving while its raw address is in use.
		var handle = GCHandle.Alloc(ab, GCHandleType.Pinned);
		try
		{
			return Marshal.PtrToStructure(handle.AddrOfPinnedObject() + position, m_type);
		}
		finally
		{
			handle.Free();
		}
	}
}
