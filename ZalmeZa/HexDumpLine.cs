/*
 * Builds the hex and character columns of one dump row from a byte span, or a placeholder row of a
 * single symbol.
 */
using System.Linq;
using System.Text;
using MeldeTia.Tools;

public struct HexDumpLine
{
	public readonly string HexText;
	public readonly string AsciiText;

	public HexDumpLine(char symbol, int chars)
	{
		// Two hex digits per byte keep the placeholder as wide as a real row.
		HexText = new string(symbol, chars * 2);
		AsciiText = new string(symbol, chars);
		Owner = null;
	}

	public HexDumpLine(byte[] data, int offset, int length, IPresentable owner = null)
	{
		var top = new StringBuilder();
		// Bytes are written last to first while the character column runs forward: 0x41, 0x0A give
		// "0A41" and "A.".
		for (int i = length - 1; i >= 0; i--)
			top.Append(data.TryGet(offset + i).ToString("X2"));

		StringBuilder buffer = new StringBuilder();
		for (int i = 0; i < length; i++)
			buffer.Append(ToPrintableChar(data.TryGet(offset + i)));

		HexText = top.ToString();
		AsciiText = buffer.ToString();
		Owner = owner;
	}

	public static string ToPrintableChar(byte b)
	{
		// Bytes outside 0x20 to 0x7E show as a dot.
		if (b < 0x20 || b > 0x7e)
			return ".";
		return ((char)b).ToString();
	}

	public override string ToString() => HexText;
	public IPresentable Owner;
}
