using System;
using System.IO;
using System.Text;

/// <summary>
/// Reads what PrimitiveWriter writes: little-endian numbers, LEB128 numbers and strings with a
/// 16-bit, 32-bit or LEB128 length in front of their UTF-8 bytes.
/// </summary>
public class BinaryStreamReader : BinaryReader
{
	public BinaryStreamReader(Stream stream, bool ownsStream)
		: base(stream, Encoding.UTF8, !ownsStream)
	{
	}

	public ulong ReadULeb128() => ReadULeb128(BaseStream);

	public long ReadSLeb128() => ReadSLeb128(BaseStream);

	public string ReadInt32PrefixedString() => ReadUtf8(ReadInt32());

	public string ReadUInt16PrefixedString() => ReadUtf8(ReadUInt16());

	public string ReadLeb128PrefixedString() => ReadUtf8((int)ReadULeb128());

	string ReadUtf8(int length)
	{
		byte[] data = ReadBytes(length);
		if (data.Length != length)
			throw new EndOfStreamException();
		return Encoding.UTF8.GetString(data);
	}

	static int ReadByteChecked(Stream stream)
	{
		int b = stream.ReadByte();
		if (b < 0)
			throw new EndOfStreamException();
		return b;
	}

	public static ulong ReadULeb128(Stream stream)
	{
		ulong result = 0;
		int shift = 0;
		int b;
		do
		{
			b = ReadByteChecked(stream);
			if (shift < 64)
				result |= (ulong)(b & 0x7F) << shift;
			shift += 7;
		}
		while ((b & 0x80) != 0);
		return result;
	}

	public static long ReadSLeb128(Stream stream)
	{
		long result = 0;
		int shift = 0;
		int b;
		do
		{
			b = ReadByteChecked(stream);
			if (shift < 64)
				result |= (long)(b & 0x7F) << shift;
			shift += 7;
		}
		while ((b & 0x80) != 0);
		if (shift < 64 && (b & 0x40) != 0)
			result |= -1L << shift;
		return result;
	}
}
