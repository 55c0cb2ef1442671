/*
 * Buffers lines in memory, each tagged with the indent level current when it was written, and adds
 * that many tabs only when rendering. IndentScope raises the level and disposing the handle lowers
 * it, so scopes are meant to be used with using blocks and must not be disposed twice.
 * AppendToLastLine extends the last line at its recorded level. ToText ends every line, including
 * the last, with a newline.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;


public class JsonWriter
{
	int _indentLevel;

	public IDisposable IndentScope()
	{
		return new IndentScopeHandle(this);
	}

	readonly List<IndentedLine> _log = new List<IndentedLine>();

	public void WriteLine(string value)
	{
		_log.Add(new IndentedLine(_indentLevel, value));
	}

	public string ToText()
	{
		StringBuilder ret = new StringBuilder();
		foreach (var entry in _log)
		{
			ret.AppendLine(entry.ToIndentedString());
		}
		return ret.ToString();
	}

	public string[] GetLines()
	{
		return _log.ArraySelect(i => i.ToIndentedString());
	}

	public void SaveToFile(string fileName)
	{
		// A bare file name has no directory part, so there is no directory to create.
		string directory = Path.GetDirectoryName(fileName);
		if (!string.IsNullOrEmpty(directory))
			Directory.CreateDirectory(directory);
		File.WriteAllText(fileName, ToText());
	}

	public void WriteTo(Stream stream)
	{
		// GetBytes emits no byte order mark, so the stream receives only the encoded text.
		byte[] bytes = Encoding.UTF8.GetBytes(ToText());
		stream.Write(bytes, 0, bytes.Length);
	}

	class IndentScopeHandle : IDisposable
	{
		JsonWriter _log;
		public IndentScopeHandle(JsonWriter log)
		{
			_log = log;
			_log._indentLevel++;
		}

		public void Dispose()
		{
			_log._indentLevel--;
		}
	}

	struct IndentedLine
	{
		private int _indentLevel;
		public string text;

		public IndentedLine(int indentLevel, string text)
		{
			_indentLevel = indentLevel;
			this.text = text;
		}

		public override string ToString()
		{
			return text;
		}

		public string ToIndentedString()
		{
			return new string('\t', _indentLevel) + text;
		}
	}

	public void AppendToLastLine(string text)
	{
		if (_log.Count == 0)
			_log.Add(new IndentedLine(_indentLevel, ""));
		var prev = _log[_log.Count - 1];
		// IndentedLine is a struct, so the edited copy must be stored back into the list or the
		// change would be lost.
		prev.text += text;
		_log[_log.Count - 1] = prev;
	}
}
