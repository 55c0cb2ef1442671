/*
 * Builds DWARF readers for an ELF file: location lists, call frame info, debug info parsers and
 * function scopes. It also maps a source file and line to the machine addresses that best match
 * it, then to the ELF symbols holding those addresses. FindSymbolsByName visits each compilation
 * unit that lists the file and reads its base directory from the unit's first entry. It then
 * parses and runs the unit's line program, feeding each row to a CompilationUnitMatcher. The two
 * location list readers cache the parsed list and lock the shared section stream while they move
 * its position. Failures inside a unit or an address are passed to ErrorOccurred and skipped, so
 * one bad unit does not end the search.
 */
#region Using Directives

using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

#endregion

#region DwarfSymbolLocator

public class DwarfSymbolLocator
{
  #region Private data

  internal readonly AbbreviationDeclaration[] DefaultAbbreviations = AbbreviationDeclaration.CreateDefaults();
  internal readonly UnwindTable.Instruction[] DefaultFrameTables = UnwindTable.Instruction.CreateTable();

  #endregion

  #region Construction

  public DwarfSymbolLocator()
  {
  }

  #endregion

  #region Events

  public event Action<string> MessageLogged;
  public event Action<Exception, string> ErrorOccurred;

  /// <summary>
  /// The null-conditional invoke makes logging do nothing when no handler is attached.
  /// </summary>
  internal void OnMessageLogged(string message)
  {
    MessageLogged?.Invoke(message);
  }

  /// <summary>
  /// Public so objects that are handed this locator can report an error and carry on instead of
  /// throwing.
  /// </summary>
  public void OnErrorOccurred(Exception exception, string context)
  {
    ErrorOccurred?.Invoke(exception, context);
  }

  #endregion

  #region Public

  /// <summary>
  /// Picks the section by DWARF version: DWARF 5 uses .debug_loclists with indexed addresses, older
  /// units use .debug_loc. Returns null when that section is absent, because the stream is
  /// requested with required set to false.
  /// </summary>
  public IChunkReader GetLocationList(DwarfElfFile file, int offset, bool isDwarf5)
  {
    if (isDwarf5)
    {
      ElfReader.SectionStream stream = file.GetSectionStream(".debug_loclists", false);
      if (stream != null)
        return new LocationListsReader(stream, offset, false, file.CreateAddressReader());
    }
    else
    {
      ElfReader.SectionStream stream = file.GetSectionStream(".debug_loc", false);
      if (stream != null)
        return new LocationListReader(stream, offset);
    }
    return null;
  }

  /// <summary>
  /// With required set to false, a file without .debug_frame yields null instead of a table.
  /// </summary>
  public UnwindTable FindCallFrameInfo(ElfReader reader, int offset, bool required = true)
  {
    ElfReader.SectionStream stream = reader.GetSectionStream(".debug_frame", required);
    if (stream == null)
      return null;
    return new UnwindTable(this, stream, offset, reader.IsBigEndian);
  }

  /// <summary>
  /// Reads a unit from an in-memory buffer, taking the address size and 32/64-bit offset format
  /// from the unit header.
  /// </summary>
  public DebugInfoParser CreateInfoParser(byte[] data, SymbolTable.UnitHeader header, bool bigEndian)
  {
    DwarfReader dwarfReader = new DwarfReader(data, header.AddressSize, bigEndian, header.IsDwarf64);
    return new DebugInfoParser(this, dwarfReader);
  }

  /// <summary>
  /// Reads straight from the .debug_info section starting at offset; byte order comes from the ELF
  /// reader rather than a caller flag.
  /// </summary>
  public DebugInfoParser CreateInfoParser(ElfReader reader, long offset, SymbolTable.UnitHeader header)
  {
    DwarfReader dwarfReader = new DwarfReader(reader.GetSectionStream(".debug_info", true), offset, -2L, header.AddressSize, reader.IsBigEndian, header.IsDwarf64);
    return new DebugInfoParser(this, dwarfReader);
  }

  public FunctionScope CreateFunctionScope(DwarfElfFile file, ElfSymbolTable symbols, SymbolTable table, int offset, string name, bool flag)
  {
    return new FunctionScope(file, symbols, this, table, offset, name, flag);
  }

  /// <summary>
  /// Unpacks the combined symbol's table entry into the offset, short name and flag that the other
  /// overload takes.
  /// </summary>
  public FunctionScope CreateFunctionScope(DwarfElfFile file, ElfSymbolTable symbols, ElfSymbolTable.CombinedSymbol symbol)
  {
    SymbolTable.SymbolEntry entry = symbol.Location.Entry;
    return new FunctionScope(file, symbols, this, symbol.Location.Table, entry.Offset, entry.ShortName, entry.HasFlag(8));
  }

  /// <summary>
  /// Returns null when the target file name normalizes to empty; otherwise returns an array,
  /// possibly empty. Each match carries the symbol, the offset of the address inside it and the
  /// line actually chosen.
  /// </summary>
  public ElfSymbolTable.SymbolMatch[] FindSymbolsByName(DwarfElfFile file, ElfSymbolTable symbols, FunctionSymbol target)
  {
    SymbolSearchContext context = new SymbolSearchContext();
    context.Target = target;
    List<ElfSymbolTable.SymbolMatch> result = new List<ElfSymbolTable.SymbolMatch>();
    context.NormalizedName = SourcePathResolver.Normalize(context.Target.FileName);
    if (string.IsNullOrEmpty(context.NormalizedName))
      return null;

    // Keyed by address, so an address found in more than one unit keeps the line from the last
    // unit that produced it.
    Dictionary<ulong, int> addressLines = new Dictionary<ulong, int>();
    // Distinct makes sure a unit listed several times for the same file is searched only once.
    foreach (int unitIndex in symbols.Dwarf.FileIndex.FindUnits(context.Target.FileName).EnsureNotNull().Distinct())
    {
      try
      {
        CompilationUnitMatcher matcher = new CompilationUnitMatcher();
        matcher.Context = context;
        SymbolTable table = symbols.Dwarf.Units[unitIndex];
        CompilationUnit.DebugInfoReader infoReader = table.CreateSourceLocator(file);
        string compilationDir = null;
        LineProgramHeader state;
        // Kept in its own try so that a unit without a readable DW_AT_comp_dir is still searched,
        // with "." as its base directory.
        try
        {
          long entryOffset = (long)infoReader.Unit.FirstDieOffset;
          compilationDir = infoReader.ReadEntry(ref entryOffset).GetString(DwarfConstants.dwarf_attribute.DW_AT_comp_dir, file);
        }
        catch (Exception ex)
        {
          OnErrorOccurred(ex, "failed to read the base directory for " + table.Name);
        }

        state = new LineProgramHeader();
        LineProgram.Parse(file.DebugLine.OpenStream(true), table.Header.LineProgramOffset, compilationDir ?? ".", file, infoReader.Unit, table.Name, state);
        // 65535 acts as a "no file yet" value, so the first row makes the matcher look up and
        // compare its file name.
        matcher.LastFileIndex = 65535;
        matcher.FileMatches = false;
        if (state.HasLines)
        {
          // Starting at int.MaxValue lets the first statement row at or after the target line
          // qualify.
          matcher.BestLine = int.MaxValue;
          matcher.Addresses = new List<ulong>();
          matcher.Matched = false;
          LineProgramRunner.Execute(state, file.DebugLine.OpenStream(true), new LineProgramRunner.LineCallbacks.RecordHandler(matcher.HandleLineRecord));
          // Every address kept for this unit is recorded with the unit's final best line.
          foreach (ulong address in matcher.Addresses)
            addressLines[address] = matcher.BestLine;
        }
      }
      catch (Exception ex)
      {
        OnErrorOccurred(ex, string.Format("failed to search compilation unit #{0} for {1}", unitIndex, context.Target));
      }
    }

    foreach (KeyValuePair<ulong, int> pair in addressLines)
    {
      try
      {
        ElfSymbolTable.CombinedSymbol symbol = symbols.FindSymbol(pair.Key);
        // Skips addresses with no covering symbol, and addresses below the symbol start, where the
        // unsigned subtraction below would wrap.
        if (!symbol.IsFound)
          continue;
        if (pair.Key < symbol.Address)
          continue;
        // The offset inside the symbol: address 0x1010 in a symbol at 0x1000 gives 0x10.
        result.Add(new ElfSymbolTable.SymbolMatch(symbol, pair.Key - symbol.Address, pair.Value));
      }
      catch (Exception ex)
      {
        OnErrorOccurred(ex, string.Format("failed to find a symbol matching 0x{0:x8}", pair.Key));
      }
    }
    return result.ToArray();
  }

  #endregion //#region Public

  #region Private classes

  /// <summary>
  /// Search input shared by every unit's matcher; the name is normalized once so each row's file
  /// name can be compared directly.
  /// </summary>
  private sealed class SymbolSearchContext
  {
    public string NormalizedName;
    public FunctionSymbol Target;
  }

  /// <summary>
  /// Per-unit state for one run of the line program: the file index last seen and whether it
  /// matches, the best line so far and the addresses found for it.
  /// </summary>
  private sealed class CompilationUnitMatcher
  {
    public ushort LastFileIndex;
    public bool FileMatches;
    public int BestLine;
    public List<ulong> Addresses;
    public bool Matched;
    public SymbolSearchContext Context;

    internal void HandleLineRecord(LineProgramRunner.LineCallbacks.LineRecordKind kind, long offset, LineProgramRunner.LineCallbacks.LineRecord record)
    {
      if (kind != LineProgramRunner.LineCallbacks.LineRecordKind.Row)
        return;

      // The file name is resolved and normalized only when the file index changes between rows.
      if (record.FileIndex != LastFileIndex)
      {
        LastFileIndex = record.FileIndex;
        string fileName = record.Program.GetFileName(record.FileIndex);
        FileMatches = SourcePathResolver.Normalize(fileName) == Context.NormalizedName;
      }

      if (record.IsStatement)
      {
        if (FileMatches && record.Line >= Context.Target.Line && record.Line <= BestLine)
        {
          if (record.Line < BestLine)
            Addresses.Clear();
          // After a clear the list is empty, so the first row of the new lower line is always
          // added.
          if (!Matched || Addresses.Count == 0)
            Addresses.Add(record.Address);
          BestLine = record.Line;
          Matched = true;
          return;
        }
        // Any statement row that does not qualify ends the current run, so the next qualifying row
        // at BestLine adds its address too; non-statement rows leave the run unchanged.
        Matched = false;
      }
    }
  }

  #endregion
}

#endregion

#region LocationListReader

/// <summary>
/// Reads one location list of .debug_loc (DWARF 2 to 4): start and end address pairs, each
/// followed by a 2-byte length and the location expression. An all-ones start sets a new base
/// address; two zeros end the list. Addresses are offsets from the base, which starts at 0.
/// </summary>
public class LocationListReader : IChunkReader
{
  readonly ElfReader.SectionStream _Stream;
  readonly long _Offset;
  MemoryChunk[] _Entries;

  public LocationListReader(ElfReader.SectionStream stream, long offset)
  {
    _Stream = stream;
    _Offset = offset;
  }

  /// <summary>
  /// The entries whose address range overlaps size bytes from address. With cached set, the
  /// list read by an earlier call is used again.
  /// </summary>
  public MemoryChunk[] ReadChunks(long address, ulong size, bool cached)
  {
    // The list is parsed again whenever caching is off, and on the first call in every case.
    if (_Entries == null || !cached)
      _Entries = ReadList();
    return LocationLists.Overlapping(_Entries, (ulong)address, size);
  }

  MemoryChunk[] ReadList()
  {
    var result = new List<MemoryChunk>();
    bool is64Bit = _Stream.Is64Bit;
    // The base-address marker is all ones at the ELF class's address width, for example 0xFFFFFFFF
    // in a 32-bit file.
    ulong baseSelector = is64Bit ? ulong.MaxValue : uint.MaxValue;
    ulong baseAddress = 0;
    // Locking the stream keeps other code that locks the same stream from moving its position
    // while the list is read.
    lock (_Stream)
    {
      _Stream.Position = _Offset;
      while (!_Stream.AtEnd)
      {
        ulong start = _Stream.ReadUIntPointer(is64Bit);
        ulong end = _Stream.ReadUIntPointer(is64Bit);
        if (start == 0 && end == 0)
          break;
        // In a base entry, the second word holds the new base address and there is no expression
        // after it.
        if (start == baseSelector)
        {
          baseAddress = end;
          continue;
        }
        var data = new byte[_Stream.ReadUInt16()];
        _Stream.Read(data, 0, data.Length);
        // Range words are relative to the current base: base 0x400000 with start 0x10 and end 0x20
        // gives 0x400010 to 0x400020.
        result.Add(new MemoryChunk { Start = baseAddress + start, End = baseAddress + end, Data = data });
      }
    }
    return result.ToArray();
  }
}

#endregion

#region LocationListsReader

/// <summary>
/// Reads one location list of .debug_loclists (DWARF 5). Each entry starts with a DW_LLE code;
/// indexed addresses are looked up in .debug_addr through the address reader, and each range is
/// followed by the ULEB128 length of its location expression. Offset pairs count from the base
/// address, which starts at 0.
/// </summary>
public class LocationListsReader : IChunkReader
{
  /// <summary>
  /// Entry codes in DWARF 5 numbering; the switch below handles each of the nine.
  /// </summary>
  const byte DW_LLE_end_of_list = 0, DW_LLE_base_addressx = 1, DW_LLE_startx_endx = 2, DW_LLE_startx_length = 3,
    DW_LLE_offset_pair = 4, DW_LLE_default_location = 5, DW_LLE_base_address = 6, DW_LLE_start_end = 7,
    DW_LLE_start_length = 8;

  readonly ElfReader.SectionStream _Stream;
  readonly long _Offset;
  readonly IAddressTableReader _AddressReader;
  MemoryChunk[] _Entries;

  /// <summary>
  /// isDwarf64 is the unit's offset size; no location list entry holds an offset, so the
  /// address size comes from the ELF class.
  /// </summary>
  public LocationListsReader(ElfReader.SectionStream stream, long offset, bool isDwarf64, IAddressTableReader addressReader)
  {
    _Stream = stream;
    _Offset = offset;
    _AddressReader = addressReader;
  }

  /// <summary>
  /// The entries whose address range overlaps size bytes from address. With cached set, the
  /// list read by an earlier call is used again.
  /// </summary>
  public MemoryChunk[] ReadChunks(long address, ulong size, bool cached)
  {
    if (_Entries == null || !cached)
      _Entries = ReadList();
    return LocationLists.Overlapping(_Entries, (ulong)address, size);
  }

  MemoryChunk[] ReadList()
  {
    var result = new List<MemoryChunk>();
    bool is64Bit = _Stream.Is64Bit;
    // Size in bytes passed to the address reader for .debug_addr lookups, taken from the ELF
    // class: 8 for 64-bit, 4 otherwise.
    byte addressSize = (byte)(is64Bit ? 8 : 4);
    ulong baseAddress = 0;
    lock (_Stream)
    {
      _Stream.Position = _Offset;
      while (!_Stream.AtEnd)
      {
        byte kind = (byte)_Stream.ReadByte();
        ulong start, end;
        switch (kind)
        {
          case DW_LLE_end_of_list:
            // Returns at once, so bytes after the end-of-list code are never read.
            return result.ToArray();
          case DW_LLE_base_addressx:
            baseAddress = _AddressReader.ReadAddress(_Stream.ReadUnsignedLeb(), addressSize);
            // Base entries only set the base used by later offset pairs; they produce no chunk and
            // have no expression.
            continue;
          case DW_LLE_base_address:
            baseAddress = _Stream.ReadUIntPointer(is64Bit);
            continue;
          case DW_LLE_startx_endx:
            start = _AddressReader.ReadAddress(_Stream.ReadUnsignedLeb(), addressSize);
            end = _AddressReader.ReadAddress(_Stream.ReadUnsignedLeb(), addressSize);
            break;
          case DW_LLE_startx_length:
            start = _AddressReader.ReadAddress(_Stream.ReadUnsignedLeb(), addressSize);
            end = start + _Stream.ReadUnsignedLeb();
            break;
          case DW_LLE_offset_pair:
            // Offset pairs are ULEB128 values added to the current base, which is 0 until a base
            // entry appears.
            start = baseAddress + _Stream.ReadUnsignedLeb();
            end = baseAddress + _Stream.ReadUnsignedLeb();
            break;
          case DW_LLE_default_location:
            // A default location spans the whole address space, so it overlaps every query.
            start = 0;
            end = ulong.MaxValue;
            break;
          case DW_LLE_start_end:
            start = _Stream.ReadUIntPointer(is64Bit);
            end = _Stream.ReadUIntPointer(is64Bit);
            break;
          case DW_LLE_start_length:
            start = _Stream.ReadUIntPointer(is64Bit);
            end = start + _Stream.ReadUnsignedLeb();
            break;
          default:
            // Position minus one points back at the unrecognized code byte.
            throw new Exception("Unknown location list entry kind " + kind + " at 0x" + (_Stream.Position - 1).ToString("x"));
        }
        var data = new byte[_Stream.ReadUnsignedLeb()];
        _Stream.Read(data, 0, data.Length);
        result.Add(new MemoryChunk { Start = start, End = end, Data = data });
      }
    }
    return result.ToArray();
  }
}

static class LocationLists
{
  /// <summary>
  /// Ranges are treated as half-open: an entry from 0x100 to 0x200 overlaps a query at 0x1F0 of
  /// size 0x10, but not one at 0x200, since the entry's end is excluded.
  /// </summary>
  public static MemoryChunk[] Overlapping(MemoryChunk[] entries, ulong address, ulong size)
  {
    var result = new List<MemoryChunk>();
    foreach (var entry in entries)
      if (entry.Start < address + size && address < entry.End)
        result.Add(entry);
    return result.ToArray();
  }
}

#endregion
