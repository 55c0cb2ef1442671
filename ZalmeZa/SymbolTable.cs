/*
 * Builds a compact symbol table from one DWARF compile unit and can write it to a binary stream
 * and read it back. FromCompileUnit walks the unit's DIEs with SymbolBuilder, which turns
 * subprograms, variables and types into EntryNode trees and TypeTable records and links
 * declarations with their specification or abstract-origin references. BuildSymbols then flattens
 * the nodes into SymbolEntry records, and EncodeEntries packs those into fixed-size byte records
 * plus a string table. SymbolTable reads and patches single fields of that byte array at fixed
 * offsets, and LineIndex keeps, per function entry, delta-coded offsets of inlined call sites.
 * DeclarationCollector and InlinedSiteFinder are separate visitors for later walks over the same
 * debug info.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using static DwarfConstants;
using ZalmeZa.ELFParser;
using DebugAttribute = CompilationUnit.DebugEntry.DebugAttribute;
using AddressAttribute = CompilationUnit.DebugEntry.DebugAttribute.AddressAttributeBase;
using StringAttribute = CompilationUnit.DebugEntry.DebugAttribute.StringAttributeBase;
using BlockAttribute = CompilationUnit.DebugEntry.DebugAttribute.BlockAttribute;

public partial class SymbolTable
{
	/// <summary>
	/// Decides the record layout: HasHierarchy adds the child-index pair and HasOffset adds the
	/// DIE-offset field, so every offset computed from m_EntrySize depends on it.
	/// </summary>
	private readonly SymbolFlags m_Flags;
	/// <summary>
	/// Byte size of one packed record, derived from m_Flags in the constructor; record i starts at
	/// i * m_EntrySize in m_Data.
	/// </summary>
	private readonly int m_EntrySize;
	/// <summary>
	/// Number of entries at the top of the hierarchy; in a hierarchical table these are numbered
	/// first, from 0, before any child.
	/// </summary>
	private readonly int m_TopLevelCount;
	/// <summary>
	/// Compiled line information; while it is non-null Serialize refuses to run, and Deserialize
	/// always leaves it null.
	/// </summary>
	public readonly SymbolCompiler.CompiledSymbols Symbols;
	public readonly string Name;
	public readonly SourcePathResolver PathResolver;
	public UnitHeader Header;
	public readonly LineIndex LineTable;
	/// <summary>
	/// Packed records, one per entry, with no header; EntryCount is its length divided by
	/// m_EntrySize, and the setters below change it in place.
	/// </summary>
	private readonly byte[] m_Data;
	/// <summary>
	/// Holds the names; records store integer keys into this table in place of the strings
	/// themselves.
	/// </summary>
	private readonly StringTable m_Strings;

	/// <summary>
	/// Written first by Serialize and checked first by Deserialize; a stream written with any other
	/// value is rejected.
	/// </summary>
	private const int FormatVersion = 3;
	/// <summary>
	/// Marks "no address": an entry without low_pc, one whose address slot holds a ranges value, or
	/// a unit with no line program.
	/// </summary>
	public const ulong InvalidAddress = ulong.MaxValue;

	public IRequestHandler Context { get; private set; }

	public bool IsHierarchical
	{
		get { return (m_Flags & SymbolFlags.HasHierarchy) != 0; }
	}

	/// <summary>
	/// Field order here must match Deserialize exactly: version, name, a zero count, flags,
	/// top-level count, unit header, then four length-prefixed blocks (records, strings, line
	/// table, deltas).
	/// </summary>
	internal void Serialize(BinaryWriter writer)
	{
		if (Symbols != null)
			throw new NotImplementedException("Serialization of symbol lists with line info is not implemented");

		writer.Write(FormatVersion);
		writer.Write(Name);
		// Zero stands for "no source lines"; Deserialize throws on any other value.
		writer.Write(0);
		writer.Write((int)m_Flags);
		writer.Write(m_TopLevelCount);
		Header.WriteTo(writer);
		WriteBlock(writer, m_Data);
		WriteBlock(writer, m_Strings.GetData());
		WriteBlock(writer, LineTable.ToBytes());
		WriteBlock(writer, LineTable.Deltas);
	}

	/// <summary>
	/// Writes a 4-byte length and then the bytes; a null array is written as length 0 with no
	/// payload, which reads back as an empty array.
	/// </summary>
	private static void WriteBlock(BinaryWriter writer, byte[] data)
	{
		writer.Write(data != null ? data.Length : 0);
		if (data != null)
			writer.Write(data);
	}

	public static bool IsSubprogram(dwarf_tag tag)
	{
		return tag == dwarf_tag.DW_TAG_subprogram;
	}

	public static bool IsLexicalBlock(dwarf_tag tag)
	{
		return tag == dwarf_tag.DW_TAG_lexical_block;
	}

	/// <summary>
	/// Parameters count only when includeFormalParameters is true; a variable tag always counts.
	/// </summary>
	public static bool IsVariableOrParameter(dwarf_tag tag, bool includeFormalParameters)
	{
		return tag == dwarf_tag.DW_TAG_variable || tag == dwarf_tag.DW_TAG_formal_parameter && includeFormalParameters;
	}

	/// <summary>
	/// Reads the layout Serialize writes, in the same order; the LineIndex block pair is consumed
	/// by LineIndex.ReadFrom. The table gets no compiled symbols, so it can be serialized again.
	/// </summary>
	internal static SymbolTable Deserialize(BinaryReader reader, SourcePathResolver resolver, IModuleSource source)
	{
		if (reader.ReadInt32() != FormatVersion)
			throw new Exception("Mismatching format version");
		string name = reader.ReadString();
		if (reader.ReadInt32() != 0)
			throw new Exception("Unsupported source lines found");
		SymbolFlags flags = (SymbolFlags)reader.ReadInt32();
		int topLevelCount = reader.ReadInt32();
		UnitHeader header = UnitHeader.ReadFrom(reader);
		byte[] data = reader.ReadBytes(reader.ReadInt32());
		byte[] strings = reader.ReadBytes(reader.ReadInt32());
		LineIndex lineTable = LineIndex.ReadFrom(reader);
		return new SymbolTable(name, data, strings, resolver, source, null, flags, topLevelCount, header, lineTable);
	}

	/// <summary>
	/// Decodes a fresh copy of record index; changing the returned struct does not touch m_Data. An
	/// index outside 0..EntryCount-1 gives a default entry rather than an exception.
	/// </summary>
	public SymbolEntry GetEntry(int index)
	{
		if (index < 0 || index >= EntryCount)
			return default(SymbolEntry);
		return SymbolEntry.Read(new ByteReader(m_Data, index * m_EntrySize, null), m_Strings, m_Flags);
	}

	/// <summary>
	/// Linear scan over every record for the one whose optional Offset field (the DIE offset
	/// relative to the unit) equals value; the first match wins. Without HasOffset there is no such
	/// field and a default handle comes back.
	/// </summary>
	public EntryHandle FindEntryByValue(int value)
	{
		int extraOffset = SymbolEntry.GetExtraOffset(m_Flags);
		if (extraOffset < 0)
			return default(EntryHandle);
		for (int i = 0; i < EntryCount; i++)
		{
			if (BitConverter.ToInt32(m_Data, i * m_EntrySize + extraOffset) == value)
				return new EntryHandle(this, i);
		}
		return default(EntryHandle);
	}

	/// <summary>
	/// Lazily decodes each record on enumeration, so every pass re-reads m_Data and reflects any
	/// earlier in-place changes.
	/// </summary>
	public IEnumerable<SymbolEntry> Entries
	{
		get
		{
			for (int i = 0; i < EntryCount; i++)
				yield return GetEntry(i);
		}
	}

	public IEnumerable<EntryHandle> EntryHandles
	{
		get
		{
			for (int i = 0; i < EntryCount; i++)
				yield return new EntryHandle(this, i);
		}
	}

	/// <summary>
	/// Maps each usable entry address to its entry. Address 0 and InvalidAddress (which also covers
	/// ranges-based entries) are skipped; when two entries share an address, the later index
	/// overwrites the earlier one.
	/// </summary>
	public void IndexAddresses(Dictionary<ulong, EntryHandle> map)
	{
		for (int count = EntryCount, i = 0; i < count; i++)
		{
			ulong address = GetEntryAddress(i);
			if (address != 0 && address != InvalidAddress)
				map[address] = new EntryHandle(this, i);
		}
	}

	internal int EntryCount
	{
		// Integer division, so any trailing partial record would be ignored; an empty array gives
		// 0.
		get { return m_Data.Length / m_EntrySize; }
	}

	/// <summary>
	/// Same rule as SymbolEntry.EffectiveAddress, but read straight from the packed bytes: when the
	/// alternate flag is set, the slot holds a ranges value and the result is InvalidAddress.
	/// </summary>
	public ulong GetEntryAddress(int index)
	{
		ulong address;
		byte flags;
		address = ReadAddressAndFlags(index, out flags);
		if ((flags & SymbolEntry.EntryFlags.AlternateAddressFlag) != 0)
			address = InvalidAddress;
		return address;
	}

	/// <summary>
	/// Returns the raw 8-byte slot at the start of the record whatever the flags are, along with
	/// the flags byte at offset 12, so callers can tell a low_pc from a ranges value themselves.
	/// </summary>
	public ulong ReadAddressAndFlags(int index, out byte flags)
	{
		flags = m_Data[index * m_EntrySize + SymbolEntry.FlagsOffset];
		return BitConverter.ToUInt64(m_Data, index * m_EntrySize);
	}

	public SourceFile GetDeclFile(int index)
	{
		// The file index is the 4-byte value at offset 13; it is the index after BuildSymbols
		// remapped it.
		return new SourceFile { Index = BitConverter.ToUInt32(m_Data, index * m_EntrySize + SymbolEntry.FileOffset) };
	}

	/// <summary>
	/// Leaves a record alone when its slot holds a ranges value, so a relocated address can never
	/// overwrite that value.
	/// </summary>
	public void SetEntryAddress(int index, ulong address)
	{
		if ((m_Data[index * m_EntrySize + SymbolEntry.FlagsOffset] & SymbolEntry.EntryFlags.AlternateAddressFlag) != 0)
			return;
		BitConverter.GetBytes(address).CopyTo(m_Data, index * m_EntrySize);
	}

	/// <summary>
	/// Reads two consecutive ints at RangeOffset; in a hierarchical table these are the bytes
	/// SymbolEntry.Write stores as FirstChildIndex and ChildCount.
	/// </summary>
	public void GetLineRange(int index, out int first, out int count)
	{
		first = BitConverter.ToInt32(m_Data, index * m_EntrySize + SymbolEntry.RangeOffset);
		count = BitConverter.ToInt32(m_Data, index * m_EntrySize + SymbolEntry.RangeOffset + 4);
	}

	public TypeReference GetTypeRef(int index)
	{
		return TypeReference.FromRaw(BitConverter.ToUInt32(m_Data, index * m_EntrySize + SymbolEntry.TypeOffset));
	}

	public void SetTypeRef(int index, TypeReference type)
	{
		// Overwrites the 4-byte type field at offset 8 in place; the rest of the record stays
		// unchanged.
		BitConverter.GetBytes(type.RawValue).CopyTo(m_Data, index * m_EntrySize + SymbolEntry.TypeOffset);
	}

	/// <summary>
	/// Allocates entries.Length * entrySize bytes and has each entry write itself at its slot,
	/// while names collect into one shared string table that is returned through strings.
	/// </summary>
	private static byte[] EncodeEntries(SymbolEntry[] entries, SymbolFlags flags, out byte[] strings)
	{
		StringTableBuilder stringBuilder = new StringTableBuilder();
		int entrySize = SymbolEntry.GetEntrySize(flags);
		byte[] data = new byte[entries.Length * entrySize];
		for (int i = 0; i < entries.Length; i++)
			entries[i].Write(new FixedBufferWriter(data, i * entrySize), flags, stringBuilder);
		strings = stringBuilder.ToArray();
		return data;
	}

	internal void AttachContext(IModuleSource source)
	{
		Context = source;
	}

	/// <summary>
	/// Before DWARF 4 a nonzero highPc is an end address, so it is turned into a length; otherwise
	/// it is taken as a length already. Example: version 3, lowPc 0x1000, highPc 0x1040 gives 0x40;
	/// version 4 with highPc 0x40 also gives 0x40.
	/// </summary>
	public static ulong ComputeRangeLength(ushort version, ulong lowPc, ulong highPc)
	{
		if (version < 4 && highPc != 0)
			return highPc - lowPc;
		return highPc;
	}

	/// <summary>
	/// The entry size is derived from flags, so data must have been written with the same flags or
	/// every offset lookup reads the wrong bytes.
	/// </summary>
	public SymbolTable(string name, byte[] data, byte[] strings, SourcePathResolver resolver, IRequestHandler context, SymbolCompiler.CompiledSymbols symbols, SymbolFlags flags, int topLevelCount, UnitHeader header, LineIndex lineTable)
	{
		m_Flags = flags;
		m_EntrySize = SymbolEntry.GetEntrySize(flags);
		m_TopLevelCount = topLevelCount;
		Symbols = symbols;
		Name = name;
		m_Data = data;
		m_Strings = new StringTable(strings);
		PathResolver = resolver;
		Context = context;
		Header = header;
		LineTable = lineTable;
	}

	/// <summary>
	/// A table built from a compile unit: the entries are encoded with their strings; their types
	/// are already assigned from the type table.
	/// </summary>
	internal SymbolTable(string name, SymbolEntry[] entries, SourcePathResolver resolver, TypeTable types, SymbolCompiler.CompiledSymbols symbols, SymbolFlags flags, int topLevelCount, UnitHeader header, LineIndex lineTable)
		: this(name, EncodeEntries(entries, flags, out byte[] strings), strings, resolver, null, symbols, flags, topLevelCount, header, lineTable)
	{
	}

	public override string ToString()
	{
		return Name;
	}

	public string ResolveFilePath(SourceFile file)
	{
		return PathResolver.GetPath(file);
	}

	/// <summary>
	/// Walks the unit's DIEs with a SymbolBuilder first, since that pass is what finds
	/// DW_AT_stmt_list; only then is the line program read. Errors while loading or compiling line
	/// data are swallowed, so the table is still built, just without compiled symbols.
	/// </summary>
	internal static SymbolTable FromCompileUnit(FrameSet.DwarfContext context, CompilationUnit unit, IScopedSession session, int fileIndexBase)
	{
		SymbolBuilder builder = new SymbolBuilder(context, new UnitHeader(unit), (long)unit.UnitOffset, session);
		unit.WalkEntries(context.ElfFile.DebugInfo.GetStream(true), context.ElfFile.GetAbbrevTable(unit.AbbrevOffset), builder, null);

		SymbolCompiler.CompiledSymbols compiled = null;
		bool[] fileFilter = null;
		if (builder.LineProgramOffset != InvalidAddress)
		{
			LineProgramHeader state = null;
			// A LineProgramHeader is created only when the context enables these view flags; with
			// a null header the compile step below is skipped entirely.
			if (context.IsEnabled(ViewFlags.Visible | ViewFlags.Dirty))
				state = new LineProgramHeader();
			try
			{
				builder.InitLineProgram(context.ElfFile.DebugLine.GetStream(true), context.ElfFile, unit, state);
			}
			catch
			{
			}

			if (state?.IsValid == true)
			{
				// The file filter exists only under the Dirty flag; Compile gets it by ref and may
				// replace it, and BuildSymbols then passes it on to the file map.
				if (context.IsEnabled(ViewFlags.Dirty))
					fileFilter = new bool[state.FileTable.Count];
				try
				{
					compiled = SymbolCompiler.Compile(state, context.ElfFile.DebugLine.GetStream(true), context.IsEnabled(ViewFlags.Visible), ref fileFilter);
				}
				catch
				{
				}
			}
		}
		return builder.BuildSymbols(compiled, fileFilter, fileIndexBase);
	}

	/// <summary>
	/// Returns null for null or empty, false for a path that starts with '/' or '\' or has ':' as
	/// its second character (such as "C:x"), and true otherwise.
	/// </summary>
	private static bool? IsRelativePath(string path)
	{
		if (string.IsNullOrEmpty(path))
			return null;
		return path[0] != '/' && path[0] != '\\' && (path.Length < 2 || path[1] != ':');
	}

	/// <summary>
	/// Example: ("src", "a.c") gives "src/a.c"; ("src", "/usr/a.c") keeps the absolute path; an
	/// empty directory returns path; an empty path returns directory.
	/// </summary>
	internal static string CombinePath(string directory, string path)
	{
		if (string.IsNullOrEmpty(directory))
			return path;
		bool? isRelative = IsRelativePath(path);
		if (isRelative.HasValue)
		{
			if (isRelative.Value)
				return directory + "/" + path;
			return path;
		}
		return directory;
	}

	public CompilationUnit.DebugInfoReader CreateSourceLocator(DwarfElfFile elfFile)
	{
		return new CompilationUnit.DebugInfoReader(elfFile, Header.UnitOffset);
	}

	/// <summary>
	/// Unit-level values kept with the table so the unit can be located again in the debug info;
	/// WriteTo and the reader constructor must list fields in the same order.
	/// </summary>
	public struct UnitHeader
	{
		public readonly byte AddressSize;
		public readonly ushort Version;
		public ulong LowPc;
		public ulong AddrBase;
		public readonly bool IsDwarf64;
		public readonly long UnitOffset;
		public ulong LineProgramOffset;

		public UnitHeader(CompilationUnit unit)
		{
			AddressSize = unit.AddressSize;
			Version = unit.Version;
			LowPc = AddrBase = 0;
			IsDwarf64 = unit.Is64Bit;
			UnitOffset = (long)unit.UnitOffset;
			// Starts as "no line program"; SymbolBuilder.Enter overwrites it when the unit DIE has
			// DW_AT_stmt_list.
			LineProgramOffset = InvalidAddress;
		}

		private UnitHeader(BinaryReader reader)
		{
			// Byte order: DWARF64 flag, address size, version, low pc, addr base, unit offset,
			// line program offset — the same order WriteTo uses.
			IsDwarf64 = reader.ReadByte() != 0;
			AddressSize = reader.ReadByte();
			Version = reader.ReadUInt16();
			LowPc = reader.ReadUInt64();
			AddrBase = reader.ReadUInt64();
			UnitOffset = reader.ReadInt64();
			LineProgramOffset = reader.ReadUInt64();
		}

		internal static UnitHeader ReadFrom(BinaryReader reader)
		{
			return new UnitHeader(reader);
		}

		public void WriteTo(BinaryWriter writer)
		{
			writer.Write((byte)(IsDwarf64 ? 1 : 0));
			writer.Write(AddressSize);
			writer.Write(Version);
			writer.Write(LowPc);
			writer.Write(AddrBase);
			writer.Write(UnitOffset);
			writer.Write(LineProgramOffset);
		}
	}

	/// <summary>
	/// In-memory form of one packed record. The offset constants below follow the order in Write:
	/// 8-byte address, 4-byte type at 8, flags byte at 12, 4-byte file at 13, then line, short-name
	/// key, linkage-name key and size, ending at 33.
	/// </summary>
	public struct SymbolEntry
	{
		public SourceFile File;
		public int Line;
		public string ShortName;
		public string LinkageName;
		public uint Size;
		/// <summary>
		/// Holds either a low_pc or a DW_AT_ranges value; AlternateAddressFlag says which, and
		/// EffectiveAddress and AlternateAddress expose one or the other.
		/// </summary>
		private ulong m_Address;
		/// <summary>
		/// Bits 8, 16 and 32 have two meanings: for global entries (functions) they are FrameFlags,
		/// for non-global entries (variables) they are ScopeFlags, which is why the scope
		/// properties all check !IsGlobal first.
		/// </summary>
		public byte Flags;
		public int FirstChildIndex;
		public int ChildCount;
		public int Offset;
		public TypeReference Type;

		public const int AddressOffset = 0;
		public const int TypeOffset = 8;
		public const int FlagsOffset = 12;
		public const int FileOffset = 13;
		/// <summary>
		/// End of the fixed part of a record; the optional hierarchy and offset fields follow from
		/// here.
		/// </summary>
		public const int RangeOffset = 33;

		public static SymbolEntry CreateEmpty(byte flags = 0)
		{
			// Starts with no address and no file, so HasAddress stays false until a low_pc or
			// location sets one.
			return new SymbolEntry { File = SourceFile.None, m_Address = InvalidAddress, Flags = flags };
		}

		public bool IsGlobal
		{
			get { return HasFlag(EntryFlags.GlobalFlag); }
		}

		/// <summary>
		/// True for functions that carry no inline attribute marking them as inlined.
		/// </summary>
		public bool IsOutOfLineGlobal
		{
			get { return IsGlobal && !HasFlag(EntryFlags.FrameFlags.InlineFlag); }
		}

		/// <summary>
		/// Both bits must be set; ResolvedFlag is added in SymbolBuilder.Enter for inlined
		/// functions that have no reference of their own.
		/// </summary>
		public bool IsResolvedGlobal
		{
			get { return HasAllFlags(EntryFlags.GlobalFlag | EntryFlags.FrameFlags.ResolvedFlag); }
		}

		public bool IsMerged
		{
			get { return HasFlag(EntryFlags.MergedFlag); }
		}

		public bool IsFrameBased
		{
			get { return !IsGlobal && HasFlag(EntryFlags.ScopeFlags.FrameBaseScope); }
		}

		public bool IsRegisterBased
		{
			get { return !IsGlobal && HasFlag(EntryFlags.ScopeFlags.RegisterScope); }
		}

		public bool IsLocalNonInline
		{
			get { return !IsGlobal && !HasFlag(EntryFlags.ScopeFlags.InlineScope); }
		}

		public bool IsLocalInline
		{
			get { return !IsGlobal && HasFlag(EntryFlags.ScopeFlags.InlineScope); }
		}

		/// <summary>
		/// Only checks that the slot was ever set, so a ranges value also counts as an address
		/// here.
		/// </summary>
		public bool HasAddress
		{
			get { return m_Address != InvalidAddress; }
		}

		public ulong EffectiveAddress
		{
			get
			{
				if ((Flags & EntryFlags.AlternateAddressFlag) != 0)
					return InvalidAddress;
				return m_Address;
			}
		}

		public ulong AlternateAddress
		{
			get
			{
				if ((Flags & EntryFlags.AlternateAddressFlag) == 0)
					return InvalidAddress;
				return m_Address;
			}
		}

		/// <summary>
		/// Excludes zero as well as InvalidAddress, since a zero low_pc is treated as unusable.
		/// </summary>
		public bool HasValidAddress
		{
			get { return EffectiveAddress != InvalidAddress && EffectiveAddress != 0; }
		}

		public bool HasSourceLocation
		{
			get { return File.IsValid && Line > 0; }
		}

		public string DisplayName
		{
			get { return LinkageName ?? ShortName; }
		}

		public bool HasFlag(int flag)
		{
			return (Flags & flag) != 0;
		}

		/// <summary>
		/// True only when every bit of flags is set; HasFlag is satisfied by any one bit.
		/// </summary>
		public bool HasAllFlags(int flags)
		{
			return (Flags & flags) == flags;
		}

		/// <summary>
		/// Example: with both HasHierarchy and HasOffset, 33 + 8 + 4 = 45 bytes; with neither, 33.
		/// </summary>
		public static int GetEntrySize(SymbolFlags flags)
		{
			int size = RangeOffset;
			if ((flags & SymbolFlags.HasHierarchy) != 0)
				size += 8;
			if ((flags & SymbolFlags.HasOffset) != 0)
				size += 4;
			return size;
		}

		/// <summary>
		/// Position of the Offset field, after the optional child pair: 41 with both flags, 33 with
		/// HasOffset alone, and -1 when HasOffset is absent.
		/// </summary>
		public static int GetExtraOffset(SymbolFlags flags)
		{
			int offset = RangeOffset;
			if ((flags & SymbolFlags.HasHierarchy) != 0)
				offset += 8;
			if ((flags & SymbolFlags.HasOffset) != 0)
				return offset;
			return -1;
		}

		/// <summary>
		/// Write order defines the byte layout that the offset constants and Read rely on; a new
		/// field must be added at the end and to Read in the same place, or every fixed-offset
		/// accessor breaks.
		/// </summary>
		public void Write(FixedBufferWriter writer, SymbolFlags flags, StringTableBuilder strings)
		{
			writer.Write(m_Address);
			EntrySerializer.Write(ref writer, Type);
			writer.Write(Flags);
			EntrySerializer.Write(ref writer, File);
			writer.Write(Line);
			writer.Write(strings.GetOrAdd(ShortName));
			writer.Write(strings.GetOrAdd(LinkageName));
			writer.Write(Size);
			if ((flags & SymbolFlags.HasHierarchy) != 0)
			{
				writer.Write(FirstChildIndex);
				writer.Write(ChildCount);
			}
			if ((flags & SymbolFlags.HasOffset) != 0)
				writer.Write(Offset);
		}

		/// <summary>
		/// Mirror of Write; empty strings from the table come back as null, so DisplayName can fall
		/// back from LinkageName to ShortName.
		/// </summary>
		public static SymbolEntry Read(ByteReader reader, StringTable strings, SymbolFlags flags)
		{
			SymbolEntry entry = new SymbolEntry
			{
				m_Address = reader.ReadUInt64(),
				Type = EntrySerializer.ReadTypeReference(ref reader),
				Flags = reader.ReadByte(),
				File = EntrySerializer.ReadSourceFile(ref reader),
				Line = reader.ReadInt32(),
				ShortName = DataExtensions.NullIfEmpty(strings.GetString(reader.ReadInt32())),
				LinkageName = DataExtensions.NullIfEmpty(strings.GetString(reader.ReadInt32())),
				Size = reader.ReadUInt32(),
			};
			if ((flags & SymbolFlags.HasHierarchy) != 0)
			{
				entry.FirstChildIndex = reader.ReadInt32();
				entry.ChildCount = reader.ReadInt32();
			}
			if ((flags & SymbolFlags.HasOffset) != 0)
				entry.Offset = reader.ReadInt32();
			return entry;
		}

		public override string ToString()
		{
			return ShortName;
		}

		/// <summary>
		/// Fills only the fields this entry lacks, keeping its own values when present; the inline
		/// bit is taken over only from a global (function) entry.
		/// </summary>
		internal void Merge(SymbolEntry other)
		{
			if (!File.IsValid)
				File = other.File;
			if (Line == 0)
				Line = other.Line;
			if (ShortName == null)
				ShortName = other.ShortName;
			if (LinkageName == null)
				LinkageName = other.LinkageName;
			if (other.Type.IsValid && !Type.IsValid)
				Type = other.Type;
			if (other.IsGlobal)
				Flags |= (byte)(other.Flags & EntryFlags.FrameFlags.InlineFlag);
		}

		/// <summary>
		/// Stores a real low_pc and clears the alternate flag, so EffectiveAddress returns it.
		/// </summary>
		internal void SetRawAddress(ulong address)
		{
			m_Address = address;
			Flags = (byte)(Flags & ~EntryFlags.AlternateAddressFlag);
		}

		/// <summary>
		/// Stores a ranges value and sets the alternate flag, which hides it from EffectiveAddress
		/// and SetEntryAddress.
		/// </summary>
		internal void SetAlternateAddress(ulong address)
		{
			m_Address = address;
			Flags |= EntryFlags.AlternateAddressFlag;
		}

		/// <summary>
		/// GlobalFlag, MergedFlag and AlternateAddressFlag use bits 1, 2 and 4 for all entries; the
		/// nested classes reuse bits 8 to 64 with meanings that depend on GlobalFlag.
		/// </summary>
		public static class EntryFlags
		{
			public const int GlobalFlag = 1;
			public const int MergedFlag = 2;
			public const int AlternateAddressFlag = 4;

			public static class FrameFlags
			{
				public const int FrameBaseFlag = 8;
				public const int RegisterFlag = 16;
				public const int InlineFlag = 32;
				public const int ResolvedFlag = 64;
			}

			public static class ScopeFlags
			{
				public const int FrameBaseScope = 8;
				public const int RegisterScope = 16;
				public const int InlineScope = 32;
			}
		}
	}

	/// <summary>
	/// Visitor that collects entries and types during one walk of a compile unit. Enter runs for
	/// each visited DIE and returns the node that becomes the parent of that DIE's children;
	/// BuildSymbols must be called after the walk to resolve references and produce the table.
	/// </summary>
	private class SymbolBuilder : CompilationUnit.IDieVisitor
	{
		private bool m_UnitSeen;
		private string m_UnitName;
		private string m_CompilationDir;
		private readonly DwarfElfFile m_ElfFile;
		/// <summary>
		/// Created only when the Pinned view flag is on; its presence decides whether inlined
		/// subroutines are visited and whether an inline index is built. Keys are DIE offsets of
		/// the abstract function.
		/// </summary>
		private Dictionary<long, ScopeRecord> m_InlineScopes;
		private readonly TypeTable m_Types;
		private UnitHeader m_Header;
		private readonly bool m_IncludeParameters;
		private readonly bool m_Hierarchical;
		private readonly bool m_IncludeBlocks;
		private readonly FrameSet.DwarfContext m_Context;
		private readonly IScopedSession m_Session;
		public readonly long baseOffset;
		private AddressAttribute m_Ranges;
		private LineProgram m_LineProgram;

		public ulong LineProgramOffset
		{
			get { return m_Header.LineProgramOffset; }
		}

		/// <summary>
		/// Entries with no EntryNode parent, or every entry when the table is flat.
		/// </summary>
		private List<EntryNode> m_RootNodes = new List<EntryNode>();
		/// <summary>
		/// Declarations and variables by absolute DIE offset, so later specification or
		/// abstract_origin references can find their targets.
		/// </summary>
		private Dictionary<long, EntryNode> m_NodesByOffset = new Dictionary<long, EntryNode>();
		/// <summary>
		/// Data members declared with DW_AT_declaration and offset 0, kept apart so a variable that
		/// references them can take their type and location.
		/// </summary>
		private Dictionary<long, TypeDescriptor.StructTypeDescriptor.MemberRecord> m_DeclaredMembers = new Dictionary<long, TypeDescriptor.StructTypeDescriptor.MemberRecord>();

		public SymbolBuilder(FrameSet.DwarfContext context, UnitHeader header, long unitOffset, IScopedSession session)
		{
			m_IncludeParameters = context.IsEnabled(ViewFlags.Hidden);
			m_Hierarchical = context.IsEnabled(ViewFlags.ReadOnly);
			m_IncludeBlocks = context.IsEnabled(ViewFlags.Modified);
			m_Context = context;
			m_Session = session;
			m_ElfFile = context.ElfFile;
			m_Types = context.Types ?? new TypeTable();
			baseOffset = unitOffset;
			m_Header = header;
			if (context.IsEnabled(ViewFlags.Pinned))
				m_InlineScopes = new Dictionary<long, ScopeRecord>();
		}

		private static bool IsTypeTag(dwarf_tag tag)
		{
			switch (tag)
			{
				case dwarf_tag.DW_TAG_array_type:
				case dwarf_tag.DW_TAG_class_type:
				case dwarf_tag.DW_TAG_enumeration_type:
				case dwarf_tag.DW_TAG_pointer_type:
				case dwarf_tag.DW_TAG_reference_type:
				case dwarf_tag.DW_TAG_structure_type:
				case dwarf_tag.DW_TAG_subroutine_type:
				case dwarf_tag.DW_TAG_typedef:
				case dwarf_tag.DW_TAG_union_type:
				case dwarf_tag.DW_TAG_ptr_to_member_type:
				case dwarf_tag.DW_TAG_base_type:
				case dwarf_tag.DW_TAG_const_type:
				case dwarf_tag.DW_TAG_volatile_type:
				case dwarf_tag.DW_TAG_unspecified_type:
				case dwarf_tag.DW_TAG_rvalue_reference_type:
				case dwarf_tag.DW_TAG_template_alias:
				case dwarf_tag.DW_TAG_coarray_type:
				case dwarf_tag.DW_TAG_dynamic_type:
				case dwarf_tag.DW_TAG_atomic_type:
				case dwarf_tag.DW_TAG_immutable_type:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// The first argument to CreateVisitFlags follows the builder's options for parameters,
		/// lexical blocks and inlined subroutines, and for all other tags is true only for the
		/// listed ones and type tags; the second argument is true for every tag.
		/// </summary>
		public CompilationUnit.VisitFlags GetFlags(dwarf_tag tag)
		{
			switch (tag)
			{
				case dwarf_tag.DW_TAG_member:
				case dwarf_tag.DW_TAG_compile_unit:
				case dwarf_tag.DW_TAG_typedef:
				case dwarf_tag.DW_TAG_inheritance:
				case dwarf_tag.DW_TAG_subrange_type:
				case dwarf_tag.DW_TAG_enumerator:
				case dwarf_tag.DW_TAG_subprogram:
				case dwarf_tag.DW_TAG_variable:
					return CompilationUnit.CreateVisitFlags(true, true);
				case dwarf_tag.DW_TAG_formal_parameter:
					return CompilationUnit.CreateVisitFlags(m_IncludeParameters, true);
				case dwarf_tag.DW_TAG_lexical_block:
					return CompilationUnit.CreateVisitFlags(m_IncludeBlocks, true);
				case dwarf_tag.DW_TAG_inlined_subroutine:
					return CompilationUnit.CreateVisitFlags(m_InlineScopes != null, true);
				default:
					return CompilationUnit.CreateVisitFlags(IsTypeTag(tag), true);
			}
		}

		public CompilationUnit.IDieNode Enter(long offset, long nextOffset, CompilationUnit.DebugEntry die, CompilationUnit.IDieNode parent)
		{
			CompilationUnit.IDieNode result = null;
			// Only the first compile-unit DIE fills the header, name, directory and ranges; any
			// later one falls through to the other branches.
			if (!m_UnitSeen && die.Tag == dwarf_tag.DW_TAG_compile_unit)
			{
				foreach (DebugAttribute attr in die.Attributes)
				{
					if (attr.Name == dwarf_attribute.DW_AT_stmt_list && attr is AddressAttribute stmtListAttr)
						m_Header.LineProgramOffset = stmtListAttr.GetAddress();
					if (attr.Name == dwarf_attribute.DW_AT_name && attr is StringAttribute unitNameAttr)
						m_UnitName = unitNameAttr.GetString(m_ElfFile);
					if (attr.Name == dwarf_attribute.DW_AT_comp_dir && attr is StringAttribute compDirAttr)
						m_CompilationDir = compDirAttr.GetString(m_ElfFile);
					if (attr.Name == dwarf_attribute.DW_AT_ranges && attr is AddressAttribute rangesAttr)
						m_Ranges = rangesAttr;
					if (attr.Name == dwarf_attribute.DW_AT_low_pc && attr is AddressAttribute lowPcAttr)
						m_Header.LowPc = lowPcAttr.GetAddress();
					if (attr.Name == dwarf_attribute.DW_AT_addr_base && attr is AddressAttribute addrBaseAttr)
						m_Header.AddrBase = addrBaseAttr.GetAddress();
				}
				m_UnitSeen = true;
			}
			else if (IsSubprogram(die.Tag))
			{
				// Functions start as global, which makes bits 8 to 32 in their flags read as
				// FrameFlags.
				SymbolEntry symbol = SymbolEntry.CreateEmpty(SymbolEntry.EntryFlags.GlobalFlag);
				// Stored relative to the unit start; FindEntryByValue and the line index work with
				// this relative value.
				symbol.Offset = (int)(offset - baseOffset);
				ulong highPc = 0;
				bool isDeclaration = false;
				long reference = -1;

				foreach (DebugAttribute attr in die.Attributes)
				{
					if (attr.Name == dwarf_attribute.DW_AT_name && attr is StringAttribute nameAttr)
						symbol.ShortName = nameAttr.GetString(m_ElfFile);
					else if ((attr.Name == dwarf_attribute.DW_AT_linkage_name || attr.Name == dwarf_attribute.DW_AT_MIPS_linkage_name) && attr is StringAttribute linkageAttr)
						symbol.LinkageName = linkageAttr.GetString(m_ElfFile);
					else if (attr.Name == dwarf_attribute.DW_AT_decl_file && attr is AddressAttribute fileAttr)
						symbol.File = SourceFile.FromAttribute(fileAttr);
					else if (attr.Name == dwarf_attribute.DW_AT_decl_line && attr is AddressAttribute lineAttr)
						symbol.Line = (int)lineAttr.GetAddress();
					else if (attr.Name == dwarf_attribute.DW_AT_low_pc && attr is AddressAttribute lowPcAttr)
						symbol.SetRawAddress(lowPcAttr.GetAddress());
					else if (attr.Name == dwarf_attribute.DW_AT_high_pc && attr is AddressAttribute highPcAttr)
						highPc = highPcAttr.GetAddress();
					else if (attr.Name == dwarf_attribute.DW_AT_declaration)
						isDeclaration = true;
					else if ((attr.Name == dwarf_attribute.DW_AT_specification || attr.Name == dwarf_attribute.DW_AT_abstract_origin) && attr is AddressAttribute referenceAttr)
						reference = (long)referenceAttr.GetAddress();
					else if (attr.Name == dwarf_attribute.DW_AT_frame_base && attr is BlockAttribute frameBaseAttr && frameBaseAttr.IsExpression)
					{
						//DW_OP_call_frame_cfa
						if (frameBaseAttr.Data?.Length == 1 && frameBaseAttr.Data[0] == 0x9c)
							symbol.Flags |= SymbolEntry.EntryFlags.FrameFlags.FrameBaseFlag;
						else
							symbol.Flags |= SymbolEntry.EntryFlags.FrameFlags.RegisterFlag;
					}
					else if (attr.Name == dwarf_attribute.DW_AT_inline && attr is AddressAttribute inlineAttr)
					{
						// The DW_AT_inline value is read as a Phase, and any value other than Idle
						// or Paused marks the function as inlined.
						Phase phase = (Phase)(int)inlineAttr.GetAddress();
						if (phase != Phase.Idle && phase != Phase.Paused)
							symbol.Flags |= SymbolEntry.EntryFlags.FrameFlags.InlineFlag;
					}
					else if (attr.Name == dwarf_attribute.DW_AT_ranges && attr is AddressAttribute rangesAttr)
						symbol.SetAlternateAddress(rangesAttr.GetAddress());
				}

				// A function with neither low_pc nor ranges is handled as a declaration, so it
				// becomes a target to merge into and can be dropped later.
				if (!symbol.HasAddress)
					isDeclaration = true;
				// An inlined function with no reference of its own is the abstract definition, so
				// it is marked resolved and survives being referenced when inline scopes are
				// tracked.
				if (symbol.HasFlag(SymbolEntry.EntryFlags.FrameFlags.InlineFlag) && reference < 0)
					symbol.Flags |= SymbolEntry.EntryFlags.FrameFlags.ResolvedFlag;

				EntryNode.FunctionNode node = new EntryNode.FunctionNode(symbol, reference, highPc, isDeclaration);
				result = node;
				if (m_InlineScopes != null)
					DataExtensions.GetOrInsertNew(m_InlineScopes, offset).SetFunction(node);
				// Only declarations are registered by offset; defined functions are never looked
				// up as reference targets.
				if (isDeclaration)
					m_NodesByOffset[offset] = node;
				node.Attach(parent, m_RootNodes, m_Hierarchical);
			}
			else if (IsVariableOrParameter(die.Tag, m_IncludeParameters))
			{
				SymbolEntry symbol = SymbolEntry.CreateEmpty(0);
				symbol.Offset = (int)(offset - baseOffset);
				ulong highPc = 0;
				bool hasAddress = false;
				long reference = -1;
				bool isDeclaration = false;

				foreach (DebugAttribute attr in die.Attributes)
				{
					if (attr.Name == dwarf_attribute.DW_AT_name && attr is StringAttribute nameAttr)
						symbol.ShortName = nameAttr.GetString(m_ElfFile);
					else if ((attr.Name == dwarf_attribute.DW_AT_linkage_name || attr.Name == dwarf_attribute.DW_AT_MIPS_linkage_name) && attr is StringAttribute linkageAttr)
						symbol.LinkageName = linkageAttr.GetString(m_ElfFile);
					else if (attr.Name == dwarf_attribute.DW_AT_decl_file && attr is AddressAttribute fileAttr)
						symbol.File = SourceFile.FromAttribute(fileAttr);
					else if (attr.Name == dwarf_attribute.DW_AT_decl_line && attr is AddressAttribute lineAttr)
						symbol.Line = (int)lineAttr.GetAddress();
					else if (attr.Name == dwarf_attribute.DW_AT_low_pc && attr is AddressAttribute lowPcAttr)
					{
						symbol.SetRawAddress(lowPcAttr.GetAddress());
						hasAddress = true;
					}
					else if (attr.Name == dwarf_attribute.DW_AT_type && attr is AddressAttribute typeAttr)
						symbol.Type = TypeReference.FromOffset(typeAttr.GetAddress());
					else if (attr.Name == dwarf_attribute.DW_AT_high_pc && attr is AddressAttribute highPcAttr)
						highPc = highPcAttr.GetAddress();
					else if (attr.Name == dwarf_attribute.DW_AT_location)
					{
						if (attr is BlockAttribute locationAttr)
						{
							byte[] expression = locationAttr.Data;
							//DW_OP_addr followed by the address
							if (expression != null && expression.Length >= 3 && expression[0] == 3)
							{
								hasAddress = true;
								// The expression length fixes the operand width: 3, 5 or 9 bytes
								// mean a 2-, 4- or 8-byte address after the opcode; any other
								// length leaves the variable without an address.
								if (expression.Length == 3)
									symbol.SetRawAddress(BitConverter.ToUInt16(expression, 1));
								else if (expression.Length == 5)
									symbol.SetRawAddress(BitConverter.ToUInt32(expression, 1));
								else if (expression.Length == 9)
									symbol.SetRawAddress(BitConverter.ToUInt64(expression, 1));
								else
									hasAddress = false;
							}
							// A non-empty expression that is not a plain address is taken as a
							// frame-relative location.
							if (!DataExtensions.IsNullOrEmpty(expression) && !hasAddress)
								symbol.Flags |= SymbolEntry.EntryFlags.ScopeFlags.FrameBaseScope;
						}
						else
							symbol.Flags |= SymbolEntry.EntryFlags.ScopeFlags.FrameBaseScope;
					}
					else if (attr.Name == dwarf_attribute.DW_AT_declaration)
						isDeclaration = true;
					else if ((attr.Name == dwarf_attribute.DW_AT_specification || attr.Name == dwarf_attribute.DW_AT_abstract_origin) && attr is AddressAttribute referenceAttr)
						reference = (long)referenceAttr.GetAddress();
				}

				if (die.Tag == dwarf_tag.DW_TAG_formal_parameter)
					symbol.Flags |= SymbolEntry.EntryFlags.ScopeFlags.RegisterScope;
				// Variables directly under a function node get InlineScope; a lexical block passes
				// its enclosing node through, so its variables count too.
				if (parent is EntryNode.FunctionNode)
					symbol.Flags |= SymbolEntry.EntryFlags.ScopeFlags.InlineScope;
				// Unnamed variables, or those without an address, keep size 0.
				if (symbol.ShortName != null && hasAddress)
					symbol.Size = (uint)ComputeRangeLength(m_Header.Version, symbol.EffectiveAddress, highPc);

				EntryNode.VariableNode node = new EntryNode.VariableNode(symbol, reference, isDeclaration);
				// Every variable is registered, unlike functions, so both declarations and
				// definitions can be reference targets.
				m_NodesByOffset[offset] = node;
				node.Attach(parent, m_RootNodes, m_Hierarchical);
			}
			else if (IsTypeTag(die.Tag))
			{
				string name = null;
				int? byteSize = null;
				TypeReference baseType = TypeReference.None;
				SourceFile declFile = SourceFile.None;
				int? declLine = null;
				dwarf_encoding encoding = dwarf_encoding.Invalid;

				foreach (DebugAttribute attr in die.Attributes)
				{
					if (attr.Name == dwarf_attribute.DW_AT_name && attr is StringAttribute nameAttr)
						name = nameAttr.GetString(m_ElfFile);
					else if (attr.Name == dwarf_attribute.DW_AT_byte_size && attr is AddressAttribute sizeAttr)
						byteSize = (int)sizeAttr.GetAddress();
					else if (attr.Name == dwarf_attribute.DW_AT_type && attr is AddressAttribute typeAttr)
						baseType = TypeReference.FromOffset(typeAttr.GetAddress());
					else if (attr.Name == dwarf_attribute.DW_AT_decl_file && attr is AddressAttribute fileAttr)
						declFile = SourceFile.FromAttribute(fileAttr);
					else if (attr.Name == dwarf_attribute.DW_AT_decl_line && attr is AddressAttribute lineAttr)
						declLine = (int)lineAttr.GetAddress();
					else if (attr.Name == dwarf_attribute.DW_AT_encoding && attr is AddressAttribute encodingAttr)
						encoding = (dwarf_encoding)(int)encodingAttr.GetAddress();
				}

				// Only struct, union, class, array, enum and subroutine types are returned as the
				// result; they are the parents that receive members, subranges and enumerators
				// below.
				switch (die.Tag)
				{
					case dwarf_tag.DW_TAG_typedef:
						m_Types?.Add(offset, new TypeDescriptor.TypeNameRecord { Name = name, BaseType = baseType, Kind = TypeDescriptor.TypeNameRecord.RecordKind.Typedef });
						break;
					case dwarf_tag.DW_TAG_const_type:
						m_Types?.Add(offset, new TypeDescriptor.TypeNameRecord { Name = name, BaseType = baseType, Kind = TypeDescriptor.TypeNameRecord.RecordKind.Const });
						break;
					case dwarf_tag.DW_TAG_volatile_type:
						m_Types?.Add(offset, new TypeDescriptor.TypeNameRecord { Name = name, BaseType = baseType, Kind = TypeDescriptor.TypeNameRecord.RecordKind.Volatile });
						break;
					case dwarf_tag.DW_TAG_pointer_type:
					case dwarf_tag.DW_TAG_reference_type:
					case dwarf_tag.DW_TAG_ptr_to_member_type:
					case dwarf_tag.DW_TAG_rvalue_reference_type:
					case dwarf_tag.DW_TAG_template_alias:
					case dwarf_tag.DW_TAG_dynamic_type:
						m_Types?.Add(offset, new TypeDescriptor.PointerTypeDescriptor { Name = name, BaseType = baseType, PointerSize = m_Header.AddressSize });
						break;
					case dwarf_tag.DW_TAG_class_type:
					case dwarf_tag.DW_TAG_structure_type:
					case dwarf_tag.DW_TAG_union_type:
						result = m_Types?.Add(offset, new TypeDescriptor.StructTypeDescriptor { Name = name, ByteSize = byteSize, DeclFile = declFile, DeclLine = declLine.GetValueOrDefault(-1) });
						break;
					case dwarf_tag.DW_TAG_array_type:
						result = m_Types?.Add(offset, new TypeDescriptor.ArrayTypeDescriptor { BaseType = baseType });
						break;
					case dwarf_tag.DW_TAG_enumeration_type:
						result = m_Types?.Add(offset, new TypeDescriptor.EnumTypeDescriptor { Name = name, ByteSize = byteSize, DeclFile = declFile, DeclLine = declLine.GetValueOrDefault(-1), BaseType = baseType });
						break;
					case dwarf_tag.DW_TAG_subroutine_type:
						result = m_Types?.Add(offset, new TypeDescriptor.FunctionTypeDescriptor { Name = name });
						break;
					default:
						m_Types?.Add(offset, new TypeDescriptor.BaseTypeDescriptor { Name = name, ByteSize = byteSize, Tag = die.Tag, Encoding = encoding });
						break;
				}
			}
			else if (die.Tag == dwarf_tag.DW_TAG_subrange_type)
			{
				// A subrange is used only under an array type; elsewhere it is ignored.
				if (parent is TypeDescriptor.ArrayTypeDescriptor arrayType)
				{
					TypeDescriptor.ArrayTypeDescriptor.ArrayBounds bounds = new TypeDescriptor.ArrayTypeDescriptor.ArrayBounds { IndexType = TypeReference.None };
					int count = 0;
					foreach (DebugAttribute attr in die.Attributes)
					{
						if (attr is AddressAttribute valueAttr)
						{
							if (valueAttr.Name == dwarf_attribute.DW_AT_upper_bound)
								bounds.UpperBound = (int)valueAttr.GetAddress();
							else if (valueAttr.Name == dwarf_attribute.DW_AT_lower_bound)
								bounds.LowerBound = (int)valueAttr.GetAddress();
							else if (valueAttr.Name == dwarf_attribute.DW_AT_count)
								count = (int)valueAttr.GetAddress();
							else if (valueAttr.Name == dwarf_attribute.DW_AT_type)
								bounds.IndexType = TypeReference.FromOffset(valueAttr.GetAddress());
						}
					}
					// When only a count is given, it becomes the upper bound: count 10 with both
					// bounds 0 gives bounds 0..9.
					if (count > 0 && bounds.UpperBound == 0 && bounds.LowerBound == 0)
						bounds.UpperBound = count - 1;
					arrayType.AddDimension(bounds);
				}
			}
			else if ((die.Tag == dwarf_tag.DW_TAG_member || die.Tag == dwarf_tag.DW_TAG_inheritance) && parent is TypeDescriptor.StructTypeDescriptor structType)
			{
				TypeDescriptor.StructTypeDescriptor.MemberRecord member = new TypeDescriptor.StructTypeDescriptor.MemberRecord { File = SourceFile.None, Line = -1, BitOffset = -1, BitSize = -1 };
				member.Offset = 0;
				bool isDeclaration = false;

				foreach (DebugAttribute attr in die.Attributes)
				{
					if (attr.Name == dwarf_attribute.DW_AT_name && attr is StringAttribute nameAttr)
						member.Name = nameAttr.GetString(m_ElfFile);
					else if (attr.Name == dwarf_attribute.DW_AT_type && attr is AddressAttribute typeAttr)
						member.Type = TypeReference.FromOffset(typeAttr.GetAddress());
					else if (attr.Name == dwarf_attribute.DW_AT_data_member_location)
					{
						if (attr is AddressAttribute offsetAttr)
							member.Offset = (int)offsetAttr.GetAddress();
						else if (attr is BlockAttribute locationAttr && locationAttr.Data != null && locationAttr.Data.Length > 1 && locationAttr.Data[0] == 0x23)
						{
							//DW_OP_plus_uconst followed by the offset
							int position = 1;
							member.Offset = (int)ElfReader.SectionStream.ReadUnsignedLeb(locationAttr.Data, ref position);
						}
					}
					else if (attr.Name == dwarf_attribute.DW_AT_decl_file && attr is AddressAttribute fileAttr)
						member.File = SourceFile.FromAttribute(fileAttr);
					else if (attr.Name == dwarf_attribute.DW_AT_decl_line && attr is AddressAttribute lineAttr)
						member.Line = (int)lineAttr.GetAddress();
					else if (attr.Name == dwarf_attribute.DW_AT_bit_offset && attr is AddressAttribute bitOffsetAttr)
						member.BitOffset = (sbyte)bitOffsetAttr.GetAddress();
					else if (attr.Name == dwarf_attribute.DW_AT_bit_size && attr is AddressAttribute bitSizeAttr)
						member.BitSize = (sbyte)bitSizeAttr.GetAddress();
					else if (attr.Name == dwarf_attribute.DW_AT_data_bit_offset && attr is AddressAttribute dataBitOffsetAttr)
					{
						// Splits a bit position into whole bytes and the remaining bits: 37 gives
						// Offset 4 and BitOffset 5.
						int bitOffset = (int)dataBitOffsetAttr.GetAddress();
						member.Offset = bitOffset / 8;
						member.BitOffset = (sbyte)(bitOffset % 8);
						member.IsDataBitOffset = true;
					}
					else if (attr.Name == dwarf_attribute.DW_AT_declaration)
						isDeclaration = true;
				}

				if (die.Tag == dwarf_tag.DW_TAG_inheritance)
					member.IsInheritance = true;

				// A declared member at offset 0 is kept aside for VariableNode.ResolveReference
				// and is not added to the struct's member list.
				if (isDeclaration && member.Offset == 0)
					m_DeclaredMembers[offset] = member;
				else
					structType.AddMember(member);
			}
			else if (die.Tag == dwarf_tag.DW_TAG_enumerator && parent is TypeDescriptor.EnumTypeDescriptor enumType)
			{
				TypeDescriptor.EnumTypeDescriptor.EnumValueRecord value = default(TypeDescriptor.EnumTypeDescriptor.EnumValueRecord);
				foreach (DebugAttribute attr in die.Attributes)
				{
					if (attr is StringAttribute nameAttr)
					{
						if (attr.Name == dwarf_attribute.DW_AT_name)
							value.Name = nameAttr.GetString(m_ElfFile);
					}
					else if (attr is AddressAttribute valueAttr && attr.Name == dwarf_attribute.DW_AT_const_value)
						value.Value = valueAttr.GetAddress();
				}
				// Enumerators without a name or a constant value are still added, with default
				// fields.
				enumType.Values.Add(value);
			}
			else if (IsLexicalBlock(die.Tag))
				result = parent;
			else if (die.Tag == dwarf_tag.DW_TAG_inlined_subroutine && m_InlineScopes != null)
			{
				foreach (DebugAttribute attr in die.Attributes)
				{
					if (attr.Name == dwarf_attribute.DW_AT_abstract_origin && attr is AddressAttribute originAttr)
						DataExtensions.GetOrInsertNew(m_InlineScopes, (int)originAttr.GetAddress()).AddLine((int)(offset - baseOffset));
				}
			}

			return result;
		}

		public string FullName
		{
			get { return CombinePath(m_CompilationDir, m_UnitName); }
		}

		/// <summary>
		/// Order matters: references are resolved before dropped roots are removed, indices are
		/// assigned before the file remap, and the line index is built last because it reads the
		/// final function indices.
		/// </summary>
		public SymbolTable BuildSymbols(SymbolCompiler.CompiledSymbols compiled, bool[] fileFilter, int fileIndexBase)
		{
			SymbolEntry[] entries;
			SymbolFlags flags = SymbolFlags.None;
			int topLevelCount;

			foreach (EntryNode node in m_RootNodes)
				ResolveRecursive(node);

			m_RootNodes.RemoveAll(node => node.IsDropped);

			if (m_Hierarchical)
			{
				foreach (EntryNode node in m_RootNodes)
					node.PruneDropped();

				int total = 0;
				// Indices are given level by level among siblings: roots A and B, with children c
				// and d under A, get A=0, B=1, c=2, d=3, so topLevelCount is 2.
				topLevelCount = EntryNode.AssignIndices(m_RootNodes, ref total);
				entries = new SymbolEntry[total];
				foreach (EntryNode node in m_RootNodes)
					node.FillEntries(entries);
				flags |= SymbolFlags.HasHierarchy;
			}
			else
			{
				// In flat mode Attach put every node among the roots, so each root maps to one
				// entry in order.
				entries = new SymbolEntry[m_RootNodes.Count];
				for (int i = 0; i < m_RootNodes.Count; i++)
				{
					m_RootNodes[i].SetIndex(i);
					entries[i] = m_RootNodes[i].Entry;
				}
				topLevelCount = entries.Length;
			}

			if (m_IncludeBlocks)
				flags |= SymbolFlags.HasOffset;

			// With no line program the map is null and Remap is called with null.
			int[] fileMap = m_LineProgram?.BuildFileMap(m_Context.SourceResolver, fileFilter, fileIndexBase);
			for (int i = 0; i < entries.Length; i++)
				entries[i].File.Remap(fileMap);

			if (m_Types != null)
			{
				foreach (TypeDescriptor type in DataExtensions.EnsureNotNull(m_Types.AllTypes))
					type.RemapFiles(fileMap);

				// Types are merged into the global table, and entry types assigned, only when this
				// builder made its own TypeTable while the context has a global one.
				if (m_Context.GlobalTypes != null && m_Context.Types == null)
				{
					m_Types.MergeInto(m_Context.GlobalTypes);
					m_Types.AssignEntries(entries);
				}
			}

			LineIndex lineIndex = default(LineIndex);
			if (m_InlineScopes != null)
			{
				LineIndex.LineIndexBuilder builder = new LineIndex.LineIndexBuilder();
				// Sorted by FunctionIndex because LineIndex.GetRanges finds functions by binary
				// search; scopes without call sites are skipped here, and those with FunctionIndex
				// -1 are skipped in AddEntry.
				foreach (KeyValuePair<long, ScopeRecord> scope in m_InlineScopes.Where(s => s.Value.LineOffsets != null).OrderBy(s => s.Value.FunctionIndex))
					builder.AddEntry(scope.Value.FunctionIndex, (int)(scope.Key - baseOffset), scope.Value.LineOffsets);
				lineIndex = builder.Build();
			}

			SymbolTable table = new SymbolTable(FullName, entries, m_Context.SourceResolver, m_Types, compiled, flags, topLevelCount, m_Header, lineIndex);
			// Hands the unit's DW_AT_ranges value to the session along with the finished table.
			m_Session?.Attach(table, m_Ranges);
			return table;
		}

		/// <summary>
		/// Depth-first over the tree; nodes already resolved through a reference return at once
		/// because of IsProcessed.
		/// </summary>
		private void ResolveRecursive(EntryNode node)
		{
			node.Resolve(this);
			IEnumerable<EntryNode> children = node.Children;
			if (children != null)
			{
				foreach (EntryNode child in children)
					ResolveRecursive(child);
			}
		}

		public string CompilationDir
		{
			get { return m_CompilationDir; }
		}

		public void InitLineProgram(ElfReader.SectionStream stream, DwarfElfFile elfFile, CompilationUnit unit, LineProgramHeader state)
		{
			m_LineProgram = LineProgram.Load(stream, m_Header.LineProgramOffset, CompilationDir, elfFile, unit, FullName, state);
		}

		/// <summary>
		/// Wraps one entry during building: holds the reference taken from specification or
		/// abstract_origin, the declaration state, children in hierarchical mode, and the final
		/// index in the entries array.
		/// </summary>
		private abstract class EntryNode
		{
			public SymbolEntry Entry;
			protected readonly long referenceOffset;
			private List<EntryNode> m_Children;
			private readonly bool m_IsDeclaration;
			private bool m_IsReferenced;

			protected bool IsProcessed { get; private set; }

			/// <summary>
			/// -1 until AssignIndices or SetIndex runs; FillEntries and FunctionIndex rely on it.
			/// </summary>
			private int m_Index = -1;

			public EntryNode(SymbolEntry entry, long reference, bool isDeclaration)
			{
				Entry = entry;
				referenceOffset = reference;
				m_IsDeclaration = isDeclaration;
			}

			public bool IsDropped { get; protected set; }

			protected virtual void ResolveExtent(SymbolBuilder builder)
			{
			}

			/// <summary>
			/// Runs once per node. A declaration nobody referenced keeps MergedFlag; a referenced
			/// declaration is dropped unless inline scopes are tracked and it is a resolved global,
			/// whose index the line index still needs.
			/// </summary>
			public void Resolve(SymbolBuilder builder)
			{
				if (IsProcessed)
					return;
				if (referenceOffset >= 0)
					ResolveReference(builder);
				ResolveExtent(builder);
				IsProcessed = true;

				if (m_IsDeclaration && !m_IsReferenced)
					Entry.Flags |= SymbolEntry.EntryFlags.MergedFlag;
				if (m_IsDeclaration && m_IsReferenced)
				{
					if (builder.m_InlineScopes == null || !Entry.IsResolvedGlobal)
						IsDropped = true;
				}
			}

			/// <summary>
			/// Marks and resolves the target before merging, so the target's own reference chain is
			/// already merged in when this entry copies its missing fields.
			/// </summary>
			protected virtual void ResolveReference(SymbolBuilder builder)
			{
				EntryNode target;
				if (builder.m_NodesByOffset.TryGetValue(referenceOffset, out target))
				{
					target.m_IsReferenced = true;
					target.Resolve(builder);
					Entry.Merge(target.Entry);
					// The target may have been processed before this reference was seen, so the
					// referenced-declaration outcome is applied here as well.
					if (target.m_IsDeclaration)
					{
						target.Entry.Flags = (byte)(target.Entry.Flags & ~SymbolEntry.EntryFlags.MergedFlag);
						if (builder.m_InlineScopes == null || !target.Entry.IsResolvedGlobal)
							target.IsDropped = true;
					}
				}
			}

			public IEnumerable<EntryNode> Children
			{
				get { return m_Children; }
			}

			public override string ToString()
			{
				return string.Format("{0} [{1}]", Entry, m_Index);
			}

			/// <summary>
			/// In hierarchical mode a node whose parent is an EntryNode becomes its child; a type
			/// descriptor parent, a null parent, or flat mode puts it among the roots.
			/// </summary>
			internal void Attach(CompilationUnit.IDieNode parent, List<EntryNode> rootNodes, bool hierarchical)
			{
				if (hierarchical && parent is EntryNode parentNode)
				{
					(parentNode.m_Children ?? (parentNode.m_Children = new List<EntryNode>())).Add(this);
					return;
				}
				rootNodes.Add(this);
			}

			/// <summary>
			/// Numbers every node of this list consecutively first, then recurses into each node's
			/// children, so siblings always get a contiguous run; returns the size of this list
			/// alone.
			/// </summary>
			public static int AssignIndices(IEnumerable<EntryNode> nodes, ref int nextIndex)
			{
				int start = nextIndex;
				foreach (EntryNode node in nodes)
					node.m_Index = nextIndex++;

				int count = nextIndex - start;
				foreach (EntryNode node in nodes)
				{
					if (node.m_Children != null)
						AssignIndices(node.m_Children, ref nextIndex);
				}
				return count;
			}

			/// <summary>
			/// Children must follow AssignIndices numbering, since only the first child's index and
			/// the count are stored and the rest are found by counting on.
			/// </summary>
			public void FillEntries(SymbolEntry[] entries)
			{
				if (m_Children != null && m_Children.Count > 0)
				{
					Entry.FirstChildIndex = m_Children[0].m_Index;
					Entry.ChildCount = m_Children.Count;
					foreach (EntryNode child in m_Children)
						child.FillEntries(entries);
				}
				entries[m_Index] = Entry;
			}

			public void SetIndex(int index)
			{
				m_Index = index;
			}

			/// <summary>
			/// Removes dropped nodes at every level; it must run before AssignIndices so no index
			/// points to a removed node.
			/// </summary>
			public void PruneDropped()
			{
				if (m_Children == null)
					return;
				m_Children.RemoveAll(node => node.IsDropped);
				foreach (EntryNode child in m_Children)
					child.PruneDropped();
			}

			public class FunctionNode : EntryNode, CompilationUnit.IDieNode
			{
				private readonly ulong m_HighPc;

				public FunctionNode(SymbolEntry entry, long reference, ulong highPc, bool isDeclaration)
					: base(entry, reference, isDeclaration)
				{
					m_HighPc = highPc;
				}

				public int EntryIndex
				{
					get { return m_Index; }
				}

				/// <summary>
				/// For an inlined function with a reference, adds this entry's relative offset as a
				/// call site of the referenced function's scope.
				/// </summary>
				protected override void ResolveReference(SymbolBuilder builder)
				{
					base.ResolveReference(builder);
					if (Entry.HasFlag(SymbolEntry.EntryFlags.FrameFlags.InlineFlag) && referenceOffset >= 0)
					{
						Dictionary<long, ScopeRecord> scopes = builder.m_InlineScopes;
						if (scopes == null)
							return;
						DataExtensions.GetOrInsertNew(scopes, referenceOffset).AddLine(Entry.Offset);
					}
				}

				/// <summary>
				/// Needs a usable start address and a nonzero high pc. Example: version 4, address
				/// 0x400, high pc 0x20 gives size 0x20 and a session range of 0x400 to 0x420.
				/// </summary>
				protected override void ResolveExtent(SymbolBuilder builder)
				{
					base.ResolveExtent(builder);
					if (Entry.EffectiveAddress != InvalidAddress && m_HighPc != 0)
					{
						Entry.Size = (uint)ComputeRangeLength(builder.m_Header.Version, Entry.EffectiveAddress, m_HighPc);
						builder.m_Session?.SetRange(Entry.EffectiveAddress, Entry.EffectiveAddress + Entry.Size);
					}
				}
			}

			public class VariableNode : EntryNode
			{
				public VariableNode(SymbolEntry entry, long reference, bool isDeclaration)
					: base(entry, reference, isDeclaration)
				{
				}

				/// <summary>
				/// A reference to a declared struct member wins over a normal node: the variable
				/// takes its type, and its file and line only when it has no source location
				/// itself.
				/// </summary>
				protected override void ResolveReference(SymbolBuilder builder)
				{
					TypeDescriptor.StructTypeDescriptor.MemberRecord member;
					if (builder.m_DeclaredMembers.TryGetValue(referenceOffset, out member))
					{
						Entry.Type = member.Type;
						if (!Entry.HasSourceLocation && member.File.IsValid && member.Line > 0)
						{
							Entry.File = member.File;
							Entry.Line = member.Line;
						}
						return;
					}
					base.ResolveReference(builder);
				}
			}
		}

		/// <summary>
		/// Collects the call-site offsets of one abstract function together with the node it
		/// belongs to.
		/// </summary>
		private class ScopeRecord
		{
			private EntryNode.FunctionNode m_Function;

			public List<int> LineOffsets { get; private set; }

			public int FunctionIndex
			{
				// -1 when no function node was linked or its index was never assigned; such scopes
				// are left out of the line index.
				get { return m_Function?.EntryIndex ?? -1; }
			}

			internal void SetFunction(EntryNode.FunctionNode function)
			{
				m_Function = function;
			}

			internal void AddLine(int offset)
			{
				if (LineOffsets == null)
					LineOffsets = new List<int>();
				LineOffsets.Add(offset);
			}
		}
	}

	/// <summary>
	/// Addresses holds function entry indices in ascending order, Offsets the start of each
	/// function's run inside Deltas, and Deltas the varint-coded call-site offsets.
	/// </summary>
	public struct LineIndex
	{
		public readonly int[] Addresses;
		public readonly int[] Offsets;
		public readonly byte[] Deltas;

		public bool IsValid
		{
			get { return Addresses != null && Offsets != null && Deltas != null; }
		}

		public LineIndex(int[] addresses, int[] offsets, byte[] deltas)
		{
			Addresses = addresses;
			Offsets = offsets;
			Deltas = deltas;
		}

		/// <summary>
		/// Reads the two blocks Serialize writes: 8-byte pairs of index and position, then the
		/// delta bytes. An empty block on either side gives an invalid index.
		/// </summary>
		internal static LineIndex ReadFrom(BinaryReader reader)
		{
			byte[] table = reader.ReadBytes(reader.ReadInt32());
			byte[] deltas = reader.ReadBytes(reader.ReadInt32());
			if (table.Length == 0 || deltas.Length == 0)
				return default(LineIndex);

			int[] addresses = new int[table.Length / 8];
			int[] offsets = new int[table.Length / 8];
			for (int i = 0; i < addresses.Length; i++)
			{
				addresses[i] = BitConverter.ToInt32(table, i * 8);
				offsets[i] = BitConverter.ToInt32(table, i * 8 + 4);
			}
			return new LineIndex(addresses, offsets, deltas);
		}

		/// <summary>
		/// Packs each index/position pair into 8 bytes, the inverse of ReadFrom; an invalid index
		/// gives an empty array.
		/// </summary>
		public byte[] ToBytes()
		{
			if (!IsValid)
				return new byte[0];
			byte[] result = new byte[Addresses.Length * 8];
			for (int i = 0; i < Addresses.Length; i++)
			{
				BitConverter.GetBytes(Addresses[i]).CopyTo(result, i * 8);
				BitConverter.GetBytes(Offsets[i]).CopyTo(result, i * 8 + 4);
			}
			return result;
		}

		public override string ToString()
		{
			if (!IsValid)
				return "(empty)";
			return string.Format("({0} bytes)", Addresses.Length * 4 + Offsets.Length * 4 + Deltas.Length);
		}

		public IEnumerable<InlinedCallSite> GetRanges(SymbolTable table, int functionIndex)
		{
			if (IsValid)
			{
				// Needs Addresses sorted, which BuildSymbols ensures. A function's run ends where
				// the next one starts, or at the end of Deltas for the last one.
				int index = Array.BinarySearch(Addresses, functionIndex);
				if (index >= 0 && index < Addresses.Length)
				{
					if (index < Addresses.Length - 1)
						return EnumerateRanges(table, Offsets[index], Offsets[index + 1]);
					return EnumerateRanges(table, Offsets[index], Deltas.Length);
				}
			}
			return new InlinedCallSite[0];
		}

		private IEnumerable<InlinedCallSite> EnumerateRanges(SymbolTable table, int startPosition, int endPosition)
		{
			// The first varint is the scope offset; each later varint is a difference from the
			// previous call site. Example: bytes for 100, 20, 30 give call sites (100, 120) and
			// (100, 150).
			BinaryCursor cursor = new BinaryCursor(Deltas, startPosition, -1);
			int scopeOffset = cursor.ReadVarInt();
			int lineOffset = scopeOffset;
			while (cursor.position < endPosition)
			{
				lineOffset += cursor.ReadVarInt();
				yield return new InlinedCallSite(table, scopeOffset, lineOffset);
			}
		}

		internal class LineIndexBuilder
		{
			/// <summary>
			/// Entries without call sites or without a valid function index are skipped; entries
			/// must be added in ascending function index order for GetRanges to find them.
			/// </summary>
			public void AddEntry(int functionIndex, int scopeOffset, List<int> lineOffsets)
			{
				if (lineOffsets == null)
					return;
				if (functionIndex < 0)
					return;

				int position = (int)m_Stream.Position;
				// The first difference is taken from the scope offset itself, matching how
				// EnumerateRanges adds up from the same start.
				int previous = scopeOffset;
				StreamHelper.WriteVarInt(m_Stream, scopeOffset);
				foreach (int lineOffset in lineOffsets)
				{
					StreamHelper.WriteVarInt(m_Stream, lineOffset - previous);
					previous = lineOffset;
				}
				m_FunctionIndices.Add(functionIndex);
				m_Positions.Add(position);
			}

			public LineIndex Build()
			{
				if (m_FunctionIndices.Count != 0)
					return new LineIndex(m_FunctionIndices.ToArray(), m_Positions.ToArray(), m_Stream.ToArray());
				return default(LineIndex);
			}

			private List<int> m_FunctionIndices = new List<int>();
			private List<int> m_Positions = new List<int>();
			private MemoryStream m_Stream = new MemoryStream();
		}
	}

	/// <summary>
	/// Collects every variable DIE (and parameters if asked) that the walk reaches; the second
	/// visit flag is true only for lexical blocks.
	/// </summary>
	internal class DeclarationCollector : CompilationUnit.IDieVisitor
	{
		private bool m_IncludeParameters;
		private List<CompilationUnit.DebugEntry> m_Declarations = new List<CompilationUnit.DebugEntry>();

		public DeclarationCollector(bool includeParameters)
		{
			m_IncludeParameters = includeParameters;
		}

		public CompilationUnit.VisitFlags GetFlags(dwarf_tag tag)
		{
			return CompilationUnit.CreateVisitFlags(true, IsLexicalBlock(tag));
		}

		public CompilationUnit.IDieNode Enter(long offset, long nextOffset, CompilationUnit.DebugEntry die, CompilationUnit.IDieNode parent)
		{
			if (IsVariableOrParameter(die.Tag, m_IncludeParameters))
				m_Declarations.Add(die);
			return null;
		}

		internal IEnumerable<CompilationUnit.DebugEntry> Declarations
		{
			get { return m_Declarations; }
		}
	}

	/// <summary>
	/// Finds the inlined subroutine whose range contains an address. When several contain it, the
	/// one with the highest low pc (the latest when tied) wins, which favors the innermost inlined
	/// call.
	/// </summary>
	internal class InlinedSiteFinder : CompilationUnit.IDieVisitor
	{
		private ulong m_Address;
		private readonly ushort m_Version;
		private ulong m_BestLowPc;

		public CompilationUnit.DebugEntry Found { get; private set; }

		public InlinedSiteFinder(ulong address, ushort version)
		{
			m_Address = address;
			m_Version = version;
		}

		public CompilationUnit.VisitFlags GetFlags(dwarf_tag tag)
		{
			return CompilationUnit.CreateVisitFlags(true, IsLexicalBlock(tag) || tag == dwarf_tag.DW_TAG_inlined_subroutine);
		}

		public CompilationUnit.IDieNode Enter(long offset, long nextOffset, CompilationUnit.DebugEntry die, CompilationUnit.IDieNode parent)
		{
			if (die.Tag == dwarf_tag.DW_TAG_inlined_subroutine)
			{
				ulong lowPc = InvalidAddress;
				ulong highPc = InvalidAddress;
				foreach (AddressAttribute attr in DataExtensions.EnsureNotNull<DebugAttribute>(die.Attributes).OfType<AddressAttribute>())
				{
					if (attr.Name == dwarf_attribute.DW_AT_low_pc)
						lowPc = attr.GetAddress();
					if (attr.Name == dwarf_attribute.DW_AT_high_pc)
						highPc = attr.GetAddress();
				}

				if (lowPc != InvalidAddress && highPc != InvalidAddress)
				{
					// The end is inclusive, so an address equal to low pc plus the length still
					// matches.
					ulong end = lowPc + ComputeRangeLength(m_Version, lowPc, highPc);
					if (m_Address >= lowPc && m_Address <= end && lowPc >= m_BestLowPc)
					{
						Found = die;
						m_BestLowPc = lowPc;
					}
				}
			}
			return null;
		}
	}

	/// <summary>
	/// Bits of the record layout, stored with the table; see SymbolEntry.GetEntrySize for what each
	/// adds.
	/// </summary>
	[Flags]
	public enum SymbolFlags
	{
		None = 0,
		HasHierarchy = 1,
		HasOffset = 2,
	}
}
