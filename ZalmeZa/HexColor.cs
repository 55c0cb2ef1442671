/*
 * Colour held as one 32-bit value and written to and read from XML as a hex string starting with
 * #.
 */
using System;
using System.Xml.Serialization;
using System.Xml;

public struct HexColor : IXmlSerializable
{
	private uint _ABGR;
	public uint GetRawValue() { return _ABGR; }

	public HexColor(uint abgr) { _ABGR = abgr; }

	public HexColor(byte red, byte green, byte blue, byte alpha)
	{
		// Red goes in the top byte and alpha in the bottom, so (0x11, 0x22, 0x33, 0xFF) gives
		// 0x112233FF.
		_ABGR = ((uint)red) << 24 | ((uint)green) << 16 | ((uint)blue) << 8 | alpha;
	}

	public string HexString {
		get
		{
			// Values whose top byte is zero print as six digits; all others print as eight.
			if (_ABGR <= 0xFFFFFF)
				return string.Format("#{0:X6}", _ABGR);

			return string.Format("#{0:X8}", _ABGR);
		}
	}

	public override string ToString()
	{
		return HexString;
	}

	#region IXmlSerializable Members

	public System.Xml.Schema.XmlSchema GetSchema()
	{
		return null;
	}

	public void ReadXml(System.Xml.XmlReader reader)
	{
		HexColor temp;
		// Content that does not parse leaves the current value unchanged.
		if (TryParse(reader.ReadElementContentAsString(), out temp))
			_ABGR = temp._ABGR;
	}

	public void WriteXml(System.Xml.XmlWriter writer)
	{
		writer.WriteString(HexString);
	}

	#endregion

	public static bool TryParse(string s, out HexColor cc)
	{
		cc = new HexColor();
		if (string.IsNullOrEmpty(s))
			return false;
		if (s.StartsWith("#"))
			s = s.Substring(1);

		uint argb;
		if (uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out argb))
		{
			// Six-digit input gets 0xFF in the top byte: "#112233" parses to 0xFF112233, which
			// prints back as "#FF112233".
			if (s.Length == 6)
				argb |= 0xFF000000;
			cc = new HexColor(argb);
			return true;
		}

		return false;

	}
}
