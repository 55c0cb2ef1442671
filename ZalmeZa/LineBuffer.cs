using System.Collections.Generic;
using System.Text;

/// <summary>
/// Turns a stream of UTF-8 output bytes into complete lines. A line is returned once its '\n',
/// '\r' or "\r\n" arrives (git ends its progress lines with a lone '\r'), without the line
/// break; the rest waits in PendingText.
/// </summary>
public class LineBuffer
{
	readonly Decoder _Decoder = Encoding.UTF8.GetDecoder();
	readonly StringBuilder _Pending = new StringBuilder();
	bool _AfterCR;

	public string PendingText => _Pending.ToString();

	public List<string> Append(byte[] data, int offset, int count)
	{
		var chars = new char[Encoding.UTF8.GetMaxCharCount(count)];
		int charCount = _Decoder.GetChars(data, offset, count, chars, 0);
		var lines = new List<string>();
		for (int i = 0; i < charCount; i++)
		{
			// The '\n' of a "\r\n" pair ends no second line, even when it comes in the next chunk.
			bool pairEnd = chars[i] == '\n' && _AfterCR;
			_AfterCR = chars[i] == '\r';
			if (pairEnd)
				continue;
			if (chars[i] != '\n' && chars[i] != '\r')
			{
				_Pending.Append(chars[i]);
				continue;
			}
			lines.Add(_Pending.ToString());
			_Pending.Clear();
		}
		return lines;
	}
}
