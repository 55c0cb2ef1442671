using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace VisualGDBExtensibility
{
	public struct RawSourceFilePath
	{
		public readonly string Path;

		public RawSourceFilePath(string path)
		{
			Path = path;
		}

		public bool IsValid => !string.IsNullOrEmpty(Path);

		public override string ToString()
		{
			return Path;
		}
	}

	public struct RawSourceLocation
	{
		public readonly RawSourceFilePath File;
		public readonly int OneBasedLine;

		public RawSourceLocation(RawSourceFilePath file, int oneBasedLine)
		{
			File = file;
			OneBasedLine = oneBasedLine;
		}

		public bool IsValid => File.IsValid && OneBasedLine > 0;
	}

	public struct FileAndOneBasedLine
	{
		public readonly string File;
		public readonly int Line;

		public FileAndOneBasedLine(string file, int line)
		{
			File = file;
			Line = line;
		}

		public bool IsValid => File != null && Line > 0;
	}

	/// <summary>
	/// Symbol, line and frame lookups through gdb. Line tables are read once per file with
	/// -symbol-list-lines.
	/// </summary>
	public class GdbSymbolReader : GdbCommandRunner
	{
		readonly Dictionary<string, KeyValuePair<ulong, int>[]> _LineTables = new Dictionary<string, KeyValuePair<ulong, int>[]>();

		internal GdbSymbolReader(Process gdb, SessionLog log)
			: base(gdb, log)
		{
		}

		KeyValuePair<ulong, int>[] GetLineTable(string file)
		{
			lock (_LineTables)
			{
				if (_LineTables.TryGetValue(file, out var table))
					return table;
			}
			List<KeyValuePair<ulong, int>> entries = new List<KeyValuePair<ulong, int>>();
			if (TryRunCommand("-symbol-list-lines " + Quote(file), out MIRecord result))
			{
				foreach (MIValue.Tuple entry in result.Results.GetList("lines")?.Items ?? new List<MIValue>())
				{
					ulong? pc = entry.GetULong("pc");
					int line = entry.GetInt("line", 0);
					if (pc.HasValue && line > 0)
						entries.Add(new KeyValuePair<ulong, int>(pc.Value, line));
				}
			}
			entries.Sort((a, b) => a.Key.CompareTo(b.Key));
			lock (_LineTables)
				_LineTables[file] = entries.ToArray();
			return entries.ToArray();
		}

		/// <summary>
		/// The first address of a line and the address where the code of that line ends.
		/// </summary>
		public bool TryGetAddressRange(string file, int oneBasedLine, out ulong start, out ulong end)
		{
			start = end = 0;
			var table = GetLineTable(file);
			for (int i = 0; i < table.Length; i++)
			{
				if (table[i].Value != oneBasedLine)
					continue;
				start = table[i].Key;
				end = start;
				for (int j = i + 1; j < table.Length; j++)
				{
					if (table[j].Key > start)
					{
						end = table[j].Key;
						break;
					}
				}
				return true;
			}
			return false;
		}

		public bool TryGetLineBounds(string file, int oneBasedLine, out ulong start, out ulong end)
		{
			return TryGetAddressRange(file, oneBasedLine, out start, out end);
		}

		public FileAndOneBasedLine GetFileAndLine(ulong address)
		{
			if (!TryRunCommand(string.Format("-data-disassemble -s 0x{0:x} -e 0x{1:x} -- 4", address, address + 1), out MIRecord result))
				return default(FileAndOneBasedLine);
			foreach (MIValue item in result.Results.GetList("asm_insns")?.Items ?? new List<MIValue>())
			{
				if (item is MIValue.Tuple line && line.GetString("line") != null)
					return new FileAndOneBasedLine(line.GetString("fullname") ?? line.GetString("file"), line.GetInt("line", 0));
			}
			return default(FileAndOneBasedLine);
		}

		public FileAndOneBasedLine SourceLocationByAddressIfAvailable(ulong address)
		{
			return GetFileAndLine(address);
		}

		static readonly Regex SymbolRegex = new Regex(@"^(\S+)(?: \+ (\d+))? in section");

		/// <summary>
		/// The symbol that holds an address and the offset of the address in it, or null.
		/// </summary>
		public string GetSymbolAtAddress(ulong address, out ulong offset)
		{
			offset = 0;
			string text;
			try
			{
				text = RunConsoleCommand(string.Format("info symbol 0x{0:x}", address));
			}
			catch (GdbException)
			{
				return null;
			}
			Match match = SymbolRegex.Match(text ?? "");
			if (!match.Success)
				return null;
			if (match.Groups[2].Success)
				offset = ulong.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
			return match.Groups[1].Value;
		}

		public string SymbolLookupIfAvailable(ulong address, out ulong offset)
		{
			return GetSymbolAtAddress(address, out offset);
		}

		public FileAndOneBasedLine[] FindTypeDefinitions(string typeName)
		{
			string name = typeName.Trim();
			foreach (string prefix in new[] { "struct ", "union ", "enum ", "class " })
				if (name.StartsWith(prefix))
					name = name.Substring(prefix.Length);
			if (!TryRunCommand("-symbol-info-types --name " + Quote("^" + Regex.Escape(name) + "$"), out MIRecord result))
				return null;
			List<FileAndOneBasedLine> definitions = new List<FileAndOneBasedLine>();
			foreach (MIValue.Tuple file in result.Results.GetList("symbols.debug")?.Items ?? new List<MIValue>())
			{
				foreach (MIValue.Tuple symbol in file.GetList("symbols")?.Items ?? new List<MIValue>())
				{
					int line = symbol.GetInt("line", 0);
					if (line > 0)
						definitions.Add(new FileAndOneBasedLine(file.GetString("fullname") ?? file.GetString("filename"), line));
				}
			}
			return definitions.ToArray();
		}

		/// <summary>
		/// The stack memory of a frame: its stack pointer, the canonical frame address above it and
		/// the depth of the stack.
		/// </summary>
		public FrameBounds GetFrameBounds(int thread, int level, bool includeArguments, IRequestTag tag)
		{
			using (AdaptTag(tag))
			{
				if (!TryEvaluate("$sp", thread, level, out ulong sp))
					return null;
				ulong cfa = 0;
				Match match = Regex.Match(RunConsoleCommand("info frame", thread, level), @"frame at (0x[0-9a-fA-F]+)");
				if (match.Success)
					MIValue.TryParseULong(match.Groups[1].Value, out cfa);
				int depth = 0;
				if (TryRunCommand("-stack-info-depth" + FormatContext(thread, -1), out MIRecord result))
					depth = result.Results.GetInt("depth", 0);
				return new FrameBounds(sp, cfa, depth);
			}
		}

		internal bool TryEvaluate(string expression, int thread, int frame, out ulong value)
		{
			value = 0;
			if (!TryRunCommand("-data-evaluate-expression" + FormatContext(thread, frame) + " " + Quote(expression), out MIRecord result))
				return false;
			return MIValue.TryParseULong(result.Results.GetString("value"), out value);
		}

		public class FrameBounds
		{
			readonly ulong _Start;
			readonly ulong _End;
			readonly int _Depth;

			public FrameBounds(ulong start, ulong end, int depth)
			{
				_Start = start;
				_End = end;
				_Depth = depth;
			}

			public ulong GetStart() => _Start;
			public ulong GetEnd() => _End;
			public int GetDepth() => _Depth;
		}
	}
}
