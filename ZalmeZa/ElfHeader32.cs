using System.Runtime.InteropServices;

/// <summary>
/// The ELF32 file header, field for field as on disk; the 32-bit twin of Elf64Header, with the
/// same IPacketHeader aliases.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal class ElfHeader32 : IPacketHeader
{
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
	public byte[] Ident;
	public ushort Type;
	public ushort Machine;
	public uint Version;
	public uint Entry;
	public uint ProgramHeaderOffset;
	public uint SectionHeaderOffset;
	public uint Flags3;
	public ushort HeaderSize;
	public ushort ProgramHeaderEntrySize;
	public ushort ProgramHeaderCount;
	public ushort SectionHeaderEntrySize;
	public ushort SectionHeaderCount;
	public ushort SectionNameIndex;

	ushort IPacketHeader.Identifier { get { return Type; } set { Type = value; } }
	ushort IPacketHeader.Flags { get { return Machine; } set { Machine = value; } }
	uint IPacketHeader.Sequence { get { return Version; } set { Version = value; } }
	ulong IPacketHeader.Timestamp { get { return Entry; } set { Entry = (uint)value; } }
	ulong IPacketHeader.Offset { get { return ProgramHeaderOffset; } set { ProgramHeaderOffset = (uint)value; } }
	ulong IPacketHeader.Length { get { return SectionHeaderOffset; } set { SectionHeaderOffset = (uint)value; } }
	uint IPacketHeader.Checksum { get { return Flags3; } set { Flags3 = value; } }
	ushort IPacketHeader.Port { get { return HeaderSize; } set { HeaderSize = value; } }
	ushort IPacketHeader.Window { get { return ProgramHeaderEntrySize; } set { ProgramHeaderEntrySize = value; } }
	ushort IPacketHeader.Priority { get { return ProgramHeaderCount; } set { ProgramHeaderCount = value; } }
	ushort IPacketHeader.Reserved { get { return SectionHeaderEntrySize; } set { SectionHeaderEntrySize = value; } }
	ushort IPacketHeader.Urgent { get { return SectionHeaderCount; } set { SectionHeaderCount = value; } }
	ushort IPacketHeader.Padding { get { return SectionNameIndex; } set { SectionNameIndex = value; } }

	public bool IsValid { get { return false; } }
	public bool IsFinal { get { return Ident[5] == 2; } }
}
