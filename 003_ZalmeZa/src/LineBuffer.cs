using System.Collections.Generic;
using System.Text;

/// <summary>
/// Turns a stream of UTF-8 output bytes into complete lines. A line is returned once its '\n'
/// arrives, without the line break; the rest waits in PendingText.
/// </summary>
public class LineBuffer
{
	readonly Decoder _Decoder = Encoding.UTF8.GetDecoder();
	readonly StringBuilder _Pending = new StringBuilder();

	public string PendingText => _Pending.ToString();

	public List<string> Append(byte[] data, int offset, int count)
	{
		var chars = new char[Encoding.UTF8.GetMaxCharCount(count)];
		int charCount = _Decoder.GetChars(data, offset, count, chars, 0);
		var lines = new List<string>();
		for (int i = 0; i < charCount; i++)
		{
			if (chars[i] != '\n')
			{
				_Pending.Append(chars[i]);
				continue;
			}
			if (_Pending.Length > 0 && _Pending[_Pending.Length - 1] == '\r')
				_Pending.Length--;
			lines.Add(_Pending.ToString());
			_Pending.Clear();
		}
		return lines;
	}
}
