using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// A value of a GDB/MI output record: a c-string constant, a tuple of named results or a list.
	/// </summary>
	public abstract class MIValue
	{
		public class Const : MIValue
		{
			public readonly string Value;

			public Const(string value)
			{
				Value = value;
			}

			public override string ToString()
			{
				return Value;
			}
		}

		/// <summary>
		/// Named results; a dotted path ("frame.addr") walks nested tuples.
		/// </summary>
		public class Tuple : MIValue
		{
			public readonly List<KeyValuePair<string, MIValue>> Items = new List<KeyValuePair<string, MIValue>>();

			public MIValue Find(string path)
			{
				MIValue value = this;
				foreach (string name in path.Split('.'))
				{
					Tuple tuple = value as Tuple;
					if (tuple == null)
						return null;
					value = null;
					foreach (var item in tuple.Items)
					{
						if (item.Key == name)
						{
							value = item.Value;
							break;
						}
					}
				}
				return value;
			}

			public string GetString(string path)
			{
				return (Find(path) as Const)?.Value;
			}

			public ulong? GetULong(string path)
			{
				ulong value = 0;
				if (GetULong(path, ref value))
					return value;
				return null;
			}

			public bool GetULong(string path, ref ulong value)
			{
				return TryParseULong(GetString(path), out value);
			}

			public int GetInt(string path, int defaultValue)
			{
				ulong value = 0;
				if (GetULong(path, ref value))
					return (int)value;
				return defaultValue;
			}

			public List GetList(string path)
			{
				return Find(path) as List;
			}
		}

		public class List : MIValue
		{
			public readonly List<MIValue> Items = new List<MIValue>();
		}

		/// <summary>
		/// The results that follow the class of a record.
		/// </summary>
		public class ResultList : Tuple
		{
			public Tuple Values => this;
		}

		public static bool TryParseULong(string text, out ulong value)
		{
			value = 0;
			if (string.IsNullOrEmpty(text))
				return false;
			text = text.Trim();
			int end = text.IndexOf(' ');
			if (end > 0)
				text = text.Substring(0, end);
			if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
				return ulong.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
			if (text.StartsWith("-") && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long signed))
			{
				value = (ulong)signed;
				return true;
			}
			return ulong.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
		}
	}

	public enum MIRecordKind
	{
		Result,
		Exec,
		Status,
		Notify,
		Console,
		Target,
		Log,
		Prompt,
		Other,
	}

	/// <summary>
	/// One line of GDB/MI output: [token]^class,results / *class / +class / =class, a ~ @ &amp; stream
	/// record, the (gdb) prompt, or a line of program output.
	/// </summary>
	public class MIRecord
	{
		public MIRecordKind Kind;
		public int? Token;
		public string Class;
		public MIValue.ResultList Results;
		public string Text;

		public int? ExitCode
		{
			get
			{
				string code = Results?.GetString("exit-code");
				if (code == null)
					return Class == "stopped" && Results?.GetString("reason") == "exited-normally" ? 0 : (int?)null;
				// GDB prints the exit code in octal.
				return Convert.ToInt32(code, 8);
			}
		}

		public string ErrorMessage => Class == "error" ? Results?.GetString("msg") : null;

		public static MIRecord Parse(string line)
		{
			if (line == null)
				return null;
			line = line.TrimEnd('\r');
			if (line.Trim() == "(gdb)")
				return new MIRecord { Kind = MIRecordKind.Prompt };

			int pos = 0;
			while (pos < line.Length && char.IsDigit(line[pos]))
				pos++;
			int? token = pos > 0 ? int.Parse(line.Substring(0, pos), CultureInfo.InvariantCulture) : (int?)null;
			if (pos >= line.Length)
				return new MIRecord { Kind = MIRecordKind.Other, Text = line };

			MIRecordKind kind;
			switch (line[pos])
			{
				case '^': kind = MIRecordKind.Result; break;
				case '*': kind = MIRecordKind.Exec; break;
				case '+': kind = MIRecordKind.Status; break;
				case '=': kind = MIRecordKind.Notify; break;
				case '~': kind = MIRecordKind.Console; break;
				case '@': kind = MIRecordKind.Target; break;
				case '&': kind = MIRecordKind.Log; break;
				default: return new MIRecord { Kind = MIRecordKind.Other, Text = line };
			}

			try
			{
				pos++;
				MIRecord record = new MIRecord { Kind = kind, Token = token };
				if (kind == MIRecordKind.Console || kind == MIRecordKind.Target || kind == MIRecordKind.Log)
				{
					record.Text = ParseCString(line, ref pos);
					return record;
				}

				int start = pos;
				while (pos < line.Length && line[pos] != ',')
					pos++;
				record.Class = line.Substring(start, pos - start);
				record.Results = new MIValue.ResultList();
				while (pos < line.Length && line[pos] == ',')
				{
					pos++;
					record.Results.Items.Add(ParseResult(line, ref pos));
				}
				return record;
			}
			catch (FormatException)
			{
				return new MIRecord { Kind = MIRecordKind.Other, Text = line };
			}
		}

		static KeyValuePair<string, MIValue> ParseResult(string line, ref int pos)
		{
			int start = pos;
			while (pos < line.Length && line[pos] != '=')
				pos++;
			if (pos >= line.Length)
				throw new FormatException("Missing '=' in GDB/MI result");
			string name = line.Substring(start, pos - start);
			pos++;
			return new KeyValuePair<string, MIValue>(name, ParseValue(line, ref pos));
		}

		static MIValue ParseValue(string line, ref int pos)
		{
			if (pos >= line.Length)
				throw new FormatException("Unexpected end of GDB/MI value");
			char c = line[pos];
			if (c == '"')
				return new MIValue.Const(ParseCString(line, ref pos));

			if (c == '{')
			{
				pos++;
				MIValue.Tuple tuple = new MIValue.Tuple();
				while (pos < line.Length && line[pos] != '}')
				{
					tuple.Items.Add(ParseResult(line, ref pos));
					if (pos < line.Length && line[pos] == ',')
						pos++;
				}
				pos++;
				return tuple;
			}

			if (c == '[')
			{
				pos++;
				MIValue.List list = new MIValue.List();
				while (pos < line.Length && line[pos] != ']')
				{
					// A list holds either values or name=value results; a result is kept as a
					// one-item tuple so that its name is not lost.
					if (line[pos] == '"' || line[pos] == '{' || line[pos] == '[')
						list.Items.Add(ParseValue(line, ref pos));
					else
					{
						MIValue.Tuple named = new MIValue.Tuple();
						named.Items.Add(ParseResult(line, ref pos));
						list.Items.Add(named.Items[0].Value is MIValue.Tuple inner ? inner : named);
					}
					if (pos < line.Length && line[pos] == ',')
						pos++;
				}
				pos++;
				return list;
			}
			throw new FormatException("Invalid GDB/MI value");
		}

		static string ParseCString(string line, ref int pos)
		{
			if (pos >= line.Length || line[pos] != '"')
				throw new FormatException("Expected a c-string");
			pos++;
			StringBuilder text = new StringBuilder();
			while (pos < line.Length && line[pos] != '"')
			{
				char c = line[pos++];
				if (c != '\\' || pos >= line.Length)
				{
					text.Append(c);
					continue;
				}
				c = line[pos++];
				switch (c)
				{
					case 'n': text.Append('\n'); break;
					case 't': text.Append('\t'); break;
					case 'r': text.Append('\r'); break;
					case 'e': text.Append('\x1b'); break;
					case '0': case '1': case '2': case '3':
					{
						int value = c - '0';
						for (int i = 0; i < 2 && pos < line.Length && line[pos] >= '0' && line[pos] <= '7'; i++)
							value = value * 8 + (line[pos++] - '0');
						text.Append((char)value);
						break;
					}
					default: text.Append(c); break;
				}
			}
			pos++;
			return text.ToString();
		}
	}
}
