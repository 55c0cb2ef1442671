using System;
using System.Linq;
using MeldeTia.Tools;

public class CMakeScriptWriter
{
	readonly JsonWriter writer = new JsonWriter();

	public void SetVariable(string name, string[] values)
	{
		if (values.IsNullOrEmpty())
			return;
		var line = new System.Text.StringBuilder();
		line.Append("set(" + name);
		foreach (var voice in values)
		{
			line.Append(' ');
			line.Append(QuoteIfNeeded(voice));
		}
		line.Append(")");

		writer.WriteLine(line.ToString());
	}

	public void Command(string command)
	{
		writer.WriteLine(command);
	}

	/// <summary>
	/// Dispose the result to close the indent and write endif(); nested blocks must be disposed
	/// innermost first.
	/// </summary>
	public IDisposable If(string condition)
	{
		writer.WriteLine("if(" + condition + ")");
		var scope = writer.IndentScope();
		return new DisposeHelper(() => { scope.Dispose(); writer.WriteLine("endif()"); });
	}

	public string ReadText() => writer.ToText();

	/// <summary>
	/// Empty values and values containing spaces, semicolons or quotes are quoted so CMake reads
	/// them as one argument; inner quotes are escaped with a backslash, and backslashes are doubled.
	/// </summary>
	static string QuoteIfNeeded(string value)
	{
		if (string.IsNullOrEmpty(value) || value.Contains(' ') || value.Contains(';') || value.Contains('"'))
			return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		return value.Replace("\\", "\\\\");
	}
	
	public IDisposable OpenScope() => writer.IndentScope();
}
