using System.Text;

public class Utf8BomEncodingProvider : IStateDecoder
{
	const char Utf8Bom = '\uFEFF';
	public IHashSource CreateState()
	{
		return new BomEncoder(false);
	}

	public string Decode(byte[] data, out IHashSource context)
	{
		// .NET will automatically detect a BOM and create a string with '\uFEFF' at the beginning
		string str = Encoding.UTF8.GetString(data);

		// Encoding.UTF8.GetString keeps the BOM as U+FEFF; it is removed here and recorded so
		// saving can write it back.
		if (str.Length > 0 && str[0] == Utf8Bom)
		{
			// Strip the BOM
			context = new BomEncoder(true);
			return str.Substring(1);
		}
		else
		{
			context = new BomEncoder(false);
			return str;
		}
	}

	class BomEncoder : IHashSource
	{
		bool _HasBom;

		public BomEncoder(bool hasBom)
		{
			_HasBom = hasBom;
		}

		public byte[] ComputeBytes(string str)
		{
			if(_HasBom)
				return Encoding.UTF8.GetBytes(Utf8Bom + str);
			return Encoding.UTF8.GetBytes(str);
		}
	}
}
