using System;
using System.Text;

/// <summary>
/// Builds the 512-byte ustar header of one archive entry for the tar uploads; the entry's data
/// must then be padded to a multiple of 512 bytes, and CreateHeader returns that padding.
/// </summary>
public class TarHeaderBuilder
{
	/// <summary>
	/// The upload's exclusion masks; the files they match are left out by the caller's filter
	/// before any header is built.
	/// </summary>
	public readonly string[] ExcludeMasks;

	public TarHeaderBuilder(string[] excludeMasks = null)
	{
		ExcludeMasks = excludeMasks;
	}

	/// <summary>
	/// A null mode gives 0755 to directories and 0644 to files. Names longer than 100 bytes are
	/// split into the ustar prefix and name fields at a '/'.
	/// </summary>
	public byte[] CreateHeader(string path, bool isDirectory, long size, DateTime modifiedUtc, out int padding, int? mode)
	{
		var header = new byte[512];
		string name = isDirectory && !path.EndsWith("/") ? path + "/" : path;
		string prefix = "";
		if (Encoding.UTF8.GetByteCount(name) > 100)
		{
			int split = name.LastIndexOf('/', Math.Min(name.Length - 2, 155));
			if (split <= 0 || Encoding.UTF8.GetByteCount(name.Substring(split + 1)) > 100)
				throw new Exception("Path too long for a tar header: " + path);
			prefix = name.Substring(0, split);
			name = name.Substring(split + 1);
		}
		WriteString(header, 0, 100, name);
		WriteOctal(header, 100, 8, mode ?? (isDirectory ? 0x1ED : 0x1A4));
		WriteOctal(header, 108, 8, 0);
		WriteOctal(header, 116, 8, 0);
		WriteOctal(header, 124, 12, isDirectory ? 0 : size);
		WriteOctal(header, 136, 12, (long)(modifiedUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
		header[156] = (byte)(isDirectory ? '5' : '0');
		WriteString(header, 257, 6, "ustar");
		header[263] = (byte)'0';
		header[264] = (byte)'0';
		WriteString(header, 345, 155, prefix);
		for (int i = 148; i < 156; i++)
			header[i] = (byte)' ';
		long checksum = 0;
		foreach (byte b in header)
			checksum += b;
		WriteOctal(header, 148, 7, checksum);
		padding = isDirectory ? 0 : (int)((512 - size % 512) % 512);
		return header;
	}

	static void WriteString(byte[] header, int offset, int length, string value)
	{
		byte[] bytes = Encoding.UTF8.GetBytes(value);
		Array.Copy(bytes, 0, header, offset, Math.Min(bytes.Length, length));
	}

	/// <summary>
	/// Zero-padded octal digits followed by a NUL, filling the field.
	/// </summary>
	static void WriteOctal(byte[] header, int offset, int length, long value)
	{
		string text = Convert.ToString(value, 8).PadLeft(length - 1, '0');
		WriteString(header, offset, length - 1, text);
	}
}
