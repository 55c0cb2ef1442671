using System.Collections.Generic;
using System.IO;

/// <summary>
/// The header of one unit's line-number program (.debug_line, DWARF 2 to 5): the parameters of
/// its state machine, its directories and files, and where its opcodes lie. The file table is
/// indexed by the file numbers that the program and DW_AT_decl_file use (from 1 before DWARF 5).
/// </summary>
public class LineProgramHeader
{
	public struct FileEntry
	{
		public string Name;
		public int DirectoryIndex;
	}

	public bool IsValid;
	public ushort Version;
	public bool Is64Bit;
	public bool IsBigEndian;
	public int AddressSize;
	public byte MinimumInstructionLength;
	public byte MaximumOperationsPerInstruction = 1;
	public bool DefaultIsStatement;
	public sbyte LineBase;
	public byte LineRange;
	public byte OpcodeBase;
	public byte[] StandardOpcodeLengths;
	public long ProgramStart;
	public long ProgramEnd;
	public string CompilationDir;
	public string UnitName;
	public readonly List<string> Directories = new List<string>();
	public readonly List<FileEntry> FileTable = new List<FileEntry>();

	public bool HasLines => IsValid && ProgramEnd > ProgramStart;

	/// <summary>
	/// The file's path: its name joined to its directory, which is joined to the compilation
	/// directory when relative. An unknown index gives null.
	/// </summary>
	public string GetFileName(ushort index)
	{
		if (index >= FileTable.Count || FileTable[index].Name == null)
			return null;
		var file = FileTable[index];
		string dir = file.DirectoryIndex < Directories.Count ? Directories[file.DirectoryIndex] : null;
		return Combine(Combine(CompilationDir, dir), file.Name);
	}

	static string Combine(string dir, string path)
	{
		if (string.IsNullOrEmpty(dir))
			return path;
		if (string.IsNullOrEmpty(path))
			return dir;
		if (path[0] == '/' || path[0] == '\\' || (path.Length > 1 && path[1] == ':'))
			return path;
		return dir.TrimEnd('/', '\\') + "/" + path;
	}
}
