/*
 * Reads values one after another from a byte array window that ends at limit. Each read first
 * checks that enough bytes remain before limit. If they don't, it throws an Exception naming
 * BlockName and the current offset; otherwise it advances position by the bytes it used.
 * Fixed-size values come from BitConverter in the machine's byte order. Strings are UTF-8 with
 * either a 4-byte length prefix or a variable-length one. The fields are public, so callers may
 * move position or rename the block directly.
 */
using System;
using System.Text;

public class BinaryCursor
{
	public readonly byte[] buffer;

	/// <summary>
	/// Offset of the next byte to read; every Read and Skip moves it forward by the bytes consumed.
	/// </summary>
	public int position;

	/// <summary>
	/// Exclusive end of the readable window, which may be smaller than buffer.Length.
	/// </summary>
	public readonly int limit;

	public bool IsAtEnd => position >= limit;

	public string BlockName = "Raw block";

	/// <summary>
	/// A negative end means the window runs to the end of data; the caller must keep offset and end
	/// within the array.
	/// </summary>
	public BinaryCursor(byte[] data, int offset = 0, int end = -1)
	{
		buffer = data;
		position = offset;
		if (end < 0)
		{
			limit = data.Length;
		}
		else
		{
			limit = end;
		}
	}

	public int Remaining
	{
		get
		{
			return limit - position;
		}
	}

	public int ReadInt32()
	{
		if (position + 4 > limit)
		{
			throw new Exception(BlockName + " corrupt at offset " + position);
		}
		int result = BitConverter.ToInt32(buffer, position);
		position += 4;
		return result;
	}

	public short ReadInt16()
	{
		if (position + 2 > limit)
		{
			throw new Exception(BlockName + " corrupt at offset " + position);
		}
		short result = BitConverter.ToInt16(buffer, position);
		position += 2;
		return result;
	}

	public uint ReadUInt32()
	{
		if (position + 4 > limit)
		{
			throw new Exception(BlockName + " corrupt at offset " + position);
		}
		uint result = BitConverter.ToUInt32(buffer, position);
		position += 4;
		return result;
	}

	public byte ReadByte()
	{
		if (position + 1 > limit)
		{
			throw new Exception(BlockName + " corrupt at offset " + position);
		}
		byte result = buffer[position];
		position++;
		return result;
	}

	/// <summary>
	/// Decodes 7-bit groups, least significant first, while the high bit of each byte is set; e.g.
	/// bytes 0xAC 0x02 give 0x2C = 44, then 2 &lt;&lt; 7 = 256, so 300.
	/// </summary>
	public long ReadVarLong(bool signed)
	{
		long value = 0L;
		int shift = 0;
		byte b;
		while (true)
		{
			b = ReadByte();
			value |= (long)(b & 0x7F) << shift;
			if ((b & 0x80) == 0)
			{
				break;
			}
			shift += 7;
		}
		// For signed values the sign is the top bit of the last group, bit shift+6, and all higher
		// bits are filled with ones; e.g. the single byte 0x7F has bit 6 set, so value 63 becomes
		// 63 | ~63 = -1.
		if (signed && (value & (1L << shift + 6)) != 0L)
		{
			value |= ~((1L << shift + 6) - 1);
		}
		return value;
	}

	public int ReadVarInt()
	{
		// The 64-bit result is truncated to its low 32 bits.
		return (int)ReadVarLong(signed: true);
	}

	public byte[] ReadBytes(int count)
	{
		if (position + count > limit)
		{
			throw new Exception(BlockName + " corrupt at offset " + position);
		}
		byte[] array = new byte[count];
		Array.Copy(buffer, position, array, 0, count);
		position += count;
		return array;
	}

	public long ReadInt64()
	{
		if (position + 8 > limit)
		{
			throw new Exception(BlockName + " corrupt at offset " + position);
		}
		long result = BitConverter.ToInt64(buffer, position);
		position += 8;
		return result;
	}

	public ulong ReadUInt64()
	{
		if (position + 8 > limit)
		{
			throw new Exception(BlockName + " corrupt at offset " + position);
		}
		ulong result = BitConverter.ToUInt64(buffer, position);
		position += 8;
		return result;
	}

	public string ReadString()
	{
		if (position + 4 > limit)
		{
			throw new Exception(BlockName + " corrupt at offset " + position);
		}
		int length = BitConverter.ToInt32(buffer, position);
		position += 4;
		if (position + length > limit)
		{
			throw new Exception(BlockName + " corrupt at offset " + position);
		}
		string @string = Encoding.UTF8.GetString(buffer, position, length);
		position += length;
		return @string;
	}

	public string ReadVarString()
	{
		int length = (int)ReadVarLong(signed: false);
		// The unsigned length is cast to int, so the length < 0 test catches lengths that wrap
		// negative; comparing against limit - position instead of adding avoids overflow.
		if (length < 0 || length > limit - position)
		{
			throw new Exception(BlockName + " corrupt at offset " + position);
		}
		string @string = Encoding.UTF8.GetString(buffer, position, length);
		position += length;
		return @string;
	}

	public void Skip(int count)
	{
		if (position + count > limit)
		{
			throw new Exception(BlockName + " corrupt at offset " + position);
		}
		position += count;
	}

	/// <summary>
	/// Returns the distance from position to the first zero byte within maxCount bytes and before
	/// limit, or -1 if there is none; position is not moved.
	/// </summary>
	public int IndexOfZero(int maxCount = int.MaxValue)
	{
		for (int i = 0; i < maxCount && position + i < limit; i++)
		{
			if (buffer[position + i] == 0)
			{
				return i;
			}
		}
		return -1;
	}
}
