using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// The symbols of an ELF file joined with its debug info: each ELF symbol with the debug info
/// entry at its address, sorted by address, and the units' symbol tables with an index of the
/// units by source file. It can be saved to a cache file and loaded from it.
/// </summary>
public class ElfSymbolTable
{
	const int FormatVersion = 1;

	public readonly CombinedSymbol[] Symbols;
	public readonly DwarfInfo Dwarf;
	public readonly AccessLevel Access;
	public readonly ushort Machine;
	public readonly bool LoadedFromCache;
	readonly ElfSymbol[] _ElfSymbols;
	readonly SectionWrapper[] _Sections;
	readonly FdeEntry[] _FdeIndex;
	readonly ISequenceSource _Ranges;

	/// <summary>
	/// types and resolver default to the ones that the frames share.
	/// </summary>
	public ElfSymbolTable(FrameSet frames, ElfSymbol[] symbols, AccessLevel access, ushort machine, SectionWrapper[] sections, TypeTable types, FdeEntry[] fdeIndex, SourcePathResolver resolver, ISequenceSource ranges, bool loadedFromCache)
	{
		_ElfSymbols = symbols ?? new ElfSymbol[0];
		Access = access;
		Machine = machine;
		_Sections = sections;
		_FdeIndex = fdeIndex;
		_Ranges = ranges;
		LoadedFromCache = loadedFromCache;
		Dwarf = new DwarfInfo(frames?.Tables ?? new SymbolTable[0], types ?? frames?.Types, resolver ?? frames?.SourceResolver);

		var entriesByAddress = new Dictionary<ulong, EntryHandle>();
		foreach (var unit in Dwarf.Units)
			unit.IndexAddresses(entriesByAddress);

		var combined = new List<CombinedSymbol>();
		foreach (var symbol in _ElfSymbols)
		{
			if (symbol.ValueAddress == 0 || string.IsNullOrEmpty(symbol.Name))
				continue;
			EntryHandle location;
			entriesByAddress.TryGetValue(symbol.ValueAddress, out location);
			combined.Add(new CombinedSymbol(symbol, location));
		}
		combined.Sort((a, b) => a.Address.CompareTo(b.Address));
		Symbols = combined.ToArray();
	}

	/// <summary>
	/// The symbol whose code or data holds address: the last one starting at or below it that it
	/// lies within (a symbol without a size covers its start address only).
	/// </summary>
	public CombinedSymbol FindSymbol(ulong address)
	{
		int lo = 0, hi = Symbols.Length - 1, found = -1;
		while (lo <= hi)
		{
			int mid = (lo + hi) / 2;
			if (Symbols[mid].Address <= address)
			{
				found = mid;
				lo = mid + 1;
			}
			else
				hi = mid - 1;
		}
		for (int i = found; i >= 0 && Symbols[i].Address <= address; i--)
		{
			ulong size = Math.Max(Symbols[i].Size, 1UL);
			if (address - Symbols[i].Address < size)
				return Symbols[i];
			if (i < found && Symbols[i].Address != Symbols[found].Address)
				break;
		}
		return default(CombinedSymbol);
	}

	public bool TryGetSections(out SectionWrapper[] sections)
	{
		sections = _Sections;
		return sections != null && sections.Length > 0;
	}

	/// <summary>
	/// Moves the addresses of the units' entries by the difference between where their section
	/// was loaded and where it was linked.
	/// </summary>
	public static void RelocateFrames(FrameSet frames, SectionWrapper[] sections)
	{
		if (frames?.Tables == null || sections == null)
			return;
		foreach (var table in frames.Tables)
		{
			for (int i = 0; i < table.EntryCount; i++)
			{
				ulong address = table.GetEntryAddress(i);
				if (address == 0 || address == SymbolTable.InvalidAddress)
					continue;
				foreach (var section in sections)
					if (section.Delta != 0 && section.Contains(address))
					{
						table.SetEntryAddress(i, address + section.Delta);
						break;
					}
			}
		}
	}

	/// <summary>
	/// Writes the table for Load. Units with compiled line info cannot be saved, and throw.
	/// </summary>
	public void Save(Stream stream, ViewFlags view, long timestamp)
	{
		var writer = new BinaryWriter(stream);
		writer.Write(FormatVersion);
		writer.Write(timestamp);
		writer.Write((int)view);
		writer.Write((int)Access);
		writer.Write(Machine);
		writer.Write(_Sections?.Length ?? 0);
		foreach (var section in _Sections ?? new SectionWrapper[0])
		{
			writer.Write(section.Name ?? "");
			writer.Write(section.Address);
			writer.Write(section.Size);
			writer.Write(section.LoadBaseAddress);
		}
		writer.Write(_ElfSymbols.Length);
		foreach (var symbol in _ElfSymbols)
		{
			writer.Write(symbol.Name ?? "");
			writer.Write(symbol.ValueAddress);
			writer.Write(symbol.Size);
			writer.Write((int)symbol.Type);
			writer.Write((int)symbol.Binding);
			writer.Write(symbol.RecordIndex);
			writer.Write(symbol.SectionIndex);
		}
		var files = Dwarf.Resolver?.GetAll() ?? new KeyValuePair<uint, string>[0];
		writer.Write(files.Length);
		foreach (var file in files)
		{
			writer.Write(file.Key);
			writer.Write(file.Value ?? "");
		}
		writer.Write(Dwarf.Units.Length);
		foreach (var unit in Dwarf.Units)
			unit.Serialize(writer);
		writer.Flush();
	}

	/// <summary>
	/// Reads a table that Save wrote for the same timestamp and view; anything else throws, so that
	/// the caller builds the table again. filters give the sections' load addresses now.
	/// </summary>
	public static ElfSymbolTable Load(Stream stream, long timestamp, AccessLevel access, ViewFlags view, ElfSectionFilter[] filters)
	{
		var reader = new BinaryReader(stream);
		if (reader.ReadInt32() != FormatVersion)
			throw new Exception("Mismatching symbol cache format");
		if (reader.ReadInt64() != timestamp)
			throw new Exception("The symbol cache is out of date");
		if (reader.ReadInt32() != (int)view || reader.ReadInt32() != (int)access)
			throw new Exception("The symbol cache was made with other settings");
		ushort machine = reader.ReadUInt16();
		var sections = new SectionWrapper[reader.ReadInt32()];
		for (int i = 0; i < sections.Length; i++)
			sections[i] = new SectionWrapper(reader.ReadString(), reader.ReadUInt64(), reader.ReadUInt64(), reader.ReadUInt64());
		var symbols = new ElfSymbol[reader.ReadInt32()];
		for (int i = 0; i < symbols.Length; i++)
			symbols[i] = new ElfSymbol
			{
				Name = reader.ReadString(),
				ValueAddress = reader.ReadUInt64(),
				Size = reader.ReadUInt64(),
				Type = (ElfSymbolType)reader.ReadInt32(),
				Binding = (ErrorSeverity)reader.ReadInt32(),
				RecordIndex = reader.ReadInt32(),
				SectionIndex = reader.ReadInt32(),
			};
		var resolver = new SourcePathResolver();
		int fileCount = reader.ReadInt32();
		for (int i = 0; i < fileCount; i++)
			resolver.Register((int)reader.ReadUInt32(), reader.ReadString());
		var units = new SymbolTable[reader.ReadInt32()];
		for (int i = 0; i < units.Length; i++)
			units[i] = SymbolTable.Deserialize(reader, resolver, null);

		var frames = new FrameSet(units, resolver, null);
		if (filters != null)
		{
			// Sections loaded elsewhere than when the cache was made move their symbols along.
			foreach (var section in sections)
				foreach (var filter in filters)
					if (filter.Name == section.Name)
						section.LoadBaseAddress = filter.Address;
			RelocateFrames(frames, sections);
		}
		return new ElfSymbolTable(frames, symbols, access, machine, sections, null, null, resolver, null, true);
	}

	/// <summary>
	/// One ELF symbol and the debug info entry at its address, if there is one.
	/// </summary>
	public struct CombinedSymbol
	{
		public readonly ulong Address;
		public readonly ulong Size;
		public readonly SymbolInfo Symbol;
		public readonly EntryHandle Location;
		public readonly FunctionSymbol Function;
		public readonly bool IsFound;

		internal CombinedSymbol(ElfSymbol symbol, EntryHandle location)
		{
			Address = symbol.ValueAddress;
			Size = symbol.Size;
			Location = location;
			IsFound = true;
			string debugName = null;
			Function = null;
			if (location.IsValid)
			{
				var entry = location.Entry;
				debugName = entry.ShortName;
				if (entry.IsGlobal)
					Function = new FunctionSymbol(entry.ShortName ?? symbol.Name, entry.File.IsValid ? location.Table.ResolveFilePath(entry.File) : null, entry.Line, symbol.ValueAddress, symbol.Size);
			}
			Symbol = new SymbolInfo(symbol, debugName);
		}

		public override string ToString() => IsFound ? string.Format("{0} @0x{1:x}", Symbol.DemangledName.Name ?? Symbol.Elf.Name, Address) : "(not found)";
	}

	/// <summary>
	/// An ELF symbol with its readable name: the name that the debug info gives, or the ELF name
	/// when that is not a mangled one.
	/// </summary>
	public class SymbolInfo
	{
		public readonly ElfSymbol Elf;
		public readonly SymbolName DemangledName;

		public SymbolInfo(ElfSymbol elf, string debugName)
		{
			Elf = elf;
			string name = debugName ?? (elf.Name != null && !elf.Name.StartsWith("_Z") ? elf.Name : null);
			DemangledName = new SymbolName(name, elf.Name);
		}
	}

	public struct SymbolName
	{
		public readonly string Name;
		public readonly string LinkageName;

		public SymbolName(string name, string linkageName)
		{
			Name = name;
			LinkageName = linkageName;
		}

		public override string ToString() => Name ?? LinkageName;
	}

	/// <summary>
	/// An address inside a symbol, with the source line found for it.
	/// </summary>
	public struct SymbolMatch
	{
		public readonly CombinedSymbol Symbol;
		public readonly ulong Offset;
		public readonly int Line;

		public SymbolMatch(CombinedSymbol symbol, ulong offset, int line)
		{
			Symbol = symbol;
			Offset = offset;
			Line = line;
		}

		public override string ToString() => string.Format("{0}+0x{1:x} (line {2})", Symbol, Offset, Line);
	}

	/// <summary>
	/// The units' symbol tables, with the files, types and the index of the units by file that
	/// they share.
	/// </summary>
	public class DwarfInfo
	{
		public readonly SymbolTable[] Units;
		public readonly TypeTable Types;
		public readonly SourcePathResolver Resolver;
		public readonly UnitFileIndex FileIndex;

		public DwarfInfo(SymbolTable[] units, TypeTable types, SourcePathResolver resolver)
		{
			Units = units;
			Types = types;
			Resolver = resolver;
			FileIndex = new UnitFileIndex(units);
		}
	}

	/// <summary>
	/// For each source file (in SourcePathResolver.Normalize form), the indexes of the units whose
	/// symbols are declared in it.
	/// </summary>
	public class UnitFileIndex
	{
		readonly Dictionary<string, List<int>> _Units = new Dictionary<string, List<int>>();

		public UnitFileIndex(SymbolTable[] units)
		{
			for (int u = 0; u < units.Length; u++)
			{
				var seen = new HashSet<uint>();
				foreach (var entry in units[u].Entries)
				{
					if (!entry.File.IsValid || !seen.Add(entry.File.Index))
						continue;
					string path = SourcePathResolver.Normalize(units[u].ResolveFilePath(entry.File));
					if (path == null)
						continue;
					List<int> list;
					if (!_Units.TryGetValue(path, out list))
						_Units[path] = list = new List<int>();
					list.Add(u);
				}
			}
		}

		public IEnumerable<int> FindUnits(string fileName)
		{
			List<int> list;
			string path = SourcePathResolver.Normalize(fileName);
			if (path != null && _Units.TryGetValue(path, out list))
				return list;
			return null;
		}
	}
}
