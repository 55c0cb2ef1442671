/*
 * Declares plain value types that only carry public, mutable fields. Assignment and argument
 * passing copy a struct, so editing a copy leaves the original as it was. Array fields such as
 * SampleBlock.Data and ItemHolder.Items still point to the same array after the copy.
 */
using System;

public struct SampleBlock
{
    public ulong Address;
    public byte[] Data;
}

public struct FlagHolder
{
    public bool Value;
}

public struct BinaryHeader
{
    public ulong EntryAddress;
    public ushort MachineType;
    public uint Version;
    public byte FileClass;
    public byte DataEncoding;
    public byte OsAbi;
    public sbyte AbiVersion;
    public byte Type;
    public byte HeaderVersion;
    public bool IsLittleEndian;
    public byte PointerSize;
    public byte Flags;
}

public struct ItemHolder
{
    public ItemEntry[] Items;
}

public struct LineHolder
{
    public int LineNumber;
}

public struct WindowBounds
{
    public int X;
    public int Y;
    public int Width;
    public uint Height;
    public Permission Permission;
    public MessageKind2 Kind;
}

public struct ErrorPath
{
    public Exception Exception;
    public ZalmeZa.Documents.DocumentPath Path;
}

public struct BindingInfo
{
    public Type Type;
    public ICommitScopeFactory ScopeFactory;
    public string Name;
}
