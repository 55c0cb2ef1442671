/*
 * Decodes DWARF unit headers and attribute values from a .debug_info stream and walks a unit's
 * entry tree for a visitor. ReadUnit parses one header, handling the 64-bit length escape and the
 * version 5 field order, and leaves the stream at the next unit so ReadAllUnits can loop.
 * ReadAttribute maps each form to a reader: scalars go through ReadScalarValue, blocks through
 * BlockAttribute.Read, strings and flags inline. WalkEntries drives these, asking the visitor per
 * tag how to treat each entry and tracking nesting with a stack. The stream position is the only
 * cursor, so each form must consume its bytes even when discarded.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Represents a single compilation unit header, missing only the length field.
/// </summary>
public partial class CompilationUnit
{
	/// <summary>
	/// Start of this unit in the .debug_info section
	/// </summary>
	public readonly ulong UnitOffset;

	/// <summary>
	/// Start of the first DIE in this unit
	/// </summary>
	public readonly ulong FirstDieOffset;

	/// <summary>
	/// End of this unit in the .debug_info section (i.e. start of next unit)
	/// </summary>
	private readonly ulong NextOffset;

	/// <summary>
	/// The version of the DWARF information for this unit.
	/// </summary>
	public readonly ushort Version;

	/// <summary>
	/// True if the ELF file is big-endian.
	/// </summary>
	public readonly bool IsBigEndian;

	/// <summary>
	/// If true, this is a 64-bit DWARF file. It really should not be different
	/// between various units in the same file, but we operate following the
	/// spec more precisely by using this unit-by-unit.
	/// </summary>
	public readonly bool Is64Bit;

	/// <summary>
	/// The abbreviation table unit for this compilation unit.
	/// </summary>
	public readonly ulong AbbrevOffset;

	/// <summary>
	/// An address size dependent on the target architecture.
	/// </summary>
	public readonly byte AddressSize;

	/// <summary>
	/// Width of section offsets in this unit, 4 for 32-bit DWARF and 8 for 64-bit; used for
	/// DW_FORM_ref_addr and DW_FORM_sec_offset.
	/// </summary>
	int OffsetSize => Is64Bit ? 8 : 4;

	public CompilationUnit(ulong UnitOffset, ulong FirstDieOffset, ulong NextOffset, bool is64Bit,
		ulong AbbrevOffset, byte AddressSize, ushort Version,
		bool isBigEndian)
	{
		this.UnitOffset = UnitOffset;
		this.FirstDieOffset = FirstDieOffset;
		this.NextOffset = NextOffset;
		this.Is64Bit = is64Bit;
		this.AbbrevOffset = AbbrevOffset;
		this.AddressSize = AddressSize;
		this.Version = Version;
		this.IsBigEndian = isBigEndian;
	}

	/// <summary>
	/// Reads 4 or 8 bytes depending on is64Bit, orders them through EndianHelper and widens a
	/// 32-bit value to ulong; DataDescription only names the field in the IOException thrown when
	/// the stream ends early.
	/// </summary>
	public static ulong ReadOffset(ElfReader.SectionStream reader, byte[] buf, bool is64Bit, bool isBigEndian, string DataDescription)
	{
		if (is64Bit)
		{
			if(reader.Read(buf, 0, 8) != 8)
				throw new System.IO.IOException("Cannot read DWARF " + DataDescription);
			EndianHelper.ReverseIfNeeded(isBigEndian, buf, 0, 8);
			return BitConverter.ToUInt64(buf, 0);
		}
		else
		{
			if(reader.Read(buf, 0, 4) != 4)
				throw new System.IO.IOException("Cannot read DWARF " + DataDescription);
			EndianHelper.ReverseIfNeeded(isBigEndian, buf, 0, 4);
			return BitConverter.ToUInt32(buf, 0);
		}
	}

	/// <summary>
	/// Parses the next header in the specified debug_info section; leaves the stream position at the start of the next unit.
	/// </summary>
	/// <param name="reader">Stream on the debug_info section.</param>
	/// <param name="isBigEndian">True if the ELF file is big-endian.</param>
	public static CompilationUnit ReadUnit(ElfReader.SectionStream reader, bool isBigEndian)
	{
		byte[] buf = new byte[8];

		// The unit's start, at its length field, becomes UnitOffset, the base that unit-relative
		// references are added to.
		long offset = reader.Position;

		if(reader.Read(buf, 0, 4) != 4)
			throw new System.IO.IOException("Cannot read DWARF compilation unit length");

		EndianHelper.ReverseIfNeeded(isBigEndian, buf, 0, 4);

		long unitLength = BitConverter.ToUInt32(buf, 0);
		bool is64Bit = false;

		// 0xffffffff is the escape for 64-bit DWARF: the real length follows in 8 bytes and every
		// offset field in this unit becomes 8 bytes wide.
		if(unitLength == 0xffffffff)
		{
			if(reader.Read(buf, 0, 8) != 8)
				throw new System.IO.IOException("Cannot read DWARF compilation unit length");
			
			EndianHelper.ReverseIfNeeded(isBigEndian, buf, 0, 8);
			unitLength = BitConverter.ToInt64(buf, 0);
			is64Bit = true;
		}

		// The length counts bytes after the length field, so the next unit is measured from the
		// current position: a 32-bit unit at 0x100 with length 0x50 ends at 0x104 + 0x50 = 0x154.
		long nextOffset = reader.Position + unitLength;

		if(reader.Read(buf, 0, 2) != 2)
			throw new System.IO.IOException("Cannot read DWARF compilation unit version");
		
		EndianHelper.ReverseIfNeeded(isBigEndian, buf, 0, 2);
		ushort version = BitConverter.ToUInt16(buf, 0);
		ulong abbrevOffset;
		byte addrSize;

		// Version 5 puts the unit type and address size before the abbreviation offset; older
		// versions put the address size after it.
		if (version >= 5)
		{
			byte unitType = (byte)reader.ReadByte(); // unit type
			addrSize = (byte)reader.ReadByte();

			abbrevOffset = ReadOffset(reader, buf, is64Bit, isBigEndian, "abbreviation table offset");

			// Extra header fields of these unit types are skipped so that dieStart lands on the
			// first entry: type units carry an 8-byte signature plus an offset of OffsetSize
			// width, the others an 8-byte unit ID.
			if (unitType == 2 || unitType == 6) // DW_UT_type, DW_UT_split_type: type signature and type offset
				reader.Seek(8 + (is64Bit ? 8 : 4), System.IO.SeekOrigin.Current);
			else if (unitType == 4 || unitType == 5) // DW_UT_skeleton, DW_UT_split_compile: unit ID
				reader.Seek(8, System.IO.SeekOrigin.Current);
		}
		else
		{
			abbrevOffset = ReadOffset(reader, buf, is64Bit, isBigEndian, "abbreviation table offset");
			addrSize = (byte)reader.ReadByte();
		}


		// Other address sizes throw here, before any entry of the unit is read.
		if(addrSize != 4 && addrSize != 2 && addrSize != 8)
			throw new Exception(string.Format("Unsupported DWARF address size ({0}) @{1}+{2}", addrSize, reader, offset));

		// Recorded before the jump below, since that jump loses the position after the header.
		ulong dieStart = (ulong)reader.Position;

		// Jumping to the end of the unit, however much of the header was read, leaves the stream
		// where the next header starts.
		reader.Position = nextOffset;

		return new CompilationUnit((ulong)offset, dieStart, (ulong)nextOffset, is64Bit, abbrevOffset, addrSize, version, isBigEndian);
	}

	/// <summary>
	/// Reads all the compilation unit headers from the specified reader.
	/// </summary>
	public static CompilationUnit[] ReadAllUnits(ElfReader.SectionStream reader, bool isBigEndian)
	{
		List<CompilationUnit> units = new List<CompilationUnit>();
		// Each ReadUnit advances by a whole unit, so headers are read back to back until the
		// section ends; a truncated header throws an IOException.
		while(!reader.AtEnd)
			units.Add(ReadUnit(reader, isBigEndian));
		return units.ToArray();
	}

	/// <summary>
	/// Reads a prefix of a chunk of data, chunkPrefixSize == 0 FOR ULEB encoded
	/// integers, so anything other than 0 must be passed as FIXED-byte width.
	/// </summary>
	static uint ReadChunkPrefix(ElfReader.SectionStream reader, int chunkPrefixSize, byte[] intBuf)
	{			
		// The result is the payload length in bytes; e.g. a DW_FORM_block1 prefix byte 0x05 means
		// 5 payload bytes follow.
		if(chunkPrefixSize == 0) // handles the 0 for ULEB128
		{
			return reader.ReadUnsignedLeb();
		}
		else if(chunkPrefixSize == 1)
		{
			return (uint)(reader.ReadByte() & 0xff);
		}
		else if(chunkPrefixSize == 2)
		{
			if(reader.Read(intBuf, 0, 2) != 2)
				throw new System.IO.IOException("Cannot read DWARF block size from the ELF file");
			return BitConverter.ToUInt16(intBuf, 0);
		}
		else if(chunkPrefixSize == 4)
		{
			if(reader.Read(intBuf, 0, 4) != 4)
				throw new System.IO.IOException("Cannot read DWARF block size from the ELF file");
			return BitConverter.ToUInt32(intBuf, 0);
		}
		else throw new Exception("Invalid prefix size: " + chunkPrefixSize);
	}

	static byte[] ReadChunk(ElfReader.SectionStream reader, uint chunkSize, bool skipPayload)
	{
		// Skipping seeks past the payload without reading it and returns null, which
		// BlockAttribute.Read passes on as a null attribute.
		if(skipPayload)
		{
			reader.Seek(chunkSize, System.IO.SeekOrigin.Current);
			return null;
		}

		// Checking against the bytes left before allocating makes an oversized length fail with an
		// IOException instead of allocating a large array.
		if(chunkSize > reader.Length - reader.Position)
			throw new System.IO.IOException("Cannot read DWARF block data of size " + chunkSize + " from the ELF file");

		byte[] ret = new byte[chunkSize];
		if(reader.Read(ret, 0, (int)chunkSize) != chunkSize)
			throw new System.IO.IOException("Cannot read DWARF block data of size " + chunkSize + " from the ELF file");
		return ret;
	}

	/// <summary>
	/// Reads the scalar value as defined by the DW_FORM_* (https://docs.oracle.com/cd/E23824_01/html/819-0690/chapter6-44.html)
	/// directives that have additional data in the .debug_info section. Reference forms produce reference attributes
	/// relative to the start of this unit, other forms produce plain value attributes.
	/// 
	/// Returns null if skipPayload is true
	/// </summary>
	DebugEntry.DebugAttribute ReadScalarValue(ElfReader.SectionStream reader, DwarfConstants.dwarf_attribute attribute, int scalarSize, byte[] buf, 
		bool isSigned, bool skipPayload, DebugEntry.DebugAttribute.AttributeForm form = DebugEntry.DebugAttribute.AttributeForm.Default)
	{
		// Size 0 selects LEB128 encoding; the value is read before the skip check so the stream
		// always moves past it.
		if(scalarSize == 0)
		{
			if(isSigned)
			{
				// A signed LEB value is stored as int.
				int signedValue = (int)reader.ReadSignedLeb();
				if (skipPayload)
					return null;
				if (form == DebugEntry.DebugAttribute.AttributeForm.Reference)
					return new DebugEntry.DebugAttribute.ReferenceAttribute<int>(attribute, signedValue, form, UnitOffset);
				return new DebugEntry.DebugAttribute.ValueAttribute<int>(attribute, signedValue, form);
			}

			uint unsignedValue = reader.ReadUnsignedLeb();
			if (skipPayload)
				return null;
			if (form == DebugEntry.DebugAttribute.AttributeForm.Reference)
				return new DebugEntry.DebugAttribute.ReferenceAttribute<uint>(attribute, unsignedValue, form, UnitOffset);
			return new DebugEntry.DebugAttribute.ValueAttribute<uint>(attribute, unsignedValue, form);
		}
		// Position of the value bytes, kept as StreamOffset for RangeListAttribute.
		long position = reader.Position;
		// The bytes are consumed before the skip check for the same reason as the LEB case.
		if (reader.Read(buf, 0, scalarSize) != scalarSize)
			throw new System.IO.IOException("Cannot read a DW_FORM_addr entry from the ELF file");
		if (skipPayload)
			return null;
		// A single byte has no byte order to adjust.
		if (scalarSize > 1)
			EndianHelper.ReverseIfNeeded(IsBigEndian, buf, 0, scalarSize);
		// The result type follows width, signedness and form: data2 bytes 34 12 in a little-endian
		// file give ValueAttribute<ushort> 0x1234, while ref2 with the same bytes gives
		// ReferenceAttribute<ushort>, whose GetAddress adds UnitOffset.
		switch (scalarSize)
		{
			case 1:
				return form == DebugEntry.DebugAttribute.AttributeForm.Reference
					? isSigned
						? new DebugEntry.DebugAttribute.ReferenceAttribute<sbyte>(attribute, (sbyte) buf[0], form, UnitOffset)
						: new DebugEntry.DebugAttribute.ReferenceAttribute<byte>(attribute, buf[0], form, UnitOffset)
					: isSigned
						? new DebugEntry.DebugAttribute.ValueAttribute<sbyte>(attribute, (sbyte) buf[0], form)
						: new DebugEntry.DebugAttribute.ValueAttribute<byte>(attribute, buf[0],
							form);
			case 2:
				return form == DebugEntry.DebugAttribute.AttributeForm.Reference
					? isSigned
						? new DebugEntry.DebugAttribute.ReferenceAttribute<short>(attribute,
								BitConverter.ToInt16(buf, 0), form, UnitOffset)
						: new DebugEntry.DebugAttribute.ReferenceAttribute<ushort>(attribute,
								BitConverter.ToUInt16(buf, 0), form, UnitOffset)
					: isSigned
						? new DebugEntry.DebugAttribute.ValueAttribute<short>(attribute, BitConverter.ToInt16(buf, 0),
								form)
						: new DebugEntry.DebugAttribute.ValueAttribute<ushort>(attribute, BitConverter.ToUInt16(buf, 0),
								form);
			case 4:
				if(form == DebugEntry.DebugAttribute.AttributeForm.Reference)
					return
						isSigned
							? new DebugEntry.DebugAttribute.ReferenceAttribute<int>(attribute,
								BitConverter.ToInt32(buf, 0), form, UnitOffset)
							: new DebugEntry.DebugAttribute.ReferenceAttribute<uint>(attribute,
								BitConverter.ToUInt32(buf, 0), form, UnitOffset);
				
				if(isSigned)
					return new DebugEntry.DebugAttribute.ValueAttribute<int>(attribute, BitConverter.ToInt32(buf, 0),
						form);
				
				// Unsigned 4-byte DW_AT_ranges values, from DW_FORM_data4 or DW_FORM_sec_offset in
				// 32-bit units, become RangeListAttribute carrying the width and position.
				if (attribute == DwarfConstants.dwarf_attribute.DW_AT_ranges)
					return new DebugEntry.DebugAttribute.RangeListAttribute<uint>(attribute,
						BitConverter.ToUInt32(buf, 0), form, scalarSize, (int) position);
				
				return new DebugEntry.DebugAttribute.ValueAttribute<uint>(attribute,
					BitConverter.ToUInt32(buf, 0), form);
			case 8:
				if(form == DebugEntry.DebugAttribute.AttributeForm.Reference)
					return isSigned
						? new DebugEntry.DebugAttribute.ReferenceAttribute<long>(attribute,
							BitConverter.ToInt64(buf, 0), form, UnitOffset)
						: new DebugEntry.DebugAttribute.ReferenceAttribute<ulong>(attribute,
							BitConverter.ToUInt64(buf, 0), form, UnitOffset);
				
				if (isSigned)
					return new DebugEntry.DebugAttribute.ValueAttribute<long>(attribute, BitConverter.ToInt64(buf, 0),
						form);
				
				// The same for 8-byte values, as DW_FORM_sec_offset produces in 64-bit units.
				if (attribute == DwarfConstants.dwarf_attribute.DW_AT_ranges)
					return new DebugEntry.DebugAttribute.RangeListAttribute<ulong>(attribute,
						BitConverter.ToUInt64(buf, 0), form, scalarSize, (int) position);

				return new DebugEntry.DebugAttribute.ValueAttribute<ulong>(attribute,
					BitConverter.ToUInt64(buf, 0), form);
			default:
				throw new Exception("Unsupported DWARF scalar size: " + AddressSize);
		}
	}

	/// <summary>
	/// With skipPayload each form still consumes its bytes and null is returned, for every form
	/// except DW_FORM_implicit_const, which has no bytes and is always built.
	/// </summary>
	internal DebugEntry.DebugAttribute ReadAttribute(ElfReader.SectionStream reader, AbbrevTable.FlatAttribute attribute, DwarfConstants.dwarf_form form, byte[] buf, bool skipPayload)
	{
		switch (form)
		{
			case DwarfConstants.dwarf_form.DW_FORM_addr:
				// Addresses use the width from the unit header and are read as unsigned, never as
				// references.
				return this.ReadScalarValue(reader, attribute.Type, AddressSize, buf, false, skipPayload);
			case DwarfConstants.dwarf_form.DW_FORM_strp:
			case DwarfConstants.dwarf_form.DW_FORM_line_strp:
				// String offsets follow the unit's offset size, 8 bytes in 64-bit DWARF.
				var strpPtrSize = 4;
				if(Is64Bit)
					strpPtrSize = 8;

				if(reader.Read(buf, 0, strpPtrSize) != strpPtrSize)
					throw new System.IO.IOException("Cannot read a DW_FORM_strp offset from the ELF file");

				if (skipPayload)
					return null;
				
				if (IsBigEndian)
					Array.Reverse(buf, 0, strpPtrSize);
				
				// Only the offset is stored; GetString later reads from .debug_line_str for
				// DW_FORM_line_strp and from .debug_str otherwise.
				return new DebugEntry.DebugAttribute.StringOffsetAttribute(attribute.Type,
					Is64Bit ? BitConverter.ToUInt64(buf, 0) : BitConverter.ToUInt32(buf, 0),
					form == DwarfConstants.dwarf_form.DW_FORM_line_strp);
			// For block1, block2 and block4 the number is the byte width of the length prefix;
			// DW_FORM_block and DW_FORM_exprloc use a ULEB prefix, and exprloc is marked as an
			// expression.
			case DwarfConstants.dwarf_form.DW_FORM_block1:
				return DebugEntry.DebugAttribute.BlockAttribute.Read(attribute.Type, reader, 1, buf, skipPayload);
			case DwarfConstants.dwarf_form.DW_FORM_block2:
				return DebugEntry.DebugAttribute.BlockAttribute.Read(attribute.Type, reader, 2, buf, skipPayload);
			case DwarfConstants.dwarf_form.DW_FORM_block4:
				return DebugEntry.DebugAttribute.BlockAttribute.Read(attribute.Type, reader, 4, buf, skipPayload);
			case DwarfConstants.dwarf_form.DW_FORM_block:
				return DebugEntry.DebugAttribute.BlockAttribute.Read(attribute.Type, reader, 0, buf, skipPayload);
			case DwarfConstants.dwarf_form.DW_FORM_exprloc:
				return DebugEntry.DebugAttribute.BlockAttribute.Read(attribute.Type, reader, 0, buf, skipPayload, true);
			case DwarfConstants.dwarf_form.DW_FORM_data1:
				return ReadScalarValue(reader, attribute.Type, 1, buf, false, skipPayload);
			case DwarfConstants.dwarf_form.DW_FORM_data2:
				return ReadScalarValue(reader, attribute.Type, 2, buf, false, skipPayload);
			case DwarfConstants.dwarf_form.DW_FORM_data4:
				return ReadScalarValue(reader, attribute.Type, 4, buf, false, skipPayload);
			case DwarfConstants.dwarf_form.DW_FORM_data8:
				return ReadScalarValue(reader, attribute.Type, 8, buf, false, skipPayload);
			// sdata and udata pass size 0, which selects signed or unsigned LEB128.
			case DwarfConstants.dwarf_form.DW_FORM_sdata:
				return ReadScalarValue(reader, attribute.Type, 0, buf, true, skipPayload);
			case DwarfConstants.dwarf_form.DW_FORM_udata:
				return ReadScalarValue(reader, attribute.Type, 0, buf, false, skipPayload);
			// The ref1 to ref_udata forms are unit-relative; the Reference form makes
			// ReadScalarValue add UnitOffset through ReferenceAttribute.
			case DwarfConstants.dwarf_form.DW_FORM_ref1:
				return ReadScalarValue(reader, attribute.Type, 1, buf, false, skipPayload,
					DebugEntry.DebugAttribute.AttributeForm.Reference);
			case DwarfConstants.dwarf_form.DW_FORM_ref2:
				return ReadScalarValue(reader, attribute.Type, 2, buf, false, skipPayload,
					DebugEntry.DebugAttribute.AttributeForm.Reference);
			case DwarfConstants.dwarf_form.DW_FORM_ref4:
				return ReadScalarValue(reader, attribute.Type, 4, buf, false, skipPayload,
					DebugEntry.DebugAttribute.AttributeForm.Reference);
			case DwarfConstants.dwarf_form.DW_FORM_ref8:
				return ReadScalarValue(reader, attribute.Type, 8, buf, false, skipPayload,
					DebugEntry.DebugAttribute.AttributeForm.Reference);
			case DwarfConstants.dwarf_form.DW_FORM_ref_udata:
				return ReadScalarValue(reader, attribute.Type, 0, buf, false, skipPayload,
					DebugEntry.DebugAttribute.AttributeForm.Reference);
			// ref_addr is already a section offset of OffsetSize width, so it stays a plain value
			// tagged RefAddr and no unit base is added.
			case DwarfConstants.dwarf_form.DW_FORM_ref_addr:
				return ReadScalarValue(reader, attribute.Type, this.OffsetSize, buf, false, skipPayload,
					DebugEntry.DebugAttribute.AttributeForm.RefAddr);
			case DwarfConstants.dwarf_form.DW_FORM_string:
				// The inline string is read even when skipped so the stream moves past its
				// terminating zero.
				if(skipPayload)
				{
					reader.ReadCString();
					return null;
				}
				return new DebugEntry.DebugAttribute.StringAttribute(attribute.Type, reader.ReadCString());
			case DwarfConstants.dwarf_form.DW_FORM_sec_offset:
				return ReadScalarValue(reader, attribute.Type, this.OffsetSize, buf, false, skipPayload,
					DebugEntry.DebugAttribute.AttributeForm.SecOffset);
			case DwarfConstants.dwarf_form.DW_FORM_flag:
				if (skipPayload)
				{
					// DW_FORM_flag is one byte; any nonzero value counts as true.
					reader.Seek(1, System.IO.SeekOrigin.Current);
					return null;
				}
				return new DebugEntry.DebugAttribute.FlagAttribute(attribute.Type, reader.ReadByte() != 0);
			// DW_FORM_flag_present takes no bytes; its presence in the abbreviation means true.
			case DwarfConstants.dwarf_form.DW_FORM_flag_present:
				return skipPayload
					? (DebugEntry.DebugAttribute) null
					: new DebugEntry.DebugAttribute.FlagAttribute(attribute.Type, true);
			// An 8-byte type signature, kept as a plain value tagged RefSig8.
			case DwarfConstants.dwarf_form.DW_FORM_ref_sig8:
				return ReadScalarValue(reader, attribute.Type, 8, buf, false, skipPayload,
					DebugEntry.DebugAttribute.AttributeForm.RefSig8);
			// The constant comes from the abbreviation entry (implicitLong) and no bytes are read
			// from .debug_info.
			case DwarfConstants.dwarf_form.DW_FORM_implicit_const:
				return new DebugEntry.DebugAttribute.ValueAttribute<long>(attribute.Type, attribute.implicitLong,
					DebugEntry.DebugAttribute.AttributeForm.ImplicitConst);
			default:
				// An unknown form throws, since its size is unknown and the stream could not be
				// moved past it.
				throw new Exception("Unsupported DWARF attribute form: " + attribute.FormPair);
		}
	}

	/// <summary>
	/// Example: (true, false) gives SkipEntry (2) and (true, true) gives 3; StopWalk is never set
	/// here.
	/// </summary>
	public static VisitFlags CreateVisitFlags(bool skipEntry, bool includeChildren)
	{
		VisitFlags flags = VisitFlags.None;
		if (skipEntry)
			flags |= VisitFlags.SkipEntry;
		if (includeChildren)
			flags |= VisitFlags.IncludeChildren;
		return flags;
	}

	public void WalkEntries(ElfReader.SectionStream reader, AbbrevTable abbrev, IDieVisitor visitor, long? startOffset = null)
	{
		// One list is reused across entries: it is cleared per entry and copied with ToArray into
		// each DebugEntry, so later entries do not change earlier ones.
		List<DebugEntry.DebugAttribute> attributes = new List<DebugEntry.DebugAttribute>();
		byte[] buf = new byte[8];
		// Without a start offset the walk begins at the unit's first entry.
		reader.Position = (long)(startOffset.HasValue ? (ulong)startOffset.Value : FirstDieOffset);
		// Holds the node Enter returned for each open entry with children, so Count is the current
		// nesting depth.
		System.Collections.Generic.Stack<IDieNode> parentStack = new Stack<IDieNode>();
		// Entries at this depth or deeper are read with skipPayload and the visitor is not asked
		// about them; int.MaxValue means no limit.
		int stopAtDepth = int.MaxValue;
		// Offset of the current top-level entry of this walk, passed to Enter as topLevelOffset.
		long parentDataStart = -1;
		bool stopped = false;

		// The loop ends at the unit end or after an entry whose flags set StopWalk; that entry is
		// still read and entered first.
		while ((ulong)reader.Position < this.NextOffset && !stopped)
		{
			long offsetInSection = reader.Position;
			uint abbrevIndex = reader.ReadUnsignedLeb();

			// A zero code closes the sibling list of the innermost open entry; with an empty stack
			// it returns when walking from a start offset and is passed over otherwise.
			if (abbrevIndex == 0)
			{
				if(parentStack.Count > 0)
					parentStack.Pop();
				else if (startOffset != null)
					return;
			}
			else
			{
				// Entries read with an empty stack are top-level for this walk.
				if (parentStack.Count == 0)
					parentDataStart = offsetInSection;

				var entry = abbrev.GetItem(abbrevIndex);
				attributes.Clear();

				bool skipPayload;
				// Below an entry whose children were declined, entries are skipped without asking
				// the visitor.
				if(parentStack.Count >= stopAtDepth)
					skipPayload = true;
				else
				{
					var flags = visitor.GetFlags(entry.Tag);
					skipPayload = (flags & VisitFlags.SkipEntry) == 0;
					// IncludeChildren lifts the limit, otherwise it becomes this depth plus one:
					// an entry at depth 2 without it sets stopAtDepth 3, its children at depth 3
					// are skipped, and its next sibling at depth 2 is asked again.
					if((flags & VisitFlags.IncludeChildren) != 0)
						stopAtDepth = int.MaxValue;
					else
						stopAtDepth = parentStack.Count + 1;
					if((flags & VisitFlags.StopWalk) != 0)
						stopped = true;
				}

				// Every attribute is read even when skipped, because that is what moves the stream
				// to the next entry.
				foreach (var ab in entry.Attributes)
				{
					var form = ab.FormPair; // i.e. the data type itself
					if (form == DwarfConstants.dwarf_form.DW_FORM_indirect)
						form = (DwarfConstants.dwarf_form)(byte) reader.ReadUnsignedLeb();

					var attrib = ReadAttribute(reader, ab, form, buf, skipPayload);
					if(!skipPayload)
						attributes.Add(attrib);
				}

				IDieNode outer = null;
				if(!skipPayload)
				{
					// The entry's NextOffset is the position after its attributes.
					var item = new DebugEntry(entry.Tag, attributes.ToArray(), entry.HasChildren, offsetInSection, reader.Position);

					// The parent is the node of the innermost open entry; it is null at top level
					// or when that entry was skipped.
					outer = visitor.Enter(offsetInSection, parentDataStart, item, (parentStack.Count == 0) ? null : parentStack.Peek());
				}
				// The node is pushed even when null, so each zero terminator pops a matching entry
				// and the stack depth stays in step with the nesting.
				if (entry.HasChildren)
					parentStack.Push(outer);
			}
		}
	}
}
