/*
 * Reads ELF symbol tables and DWARF debug sections and combines them into symbol tables, frame
 * data and lookups. Five debug sections are opened lazily at construction and shared by the
 * readers: GetAbbrevTable caches abbreviation tables per offset, ReadCompilationUnits rewinds the
 * shared info stream, and LockSections holds all five at once. BuildSymbolTable takes filtered ELF
 * symbols, derives per-section load addresses, parses and relocates frames, optionally builds a
 * sorted FDE index, and hands all of it with a range provider to ElfSymbolTable. SymbolLookup
 * indexes that table by address and by name, and the static ReadSymbols decodes raw symbol
 * records.
 */
using System.Linq;
using System.Text;
using System.Drawing;
using System.Windows.Controls;
using System.Collections.Generic;
using System;
using MeldeTia.Tools;
using System.Collections;
using System.IO;


using System.Diagnostics.CodeAnalysis;

public class DwarfElfFile : ElfReader
{

	public readonly LazySection DebugInfo;

	public readonly LazySection DebugAbbrev;

	public readonly LazySection DebugStr;

	public readonly LazySection DebugLine;

	public readonly LazySection DebugLineStr;

	/// <summary>
	/// The five sections opened in the constructor, kept together so Dispose and LockSections can
	/// act on all of them.
	/// </summary>
	readonly LazySection[] _MappedSections;

	public const string DebugInfoSectionName = ".debug_info";
	public const string DebugRangesSectionName = ".debug_ranges";
	public const string DebugRngListsSectionName = ".debug_rnglists";
	public const string DebugFrameSectionName = ".debug_frame";
	public const string DebugLocSectionName = ".debug_loc";
	public const string DebugLocListsSectionName = ".debug_loclists";

	public static List<ElfSymbol> ReadSymbols(byte[] symbolRecords, byte[] rawSymbolNames, IPacketHeader header, SymbolFilter parameters)
	{
		List<ElfSymbol> ret = new List<ElfSymbol>();
		if (symbolRecords == null || rawSymbolNames == null)
			return ret;
		// Thumb-bit stripping further down applies only when the header flags equal 40.
		bool isARM = header.Flags == 40;
		// Header.IsValid picks the Elf64Symbol or Elf32Symbol record layout, and the serializer's
		// Position is then taken as the byte size of one record.
		var rc = CreateSerializer(header.IsValid ? typeof(Elf64Symbol) : typeof(Elf32Symbol), header.IsFinal);
		int symbolRecordSize = rc.Position;
		// Integer division, so trailing bytes that do not fill a whole record are ignored.
		int symbolCount = symbolRecords.Length / symbolRecordSize;
		ret.Capacity = symbolCount;
		string dollarName = "$";
		for (int i = 0; i < symbolCount; i++)
		{
			IRegisterBlock rec = (IRegisterBlock)rc.ReadValue(symbolRecords, i * symbolRecordSize);
			if (rec.Base == 0 && parameters.SkipZeroValuedSymbols)
				continue;

			string name = null;
			// A name runs from offset rec.Id to the next zero byte or to the end of the table,
			// e.g. Id 5 with a zero at index 9 gives four bytes; an Id of 0 or one past the table
			// leaves the name null.
			if (rec.Id != 0 && rec.Id < rawSymbolNames.Length)
			{

				int lastIdx = 0;
				for (lastIdx = (int)rec.Id; lastIdx < rawSymbolNames.Length; lastIdx++)
					if (rawSymbolNames[lastIdx] == 0)
						break;

				name = Encoding.ASCII.GetString(rawSymbolNames, (int)rec.Id, lastIdx - (int)rec.Id);
			}

			if (string.IsNullOrEmpty(name) && !parameters.AllowNullSymbolNames)
				continue;

			if (name == null || parameters.AllowDollarSymbols || name[0] != dollarName[0])
			{
				// The low four bits of the flags give the symbol type and the next four bits the
				// binding.
				ElfSymbolType type = (ElfSymbolType)(rec.Flags & 15);
				// On ARM, non-Object symbols get their low address bit cleared, for example
				// 0x8001 becomes 0x8000.
				if (isARM && parameters.StripThumbBit && type != ElfSymbolType.Object)
					rec.Base = StripLowBit(rec.Base);

				ret.Add(new ElfSymbol
				{
					ValueAddress = rec.Base,
					Name = name,
					Size = rec.Limit,
					Type = type,
					Binding = (ErrorSeverity)((rec.Flags >> 4) & 15),
					RecordIndex = i,
					SectionIndex = rec.Length,
				});
			}
		}
		// Zero-size symbols named X_start, X_end or X_size are grouped by the prefix X and turned
		// into one Object symbol, e.g. heap_start at 0x1000 and heap_end at 0x1800 yield heap with
		// size 0x800.
		if (parameters.IncludeLocations)
		{
			var map = new Dictionary<string, RangeBounds>();
			var emptyRanges = new HashSet<ulong>();
			foreach (var sym in ret)
			{
				if (sym.Name == null)
					continue;
				// Any named symbol with a nonzero size records its address here, and a group whose
				// start address is in this set is dropped below.
				if (sym.Size != 0)
					emptyRanges.Add(sym.ValueAddress);
				else if (sym.Name.EndsWith("_start"))
					map.GetOrInsertNew(sym.Name.Substring(0, sym.Name.Length - 6)).Start = sym.ValueAddress;
				else if (sym.Name.EndsWith("_end"))
					map.GetOrInsertNew(sym.Name.Substring(0, sym.Name.Length - 4)).End = sym.ValueAddress;
				else if (sym.Name.EndsWith("_size"))
					map.GetOrInsertNew(sym.Name.Substring(0, sym.Name.Length - 5)).Size = sym.ValueAddress;
			}
			foreach (var loc in map)
			{
				if (loc.Value.Start == null)
					continue;
				if (loc.Value.End == null && loc.Value.Size == null)
					continue;
				if (emptyRanges.Contains(loc.Value.Start.Value))
					continue;
				ulong size;
				// An end symbol takes precedence over a size symbol when a group has both.
				if (loc.Value.End != null)
					size = loc.Value.End.Value - loc.Value.Start.Value;
				else
					size = loc.Value.Size.Value;
				ret.Add(new ElfSymbol
				{
					Name = loc.Key,
					ValueAddress = loc.Value.Start.Value,
					Size = size,
					Type = ElfSymbolType.Object,
				});
			}
		}
		return ret;
	}

	private readonly Dictionary<ulong, AbbrevTable> _AbbreviationTables = new Dictionary<ulong, AbbrevTable>();

	public DwarfElfFile(Stream stream, ReadOptions options = null, bool disposeStream = true, ElfSectionFilter[] additionalSections = null, string fileName = null, bool addSectionSearchLogs = false) : base(stream, options, disposeStream, additionalSections, fileName, addSectionSearchLogs)
	{
		// The third argument is true only for .debug_str; DebugInfo is the only one of these
		// sections opened under a name constant shared with other code.
		DebugInfo = new LazySection(this, DebugInfoSectionName, false);
		DebugAbbrev = new LazySection(this, ".debug_abbrev", false);
		DebugStr = new LazySection(this, ".debug_str", true);
		DebugLine = new LazySection(this, ".debug_line", false);
		DebugLineStr = new LazySection(this, ".debug_line_str", false);

		_MappedSections = new LazySection[] { DebugInfo, DebugAbbrev, DebugStr, DebugLine, DebugLineStr };
	}

	public DwarfElfFile(string fileName, ReadOptions options = null, ElfSectionFilter[] additionalSections = null, bool addSectionSearchLogs = false) : this(File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), options, true, additionalSections, fileName, addSectionSearchLogs)
	{
	}

	public RangeTuple[] ReadRangeTuples(out ElfSection section, out int tupleSize)
	{
		// Tuples are cut from .debug_ranges at a fixed size chosen by Header.IsValid, so a
		// trailing partial tuple is ignored, and null is returned when the section yields no
		// bytes.
		tupleSize = RangeTuple.GetTupleSize(Header.IsValid);
		section = FindSectionByName(DebugRangesSectionName);
		var rawBytes = ReadSection(section, true);
		if (rawBytes == null)
			return null;

		var rawItems = new RangeTuple[rawBytes.Length / tupleSize];
		for (int i = 0; i < rawItems.Length; i++)
			rawItems[i] = new RangeTuple(rawBytes, i, tupleSize);
		return rawItems;
	}

	public AbbrevTable GetAbbrevTable(ulong offset)
	{
		AbbrevTable ret;
		// Tables are cached by their offset into .debug_abbrev, so compilation units that share an
		// offset share one AbbrevTable instance.
		if (_AbbreviationTables.TryGetValue(offset, out ret))
			return ret;
		ret = AbbrevTable.Read(DebugAbbrev.GetStream(true), offset);
		_AbbreviationTables[offset] = ret;
		return ret;
	}

	public CompilationUnit[] ReadCompilationUnits()
	{
		var infoStream = DebugInfo.GetStream(true);
		// The info stream is shared with other readers of the lazy section, so it is rewound
		// before reading every unit from the start.
		infoStream.Position = 0;
		return CompilationUnit.ReadAllUnits(infoStream, IsBigEndian);
	}

	public SymbolLookup CreateSymbolLookup()
	{
		return new SymbolLookup(this);
	}

	public override void Dispose()
	{
		// The mapped sections are disposed before the base reader.
		DisposeHelper.DisposeEach(_MappedSections);
		base.Dispose();
	}

	public IDisposable LockSections()
	{
		// Begins a hold on each mapped section and returns the holds wrapped in a single
		// SectionLock.
		return new SectionLock(_MappedSections.ArraySelect(m => m.BeginHold()));
	}

	public FrameSet ParseFrames(ViewFlags flags, IErrorHandler log = null)
	{
		using (var context = new FrameSet.DwarfContext(this, flags, log))
			return context.Parse();
	}

	public ElfSymbolTable BuildSymbolTable(AccessLevel access, ViewFlags flags, SymbolFilter filter, DwarfSymbolLocator locator = null, IErrorHandler log = null)
	{
		ElfSymbol[] symbols = GetSymbols(filter, false).ToArray();
		// When non-null, rvas holds one load base address per section, in the same order as
		// Sections, and the wrapped sections and parsed frames are both moved to those bases.
		ulong[] rvas = AdjustSymbolAddresses(symbols);
		SectionWrapper[] sect = Sections.ArraySelect(s => new SectionWrapper(s));
		if (rvas != null)
		{
			for (int i = 0; i < sect.Length; i++)
				sect[i].LoadBaseAddress = rvas[i];
		}

		FdeEntry[] fdeIndex = null;
		FrameSet frames = ParseFrames(flags, log);
		if (rvas != null)
			ElfSymbolTable.RelocateFrames(frames, sect);

		// The FDE index is built only with the Modified flag, a locator and at least one frame
		// table, and it uses the address size from the first table's header.
		if ((flags & ViewFlags.Modified) != 0 && locator != null && !frames.Tables.IsNullOrEmpty())
		{
			if (log != null)
				log.Log("Computing FDE index...");
			fdeIndex = BuildFdeIndex(locator, frames.Tables[0].Header.AddressSize);
		}

		if (log != null)
			log.Log("Matching ELF/DWARF symbols...");
		var ret = new ElfSymbolTable(frames, symbols, access, Header.Flags, sect, null, fdeIndex, null, new DwarfRangeProvider(this), false);
		if (log != null)
			log.Log(string.Format("Built {0} combined symbols", ret.Symbols.Length));
		return ret;
	}

	private FdeEntry[] BuildFdeIndex(DwarfSymbolLocator locator, int addressSize)
	{
		try
		{
			// A missing .debug_frame section gives null rather than an empty index.
			var stream = GetSectionStream(DebugFrameSectionName, false);
			if (stream == null)
				return null;

			var table = new UnwindTable(locator, stream, addressSize, IsBigEndian);
			var entries = new List<FdeEntry>();
			while (!table.IsAtEnd)
			{
				try
				{
					UnwindTable.UnwindEntry entry = table.ReadEntry(false);
					if (entry == null)
						break;
					var fde = entry as UnwindTable.FrameDescriptionEntry;
					// FDEs whose initial location is 0 are left out of the index.
					if (fde != null && fde.InitialLocation != 0)
						entries.Add(new FdeEntry(fde.InitialLocation, fde.StartOffset));
				}
				catch
				{
					// A failure on one entry ends the scan and keeps what was read so far, while a
					// failure outside the loop is reported to the locator and yields null.
					break;
				}
			}
			// Sorting by address lets callers search the index by address.
			entries.Sort((a, b) => a.Address.CompareTo(b.Address));
			return entries.ToArray();
		}
		catch (Exception ex)
		{
			locator.OnErrorOccurred(ex, "Failed to compute FDE index");
			return null;
		}
	}

	public IAddressTableReader CreateAddressReader()
	{
		return new UnsupportedAddressTable(this);
	}

	private class RangeBounds
	{
		public ulong? Start;
		public ulong? End;
		public ulong? Size;
	}

	public class SymbolLookup
	{
		readonly Dictionary<ulong, FunctionSymbol> _SymbolsBasedOnAddress = new Dictionary<ulong, FunctionSymbol>();
		readonly Dictionary<string, FunctionSymbol> _SymbolsBasedOnName = new Dictionary<string, FunctionSymbol>();

		public SymbolLookup(DwarfElfFile reader)
		{
			// Entries are built from an Expanded table with default access and filter; on
			// duplicate addresses or names the later symbol replaces the earlier one.
			foreach (ElfSymbolTable.CombinedSymbol sym in reader.BuildSymbolTable(AccessLevel.Default, ViewFlags.Expanded, SymbolFilter.Default, null, null).Symbols)
			{
				ulong address = sym.Address;
				// Addresses 0 and ulong.MaxValue are never indexed, so such symbols can be found
				// only by name.
				if (address != 0 && address != ulong.MaxValue)
					_SymbolsBasedOnAddress[address] = sym.Function;
				var name = sym.Symbol.DemangledName.Name;
				if (name != null)
					_SymbolsBasedOnName[name] = sym.Function;
			}
		}

		public bool TryGetSymbol(ElfSymbol symbol, out FunctionSymbol desc, bool thumbSymbol = false)
		{
			ulong address = symbol.ValueAddress;
			// For Thumb symbols the low address bit is cleared first, e.g. 0x8001 is looked up as
			// 0x8000.
			if (thumbSymbol)
				address = ElfReader.StripLowBit(address);

			// An entry that is not ReadyForUse does not count as a hit, so lookup then falls back
			// to the name.
			if (_SymbolsBasedOnAddress.TryGetValue(address, out desc) && desc.ReadyForUse)
				return true;

			if (_SymbolsBasedOnName.TryGetValue(symbol.Name, out desc) && desc.ReadyForUse)
				return true;

			return false;
		}
	}

	private class DwarfRangeProvider : ISequenceSource
	{
		private DwarfElfFile _File;
		private ISequenceProvider _RangesReader;
		private ISequenceProvider _RngListsReader;

		public DwarfRangeProvider(DwarfElfFile file)
		{
			_File = file;
			var stream = file.GetSectionStream(DebugRangesSectionName, false);
			if (stream != null)
				_RangesReader = new DebugRangesReader(stream);
			stream = file.GetSectionStream(DebugRngListsSectionName, false);
			if (stream != null)
				_RngListsReader = new RangeListsReader(stream, _File.CreateAddressReader());
		}

		public IEnumerable<RangeTuple> GetSequence(SymbolTable table, ulong offset)
		{
			// DWARF version 5 and later units read .debug_rnglists, and older ones read
			// .debug_ranges; when the chosen section is absent the sequence is empty.
			ISequenceProvider provider = table.Header.Version >= 5 ? _RngListsReader : _RangesReader;
			if (provider != null)
				return provider.GetSequence(table.Header, (long)offset);
			return new RangeTuple[0];
		}
	}

	private class UnsupportedAddressTable : IAddressTableReader
	{
		public UnsupportedAddressTable(DwarfElfFile file)
		{
		}

		public ulong ReadAddress(ulong index, byte addressSize)
		{
			// Every call throws, so any range-list read that needs an indexed address raises
			// NotImplementedException.
			throw new NotImplementedException("Reading .debug_addr sections is not implemented");
		}
	}
}
