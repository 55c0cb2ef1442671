using System;
using System.IO;
using System.Text;
using static DwarfConstants;

/// <summary>
/// Reads the header of a unit's line-number program into a LineProgramHeader; the opcodes themselves
/// are run by LineProgramRunner.
/// </summary>
public class LineProgram
{
	public readonly LineProgramHeader State;

	LineProgram(LineProgramHeader state)
	{
		State = state;
	}

	/// <summary>
	/// A null state gets a new one.
	/// </summary>
	public static LineProgram Load(ElfReader.SectionStream stream, ulong offset, string compilationDir, DwarfElfFile elfFile, CompilationUnit unit, string unitName, LineProgramHeader state)
	{
		state = state ?? new LineProgramHeader();
		Parse(stream, offset, compilationDir, elfFile, unit, unitName, state);
		return new LineProgram(state);
	}

	public static void Parse(Stream stream, ulong offset, string compilationDir, DwarfElfFile elfFile, CompilationUnit unit, string unitName, LineProgramHeader state)
	{
		state.CompilationDir = compilationDir;
		state.UnitName = unitName;
		state.IsBigEndian = unit.IsBigEndian;
		state.AddressSize = unit.AddressSize;
		var reader = new DwarfReader(stream, (long)offset, stream.Length - (long)offset, unit.AddressSize, unit.IsBigEndian, false);
		ulong length = reader.ReadUint();
		state.Is64Bit = length == 0xffffffff;
		if (state.Is64Bit)
			length = reader.ReadUlong();
		long end = reader.Position + (long)length;
		state.Version = reader.ReadUshort();
		if (state.Version < 2 || state.Version > 5)
			throw new NotSupportedException("Unsupported line program version " + state.Version);
		if (state.Version >= 5)
		{
			state.AddressSize = reader.ReadOpcode();
			reader.ReadOpcode();
		}
		ulong headerLength = state.Is64Bit ? reader.ReadUlong() : reader.ReadUint();
		long programStart = reader.Position + (long)headerLength;
		state.MinimumInstructionLength = reader.ReadOpcode();
		if (state.Version >= 4)
			state.MaximumOperationsPerInstruction = reader.ReadOpcode();
		state.DefaultIsStatement = reader.ReadOpcode() != 0;
		state.LineBase = (sbyte)reader.ReadOpcode();
		state.LineRange = reader.ReadOpcode();
		state.OpcodeBase = reader.ReadOpcode();
		state.StandardOpcodeLengths = new byte[Math.Max(1, (int)state.OpcodeBase)];
		for (int i = 1; i < state.OpcodeBase; i++)
			state.StandardOpcodeLengths[i] = reader.ReadOpcode();

		state.Directories.Clear();
		state.FileTable.Clear();
		if (state.Version >= 5)
		{
			foreach (var entry in ReadEntries(reader, state, elfFile))
				state.Directories.Add(entry.Name);
			state.FileTable.AddRange(ReadEntries(reader, state, elfFile));
		}
		else
		{
			state.Directories.Add(compilationDir);
			for (string dir; (dir = ReadString(reader)).Length > 0; )
				state.Directories.Add(dir);
			state.FileTable.Add(default(LineProgramHeader.FileEntry));
			for (string name; (name = ReadString(reader)).Length > 0; )
			{
				state.FileTable.Add(new LineProgramHeader.FileEntry { Name = name, DirectoryIndex = (int)reader.ReadUnsignedLeb128() });
				reader.ReadUnsignedLeb128();
				reader.ReadUnsignedLeb128();
			}
		}
		state.ProgramStart = programStart;
		state.ProgramEnd = end;
		state.IsValid = true;
	}

	/// <summary>
	/// A DWARF 5 directory or file table: the entry format (content type and form pairs), then
	/// the entries. Only the path and the directory index are kept.
	/// </summary>
	static LineProgramHeader.FileEntry[] ReadEntries(DwarfReader reader, LineProgramHeader state, DwarfElfFile elfFile)
	{
		int formatCount = reader.ReadOpcode();
		var format = new ulong[formatCount * 2];
		for (int i = 0; i < format.Length; i++)
			format[i] = reader.ReadUnsignedLeb128();
		var entries = new LineProgramHeader.FileEntry[(int)reader.ReadUnsignedLeb128()];
		for (int e = 0; e < entries.Length; e++)
			for (int i = 0; i < formatCount; i++)
			{
				var form = (dwarf_form)format[i * 2 + 1];
				switch (format[i * 2])
				{
				case 1: // DW_LNCT_path
					entries[e].Name = ReadStringForm(reader, form, state, elfFile);
					break;
				case 2: // DW_LNCT_directory_index
					entries[e].DirectoryIndex = (int)ReadNumberForm(reader, form);
					break;
				default:
					SkipForm(reader, form, state);
					break;
				}
			}
		return entries;
	}

	static string ReadStringForm(DwarfReader reader, dwarf_form form, LineProgramHeader state, DwarfElfFile elfFile)
	{
		switch (form)
		{
		case dwarf_form.DW_FORM_string:
			return ReadString(reader);
		case dwarf_form.DW_FORM_line_strp:
		case dwarf_form.DW_FORM_strp:
			ulong offset = state.Is64Bit ? reader.ReadUlong() : reader.ReadUint();
			var section = (form == dwarf_form.DW_FORM_line_strp ? elfFile.DebugLineStr : elfFile.DebugStr).GetStream(true);
			section.Position = (long)offset;
			return ReadString(section);
		default:
			throw new NotSupportedException("Unsupported line table string form " + form);
		}
	}

	static ulong ReadNumberForm(DwarfReader reader, dwarf_form form)
	{
		switch (form)
		{
		case dwarf_form.DW_FORM_data1:
			return reader.ReadOpcode();
		case dwarf_form.DW_FORM_data2:
			return reader.ReadUshort();
		case dwarf_form.DW_FORM_data4:
			return reader.ReadUint();
		case dwarf_form.DW_FORM_data8:
			return reader.ReadUlong();
		case dwarf_form.DW_FORM_udata:
			return reader.ReadUnsignedLeb128();
		default:
			throw new NotSupportedException("Unsupported line table number form " + form);
		}
	}

	static void SkipForm(DwarfReader reader, dwarf_form form, LineProgramHeader state)
	{
		switch (form)
		{
		case dwarf_form.DW_FORM_data16:
			reader.ReadExactBytes(16);
			break;
		case dwarf_form.DW_FORM_block:
			reader.ReadExactBytes((int)reader.ReadUnsignedLeb128());
			break;
		case dwarf_form.DW_FORM_string:
			ReadString(reader);
			break;
		case dwarf_form.DW_FORM_line_strp:
		case dwarf_form.DW_FORM_strp:
			if (state.Is64Bit)
				reader.ReadUlong();
			else
				reader.ReadUint();
			break;
		default:
			ReadNumberForm(reader, form);
			break;
		}
	}

	static string ReadString(DwarfReader reader)
	{
		var bytes = new System.Collections.Generic.List<byte>();
		for (byte b; (b = reader.ReadOpcode()) != 0; )
			bytes.Add(b);
		return Encoding.UTF8.GetString(bytes.ToArray());
	}

	static string ReadString(Stream stream)
	{
		var bytes = new System.Collections.Generic.List<byte>();
		for (int b; (b = stream.ReadByte()) > 0; )
			bytes.Add((byte)b);
		return Encoding.UTF8.GetString(bytes.ToArray());
	}

	/// <summary>
	/// Gives each file of the table its index in the module's file list (fileIndexBase plus its
	/// own number) and hands the path to the resolver. Files that the filter leaves out map to
	/// -1, which reads back as no file.
	/// </summary>
	public int[] BuildFileMap(SourcePathResolver resolver, bool[] fileFilter, int fileIndexBase)
	{
		var map = new int[State.FileTable.Count];
		for (int i = 0; i < map.Length; i++)
		{
			string path = State.GetFileName((ushort)i);
			if (path == null || (fileFilter != null && (i >= fileFilter.Length || !fileFilter[i])))
			{
				map[i] = -1;
				continue;
			}
			map[i] = fileIndexBase + i;
			resolver?.Register(map[i], path);
		}
		return map;
	}
}
