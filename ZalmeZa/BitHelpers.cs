/*
 * Static helpers for bit fields inside a 64-bit value and for converting between hex, binary,
 * octal and decimal text, with bit ranges given as firstBit (lowest bit) and bitCount. The Hex*
 * conversions return the input unchanged when parsing fails. ParseHex, ParseOctal, ParseUInt64 and
 * the methods built on them let parse exceptions reach the caller.
 */
using System;
using System.Globalization;

public class BitHelpers
{
	/// <summary>
	/// Shifts the range down to bit 0 and masks it; e.g. value 0xABCD, firstBit 4, bitCount 8 gives
	/// 0xBC.
	/// </summary>
	public static ulong ExtractBits(ulong value, int firstBit, int bitCount)
	{
		return (value >> firstBit) & ((1uL << bitCount) - 1);
	}

	public static ulong InsertBits(ulong value, int firstBit, int bitCount, ulong bits)
	{
		// The mask covers only the target range, so high bits of bits beyond bitCount are dropped;
		// e.g. value 0x1234, firstBit 4, bitCount 4, bits 0xF gives 0x12F4.
		ulong mask = ((1uL << bitCount) - 1) << firstBit;
		return (value & ~mask) | ((bits << firstBit) & mask);
	}

	public static string HexToDouble(string hex)
	{
		try
		{
			string s = hex;
			// Only a lowercase "0x" prefix is removed here, unlike TryValidateHex and
			// StripHexPrefix, which ignore case.
			if (s.StartsWith("0x"))
			{
				s = s.Substring("0x".Length);
			}
			ulong result;
			if (!ulong.TryParse(s, NumberStyles.AllowHexSpecifier, null, out result))
			{
				return hex;
			}
			// Reinterprets the 64 parsed bits as an IEEE double, so "0x3FF0000000000000" becomes
			// the text of 1.0 in the current culture.
			return BitConverter.ToDouble(BitConverter.GetBytes(result), 0).ToString();
		}
		catch
		{
			return hex;
		}
	}

	public static string[] HexToSinglePair(string hex)
	{
		try
		{
			string s = hex;
			if (s.StartsWith("0x"))
			{
				s = s.Substring("0x".Length);
			}
			ulong result;
			if (!ulong.TryParse(s, NumberStyles.AllowHexSpecifier, null, out result))
			{
				return new string[1] { hex };
			}
			// The two floats come from the first and the last four bytes of the BitConverter byte
			// form, in that order.
			byte[] bytes = BitConverter.GetBytes(result);
			return new string[2]
			{
				BitConverter.ToSingle(bytes, 0).ToString(),
				BitConverter.ToSingle(bytes, 4).ToString()
			};
		}
		catch
		{
			return new string[1] { hex };
		}
	}

	public static string HexToSingle(string hex)
	{
		try
		{
			string s = hex;
			if (s.StartsWith("0x"))
			{
				s = s.Substring("0x".Length);
			}
			uint result;
			// Parsing into uint means more than eight significant hex digits fail and the input
			// comes back unchanged.
			if (!uint.TryParse(s, NumberStyles.AllowHexSpecifier, null, out result))
			{
				return hex;
			}
			return BitConverter.ToSingle(BitConverter.GetBytes(result), 0).ToString();
		}
		catch
		{
			return hex;
		}
	}

	public static string HexToDecimalString(string hex)
	{
		try
		{
			string s = hex;
			if (s.StartsWith("0x"))
			{
				s = s.Substring("0x".Length);
			}
			ulong result;
			if (!ulong.TryParse(s, NumberStyles.AllowHexSpecifier, null, out result))
			{
				return hex;
			}
			return result.ToString();
		}
		catch
		{
			return hex;
		}
	}

	/// <summary>
	/// On success, length is the digit count after an optional prefix of either case; "0x" on its
	/// own passes with length 0, while null or "" fails with length -1.
	/// </summary>
	public static bool TryValidateHex(string text, out int length)
	{
		length = -1;
		if (string.IsNullOrEmpty(text))
		{
			return false;
		}
		if (text.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
		{
			text = text.Substring("0x".Length);
		}
		for (int i = 0; i < text.Length; i++)
		{
			switch (text[i])
			{
			case '0':
			case '1':
			case '2':
			case '3':
			case '4':
			case '5':
			case '6':
			case '7':
			case '8':
			case '9':
			case 'A':
			case 'B':
			case 'C':
			case 'D':
			case 'E':
			case 'F':
			case 'a':
			case 'b':
			case 'c':
			case 'd':
			case 'e':
			case 'f':
				continue;
			}
			return false;
		}
		length = text.Length;
		return true;
	}

	public static bool IsValidHex(string text)
	{
		int length;
		return TryValidateHex(text, out length);
	}

	public static bool IsBinaryString(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return false;
		}
		for (int i = 0; i < text.Length; i++)
		{
			if (text[i] != '1' && text[i] != '0')
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Writes the low min(bitCount, 64) bits of value, most significant first; e.g. value 5 with
	/// bitCount 4 gives "0101". The value must already be shifted down, as ExtractBinaryBits does.
	/// </summary>
	public static string ToBinaryString(ulong value, int firstBit, int bitCount)
	{
		string text = "";
		for (int bit = Math.Min(bitCount, 64) - 1; bit >= 0; bit--)
		{
			if (((long)value & (1L << bit)) == 1L << bit)
			{
				text += "1";
			}
			else
			{
				text += "0";
			}
		}
		return text;
	}

	/// <summary>
	/// Input length must be a multiple of four; each group becomes one lowercase digit, e.g.
	/// "10100001" gives "0xa1". A group with any character other than 0 or 1 adds nothing.
	/// </summary>
	public static string BinaryToHex(string binary, bool addPrefix = true)
	{
		if (string.IsNullOrEmpty(binary) || binary.Length % 4 != 0)
		{
			return null;
		}
		string text = "";
		if (addPrefix)
		{
			text += "0x";
		}
		for (int i = 0; i <= binary.Length - 4; i += 4)
		{
			switch (binary.Substring(i, 4))
			{
			case "0000":
				text += "0";
				break;
			case "0001":
				text += "1";
				break;
			case "0010":
				text += "2";
				break;
			case "0011":
				text += "3";
				break;
			case "0100":
				text += "4";
				break;
			case "0101":
				text += "5";
				break;
			case "0110":
				text += "6";
				break;
			case "0111":
				text += "7";
				break;
			case "1000":
				text += "8";
				break;
			case "1001":
				text += "9";
				break;
			case "1010":
				text += "a";
				break;
			case "1011":
				text += "b";
				break;
			case "1100":
				text += "c";
				break;
			case "1101":
				text += "d";
				break;
			case "1110":
				text += "e";
				break;
			case "1111":
				text += "f";
				break;
			}
		}
		return text;
	}

	/// <summary>
	/// Any character other than '1' counts as a 0 bit; with more than 64 characters the earliest
	/// bits are shifted out.
	/// </summary>
	public static ulong BinaryToUInt64(string binary)
	{
		if (string.IsNullOrEmpty(binary))
		{
			return 0uL;
		}
		ulong result = 0uL;
		for (int i = 0; i < binary.Length; i++)
		{
			result <<= 1;
			if (binary[i] == '1')
			{
				result |= 1uL;
			}
		}
		return result;
	}

	public static string StripHexPrefix(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return text;
		}
		if (text.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
		{
			return text.Substring(2);
		}
		return text;
	}

	public static ulong ParseHex(string text)
	{
		text = StripHexPrefix(text);
		return ulong.Parse(text, NumberStyles.HexNumber);
	}

	public static string FormatHex(ulong value, int firstBit, int bitCount, bool addPrefix = true)
	{
		value = ExtractBitRange(value, firstBit, bitCount);
		// The pad width is bitCount / 4 digits, e.g. bitCount 12 and value 0xA give "0x00a".
		return string.Format((addPrefix ? "0x" : "") + "{0:x" + (bitCount / 4).ToString() + "}", value);
	}

	public static string FormatOctal(ulong value, int firstBit, int bitCount)
	{
		value = ExtractBitRange(value, firstBit, bitCount);
		return Convert.ToString((int)value, 8);
	}

	public static ulong ParseOctal(string text)
	{
		return Convert.ToUInt64(text, 8);
	}

	public static string ExtractBinaryBits(string hex, int firstBit, int bitCount)
	{
		// The value is shifted before the call because ToBinaryString reads bits from bit 0.
		return ToBinaryString(ParseHex(hex) >> firstBit, firstBit, bitCount);
	}

	public static string MergeHexBits(string hex, string binary, int firstBit, int bitCount)
	{
		ulong value = ParseHex(hex);
		ulong bits = BinaryToUInt64(binary);
		// The merged value is returned as decimal text, not hex.
		return InsertBitRange(value, bits, firstBit, bitCount).ToString();
	}

	public static ulong ExtractBitRange(ulong value, int firstBit, int bitCount)
	{
		return (value >> firstBit) & ((1uL << bitCount) - 1);
	}

	public static ulong InsertBitRange(ulong value, ulong bits, int firstBit, int bitCount)
	{
		return (value & ~(((1uL << bitCount) - 1) << firstBit)) | ((bits << firstBit) & (((1uL << bitCount) - 1) << firstBit));
	}

	public static ulong ParseUInt64(string text)
	{
		return Convert.ToUInt64(text);
	}
}
