/*
 * Writes rows of text to a new file, each row joined with a one-character separator chosen once at
 * construction. The overloads taking a label and a sequence put the label, and the value when
 * given, before the sequence items.
 */
using MeldeTia.Text;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

public class CsvWriter : IDisposable
{
	readonly StreamWriter _output;

	public readonly string Separator;
	public char SeparatorChar => Separator[0];

	static string GetSeparatorText(CSVSeparatorType sep)
	{
		switch (sep)
		{
			case CSVSeparatorType.Comma:
				return ",";
			case CSVSeparatorType.Semicolon:
				return ";";
		}
		// Auto and any other value fall back to the culture's list separator, used only if it is
		// exactly one character; a null or longer separator gives a comma.
		var cs = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
		if (cs?.Length != 1) return ",";
		return cs;
	}

	public CsvWriter(string file, CSVSeparatorType separatorType = CSVSeparatorType.Auto)
	{
		Separator = GetSeparatorText(separatorType);
		_output = new StreamWriter(file);
	}

	public void Dispose()
	{
		_output.Dispose();
	}

	public void WriteRow(params string[] values)
	{
		_output.WriteLine(string.Join(Separator, values));
	}

	public void WriteRow(string label, string value, IEnumerable<string> values)
	{
		WriteRow(new[] { label, value }.WhereNotNull().Concat(values.EnsureNotNull()).ToArray());
	}

	public void WriteRow(string label, IEnumerable<string> values)
	{
		WriteRow(new[] { label }.WhereNotNull().Concat(values.EnsureNotNull()).ToArray());
	}
}
