/*
 * Formats a byte array as a brace-enclosed string and offers a hex dump detail over the same
 * array. Format shows printable ASCII bytes as characters and all other bytes as bracketed hex
 * pairs, stopping at the configured maximum length. IsSameValue compares array contents rather
 * than wrapper identity.
 */
using System;
using ZalmeZa.Debugging;
using System.Linq;
using System.Text;

public class ByteArrayValue : IValueFormatter
{
	readonly byte[] _Data;
	readonly TraceEventFlags _Flags;
	readonly Enum _Icon;
	readonly ILabeledItem2[] _AvailableDetails;

	public TraceEventFlags Flags => _Flags;
	public Enum Icon => _Icon;
	public ILabeledItem2[] AvailableDetails => _AvailableDetails;

	public ByteArrayValue(byte[] data, TraceEventFlags flags = TraceEventFlags.None, Enum icon = null)
	{
		_Data = data;
		_Flags = flags;
		_Icon = icon;
		_AvailableDetails = new ILabeledItem2[] { new HexDumpDetail(data) };
	}

	public string Format(PortableValueFormattingOptions options)
	{
		if (_Data == null || _Data.Length == 0)
			return "{}";

		// A MaximumStringLength of zero or less means no limit, so every byte is shown.
		int limit = options.MaximumStringLength > 0 ? options.MaximumStringLength : _Data.Length;
		int count = Math.Min(_Data.Length, limit);

		var sb = new StringBuilder();
		sb.Append("{");
		for (int i = 0; i < count; i++)
		{
			byte b = _Data[i];
			// Bytes 32 through 126 are printable ASCII. For example, bytes 0x41 and 0x00 give
			// "{A[00]}".
			if (b >= 32 && b <= 126)
				sb.Append((char)b);
			else
				sb.Append(string.Format("[{0:X2}]", b));
		}
		// The ellipsis is added only when bytes were actually dropped, so a limit equal to the
		// array length adds nothing.
		if (_Data.Length > count)
			sb.Append("...");
		sb.Append("}");
		return sb.ToString();
	}

	public bool IsSameValue(IValueFormatter other)
	{
		var otherBytes = other as ByteArrayValue;
		if (otherBytes == null)
			return false;
		// A shared reference, including both arrays being null, counts as equal before the null,
		// length and content checks run.
		if (_Data == otherBytes._Data)
			return true;
		if (_Data == null || otherBytes._Data == null || _Data.Length != otherBytes._Data.Length)
			return false;
		return _Data.SequenceEqual(otherBytes._Data);
	}

	class HexDumpDetail : BufferDetailSource, IProvider<SavedRawBuffer>, ILabeledItem2, IEnableable
	{
		readonly byte[] _Data;

		public HexDumpDetail(byte[] data)
		{
			_Data = data;
		}

		public string Title => "View Hex Dump";

		public bool IsEnabled => true;

		/// <summary>
		/// The saved buffer carries no address, because default(ulong?) is null.
		/// </summary>
		public SavedRawBuffer Provide(IRequestContext context) => new SavedRawBuffer(default(ulong?), _Data);
	}
}
