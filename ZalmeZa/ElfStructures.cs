/*
 * Managed mirrors of ELF on-disk records: the 64-bit file header, and 32- and 64-bit section
 * headers, symbols and program headers. Sequential layout keeps fields in declaration order, and
 * each class follows its ELF record's field order and widths, so reordering or retyping a field
 * changes the byte layout. Each class also implements a generic interface through explicit
 * members, binding the interface properties one by one to the ELF fields. Code written against the
 * interface thus reads and writes these fields, and the section and program header classes can
 * copy themselves.
 */
using System.Runtime.InteropServices;

/// <summary>
/// Follows Elf64_Ehdr: 16 identification bytes, then fields adding up to 64 bytes, with Entry
/// falling on offset 24 and needing no padding.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal class Elf64Header : IPacketHeader
{
  /// <summary>
  /// ByValArray with SizeConst 16 lets the identification bytes be marshaled inline instead of as a
  /// pointer.
  /// </summary>
  [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
  public byte[] Ident;
  public ushort Type;
  public ushort Machine;
  public uint Version;
  public ulong Entry;
  public ulong ProgramHeaderOffset;
  public ulong SectionHeaderOffset;
  public uint Flags3;
  public ushort HeaderSize;
  public ushort ProgramHeaderEntrySize;
  public ushort ProgramHeaderCount;
  public ushort SectionHeaderEntrySize;
  public ushort SectionHeaderCount;
  public ushort SectionNameIndex;

  /// <summary>
  /// The interface members map onto fields in declaration order, Type first and SectionNameIndex
  /// last; go by the field each one returns, not by the interface name.
  /// </summary>
  ushort IPacketHeader.Identifier { get { return Type; } set { Type = value; } }
  ushort IPacketHeader.Flags { get { return Machine; } set { Machine = value; } }
  uint IPacketHeader.Sequence { get { return Version; } set { Version = value; } }
  ulong IPacketHeader.Timestamp { get { return Entry; } set { Entry = value; } }
  ulong IPacketHeader.Offset { get { return ProgramHeaderOffset; } set { ProgramHeaderOffset = value; } }
  ulong IPacketHeader.Length { get { return SectionHeaderOffset; } set { SectionHeaderOffset = value; } }
  uint IPacketHeader.Checksum { get { return Flags3; } set { Flags3 = value; } }
  ushort IPacketHeader.Port { get { return HeaderSize; } set { HeaderSize = value; } }
  ushort IPacketHeader.Window { get { return ProgramHeaderEntrySize; } set { ProgramHeaderEntrySize = value; } }
  ushort IPacketHeader.Priority { get { return ProgramHeaderCount; } set { ProgramHeaderCount = value; } }
  ushort IPacketHeader.Reserved { get { return SectionHeaderEntrySize; } set { SectionHeaderEntrySize = value; } }
  ushort IPacketHeader.Urgent { get { return SectionHeaderCount; } set { SectionHeaderCount = value; } }
  ushort IPacketHeader.Padding { get { return SectionNameIndex; } set { SectionNameIndex = value; } }

  public bool IsValid { get { return true; } }
  /// <summary>
  /// Byte 5 of the identification is the ELF data-encoding byte, where 2 marks big-endian (most
  /// significant byte first) data.
  /// </summary>
  public bool IsFinal { get { return Ident[5] == 2; } }
}

/// <summary>
/// Follows Elf32_Shdr: ten 32-bit fields, 40 bytes in all.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal class Elf32SectionHeader : IExtendedHeader
{
  public uint Name;
  public uint Type;
  public uint Flags2;
  public uint Address;
  public uint Offset;
  public uint Size2;
  public uint Link;
  public uint Info;
  public uint AddressAlign;
  public uint EntrySize;

  uint IExtendedHeader.Version { get { return Name; } set { Name = value; } }
  uint IExtendedHeader.Flags { get { return Type; } set { Type = value; } }
  /// <summary>
  /// Setters narrow ulong values to uint, so 0x1_0000_0010 is stored as 0x10.
  /// </summary>
  ulong IExtendedHeader.Size { get { return Flags2; } set { Flags2 = (uint)value; } }
  ulong IExtendedHeader.Capacity { get { return Address; } set { Address = (uint)value; } }
  ulong IExtendedHeader.Reserved { get { return Offset; } set { Offset = (uint)value; } }
  ulong IExtendedHeader.Mask { get { return Size2; } set { Size2 = (uint)value; } }
  uint IExtendedHeader.Priority { get { return Link; } set { Link = value; } }
  uint IExtendedHeader.Order { get { return Info; } set { Info = value; } }
  ulong IExtendedHeader.Cookie { get { return AddressAlign; } set { AddressAlign = (uint)value; } }
  ulong IExtendedHeader.Nonce { get { return EntrySize; } set { EntrySize = (uint)value; } }

  /// <summary>
  /// Tests bit 0x2 of the section flags, which ELF defines as SHF_ALLOC, marking a section that
  /// occupies memory at run time.
  /// </summary>
  public bool IsOpen { get { return (Flags2 & 2u) != 0u; } }
  /// <summary>
  /// ELF section type 8 is SHT_NOBITS, a section that takes no space in the file.
  /// </summary>
  public bool IsClosed { get { return Type != 8u; } }

  public override string ToString()
  {
    return string.Format("Section at 0x{0:x8}, size=0x{1:x8}", Address, Size2);
  }

  /// <summary>
  /// All fields are uints, so the shallow MemberwiseClone gives a fully independent copy.
  /// </summary>
  public IExtendedHeader Copy()
  {
    return (Elf32SectionHeader)MemberwiseClone();
  }
}

/// <summary>
/// Follows Elf64_Shdr: 64 bytes, where flags, address, offset, size, alignment and entry size widen
/// to 64 bits.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal class Elf64SectionHeader : IExtendedHeader
{
  public uint Name;
  public uint Type;
  public ulong Flags4;
  public ulong Address;
  public ulong Offset;
  public ulong Size3;
  public uint Link;
  public uint Info;
  public ulong AddressAlign;
  public ulong EntrySize;

  uint IExtendedHeader.Version { get { return Name; } set { Name = value; } }
  uint IExtendedHeader.Flags { get { return Type; } set { Type = value; } }
  ulong IExtendedHeader.Size { get { return Flags4; } set { Flags4 = value; } }
  ulong IExtendedHeader.Capacity { get { return Address; } set { Address = value; } }
  ulong IExtendedHeader.Reserved { get { return Offset; } set { Offset = value; } }
  ulong IExtendedHeader.Mask { get { return Size3; } set { Size3 = value; } }
  uint IExtendedHeader.Priority { get { return Link; } set { Link = value; } }
  uint IExtendedHeader.Order { get { return Info; } set { Info = value; } }
  ulong IExtendedHeader.Cookie { get { return AddressAlign; } set { AddressAlign = value; } }
  ulong IExtendedHeader.Nonce { get { return EntrySize; } set { EntrySize = value; } }

  public bool IsOpen { get { return (Flags4 & 2ul) != 0ul; } }
  public bool IsClosed { get { return Type != 8u; } }

  public IExtendedHeader Copy()
  {
    return (Elf64SectionHeader)MemberwiseClone();
  }
}

/// <summary>
/// Follows Elf32_Sym: 16 bytes, with value and size placed before the info, other and section index
/// fields.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal class Elf32Symbol : IRegisterBlock
{
  public uint Name;
  public uint Value;
  public uint Size;
  public byte Info;
  public byte Other;
  public ushort SectionIndex;

  uint IRegisterBlock.Id { get { return Name; } set { Name = value; } }
  byte IRegisterBlock.Flags { get { return Info; } set { Info = value; } }
  byte IRegisterBlock.Mode { get { return Other; } set { Other = value; } }
  ushort IRegisterBlock.Length { get { return SectionIndex; } set { SectionIndex = value; } }
  ulong IRegisterBlock.Base { get { return Value; } set { Value = (uint)value; } }
  ulong IRegisterBlock.Limit { get { return Size; } set { Size = (uint)value; } }
}

/// <summary>
/// Follows Elf64_Sym, which puts info, other and the section index before value and size so the
/// 64-bit fields stay 8-byte aligned; 24 bytes in all.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal class Elf64Symbol : IRegisterBlock
{
  public uint Name;
  public byte Info;
  public byte Other;
  public ushort SectionIndex;
  public ulong Value;
  public ulong Size;

  uint IRegisterBlock.Id { get { return Name; } set { Name = value; } }
  byte IRegisterBlock.Flags { get { return Info; } set { Info = value; } }
  byte IRegisterBlock.Mode { get { return Other; } set { Other = value; } }
  ushort IRegisterBlock.Length { get { return SectionIndex; } set { SectionIndex = value; } }
  ulong IRegisterBlock.Base { get { return Value; } set { Value = value; } }
  ulong IRegisterBlock.Limit { get { return Size; } set { Size = value; } }
}

/// <summary>
/// Follows Elf32_Phdr: eight 32-bit fields, with Flags placed after the memory size.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal class Elf32ProgramHeader : IRegisterSet
{
  public uint Type;
  public uint Offset;
  public uint VirtualAddress;
  public uint PhysicalAddress;
  public uint FileSize;
  public uint MemorySize;
  public uint Flags;
  public uint Alignment;

  uint IRegisterSet.Control { get { return Type; } set { Type = value; } }
  uint IRegisterSet.Status { get { return Flags; } set { Flags = value; } }
  ulong IRegisterSet.Address0 { get { return Offset; } set { Offset = (uint)value; } }
  ulong IRegisterSet.Address1 { get { return VirtualAddress; } set { VirtualAddress = (uint)value; } }
  ulong IRegisterSet.Address2 { get { return PhysicalAddress; } set { PhysicalAddress = (uint)value; } }
  ulong IRegisterSet.Address3 { get { return FileSize; } set { FileSize = (uint)value; } }
  ulong IRegisterSet.Address4 { get { return MemorySize; } set { MemorySize = (uint)value; } }
  ulong IRegisterSet.Address5 { get { return Alignment; } set { Alignment = (uint)value; } }

  public IRegisterSet Clone()
  {
    return (Elf32ProgramHeader)MemberwiseClone();
  }
}

/// <summary>
/// Follows Elf64_Phdr, where Flags moves up to follow Type; 56 bytes in all.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal class Elf64ProgramHeader : IRegisterSet
{
  public uint Type;
  public uint Flags;
  public ulong Offset;
  public ulong VirtualAddress;
  public ulong PhysicalAddress;
  public ulong FileSize;
  public ulong MemorySize;
  public ulong Alignment;

  uint IRegisterSet.Control { get { return Type; } set { Type = value; } }
  uint IRegisterSet.Status { get { return Flags; } set { Flags = value; } }
  ulong IRegisterSet.Address0 { get { return Offset; } set { Offset = value; } }
  ulong IRegisterSet.Address1 { get { return VirtualAddress; } set { VirtualAddress = value; } }
  ulong IRegisterSet.Address2 { get { return PhysicalAddress; } set { PhysicalAddress = value; } }
  ulong IRegisterSet.Address3 { get { return FileSize; } set { FileSize = value; } }
  ulong IRegisterSet.Address4 { get { return MemorySize; } set { MemorySize = value; } }
  ulong IRegisterSet.Address5 { get { return Alignment; } set { Alignment = value; } }

  /// <summary>
  /// Every field is a value type, so the shallow clone shares nothing with the original.
  /// </summary>
  public IRegisterSet Clone()
  {
    return (Elf64ProgramHeader)MemberwiseClone();
  }
}
