/*
 * Reads ELF files from a seekable stream: the identification bytes decide byte order and 32- or
 * 64-bit layout, and the header locates the section header table and its name string table. The
 * header, endianness, string table and section list are each parsed on first use and then cached.
 * All file access goes through ReadAt, which locks the underlying stream, so section streams,
 * relocation tables and the reader share one stream whose position is set and read under that
 * lock. Section contents can be patched on read by a relocation applier that is created on first
 * use and may stay null. SectionStream and LazySection give buffered or fully cached reads of one
 * section, and ElfLayoutReader reads the program headers to attach each allocated section to its
 * loadable segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using MeldeTia.Tools;

#region TargetOS-independent definitions

/// <summary>
/// Owns the stream passed in when disposeStream is set. The lazily cached header, endianness,
/// string table, section list, address-sorted sections and relocation applier are never refreshed
/// afterwards.
/// </summary>
public class ElfReader
	: IDisposable
{
	/// <summary>
	/// Defers creating a section stream until GetStream. The stream is created once and shared by
	/// every caller of GetStream, and the hold count decides whether its bytes stay cached in
	/// memory.
	/// </summary>
	public class LazySection : IDisposable
	{
		readonly ElfReader file;
		readonly string sectionName;
		readonly bool preload;
		SectionStream stream;
		public override string ToString() {	return sectionName; }

		public LazySection(ElfReader file, string sectionName, bool preload = false)
		{ 
			this.file = file;
			this.sectionName = sectionName;
			this.preload = preload;
		}

		public void Dispose()
		{
			DisposeHelper.Dispose(ref stream);
		}
		int holdCount;
		/// <summary>
		/// Creates the shared stream on the first call. With throwIfMissing false, a missing
		/// section gives null and is looked up again on the next call. While preload is set or a
		/// hold is open, the whole section is loaded and relocated into the stream's cache.
		/// </summary>
		public SectionStream GetStream(bool throwIfMissing = true)
		{
			if (stream == null)
				stream = file.GetSectionStream(sectionName, throwIfMissing);
			if (preload || holdCount > 0)
				stream?.LoadAllBytes();
			return stream;
		}

		/// <summary>
		/// A stream of its own over the section, for a reader that must not move the shared one.
		/// </summary>
		public SectionStream OpenStream(bool throwIfMissing = true)
		{
			// Returns a new SectionStream on each call that is not stored here, so the caller
			// disposes it and holds do not apply to it.
			return file.GetSectionStream(sectionName, throwIfMissing);
		}

		/// <summary>
		/// Holds nest: each call increments holdCount, and the returned object's Dispose decrements
		/// it, so the cache is cleared only when the last hold ends. If no stream exists yet,
		/// nothing is loaded now; the next GetStream loads it because holdCount is above zero.
		/// </summary>
		public IDisposable BeginHold()
		{
			Interlocked.Increment(ref holdCount);
			stream?.LoadAllBytes();
			return new DisposeHelper(EndHold);
		}

		public byte[] GetBytes()
		{
			return GetStream().LoadAllBytes();
		}

		private void EndHold()
		{
			if (Interlocked.Decrement(ref holdCount) == 0)
				stream?.ClearCache();
		}
	}

	/// <summary>
	/// BufferSize is used only when PreloadIntoMemory is false, and a value of 0 or less reads the
	/// source directly. DisposeSourceAfterLoad matters only when preloading.
	/// </summary>
	public class ReadOptions
	{
		public readonly bool PreloadIntoMemory;
		public readonly bool DisposeSourceAfterLoad;
		public readonly int BufferSize;
		public ReadOptions(bool preloadIntoMemory, int bufferSize, bool disposeSourceAfterLoad = false) { PreloadIntoMemory = preloadIntoMemory; BufferSize = bufferSize; DisposeSourceAfterLoad = disposeSourceAfterLoad; }

		public static ReadOptions Unbuffered = new ReadOptions(false, 0, false);
		/// <summary>
		/// 1 &lt;&lt; 20 gives a 1,048,576-byte BufferedStream. The ElfReader constructor uses this
		/// preset when options is null.
		/// </summary>
		public static ReadOptions DefaultBuffered  = new ReadOptions(false, 1 << 20, false);
		public static ReadOptions InMemory = new ReadOptions(true, 0, true);
	}

	/// <summary>
	/// Wraps one section header plus the index it had in the section table. The public properties
	/// read straight from the header, so editing the header, as WithAddress does on a copy, changes
	/// them. RelocatedAddress and Segment are set from outside and are not derived from the header.
	/// </summary>
	public class ElfSection
		: ITarget
	{
		public string SectionName;
		public readonly int Index;
		ulong? relocatedAddress;
		public ulong? RelocatedAddress { get { return relocatedAddress; } set { relocatedAddress = value; } }

		IRegisterSet segment;
		public IRegisterSet Segment { get { return segment; } set { segment = value; } }
		
		readonly IExtendedHeader header;
		ElfReader.ElfSection targetSection;

		/// <summary>
		/// FileOffset, Size, Address, SectionType, IsLoadable, IsAllocated and EntrySize read the
		/// header members Reserved, Mask, Capacity, Flags, IsClosed, IsOpen and Cookie
		/// respectively.
		/// </summary>
		public ulong FileOffset
		{
			get { return Header.Reserved; }
		}
		public ulong Size
		{
			get { return Header.Mask; }
		}
		public ulong Address
		{
			get { return Header.Capacity; }
		}
		public SizeClass SectionType
		{
			get { return (SizeClass)Header.Flags; }
		}
		public bool IsLoadable
		{
			get { return Header.IsClosed; }
		}
		public bool IsAllocated
		{
			get { return Header.IsOpen; }
		}
		public ulong EntrySize
		{
			get { return Header.Cookie; }
		}
		/// <summary>
		/// Tests the value-4 bit of the header's Size member, not the section's byte size.
		/// </summary>
		public bool IsExecutable
		{
			get { return (Header.Size & 4) != 0; }
		}

		public IExtendedHeader Header
		{
			get { return header; }
		}

		/// <summary>
		/// LoadSections sets this on the section that a relocation section applies to, and it holds
		/// that relocation section. ReadSection and SectionStream pass it to the relocator.
		/// </summary>
		public ElfReader.ElfSection TargetSection
		{
			get { return targetSection; }
			internal set { targetSection = value; }
		}

		public ElfSection(IExtendedHeader header, int index) { this.header = header; Index = index; }
		/// <summary>
		/// Copies the name, the relocated address and the index; Segment and TargetSection stay
		/// null. Without copyHeader, both objects share one header, so a header edit shows through
		/// both.
		/// </summary>
		public ElfSection(ElfSection other, bool copyHeader = false)
		{
			if (copyHeader)
				header = other.Header.Copy();
			else
				header = other.Header;
			SectionName = other.SectionName;
			RelocatedAddress = other.RelocatedAddress;
			Index = other.Index;
		}

		public override string ToString()
		{
			return $"{SectionName}: {Size} bytes";
		}

		/// <summary>
		/// The range is half-open: for Address 0x1000 and Size 0x100, 0x10FF is inside and 0x1100
		/// is not. A zero-size section contains no address.
		/// </summary>
		public bool ContainsAddress(ulong address)
		{
			return address >= Address && address < Address + Size;
		}

		public bool ContainsFileOffset(ulong offset)
		{
			return offset >= FileOffset && offset < FileOffset + Size;
		}

		/// <summary>
		/// Does no range check, so an address below Address wraps to a large ulong.
		/// </summary>
		public ulong GetAddressOffset(ulong address)
		{
			return address - Address;
		}

		/// <summary>
		/// Returns false and sets offset to 0 when the address is outside the section. The int cast
		/// expects the offset to fit in an int.
		/// </summary>
		public bool GetAddressOffset(ulong address, out int offset)
		{
			if (!ContainsAddress(address))
			{
				offset = 0;
				return false;
			}

			offset = (int)(address - Address);
			return true;
		}

		/// <summary>
		/// Copies the header before changing Capacity, so this section keeps its address. The copy
		/// constructor leaves the copy's TargetSection and Segment null.
		/// </summary>
		public ElfSection WithAddress(ulong address)
		{
			var copy = new ElfSection(this, true);
			copy.Header.Capacity = address;
			return copy;
		}
	}

	/// <summary>
	/// A copy of a section that shares its header, tagged with the placement that
	/// GetSectionPlacements chose.
	/// </summary>
	public class SectionPlacement
		: ElfSection
	{
		public enum PlacementKind
		{
			Unknown = 0,
			Flash = 1,
			Ram = 2,
			Reserved = 3,
		}

		public readonly PlacementKind Placement;
		public SectionPlacement(ElfSection section, PlacementKind placement) : base(section) { Placement = placement; }
	}

	/// <summary>
	/// Reads relocation entries either from a byte array given up front or from the file in blocks
	/// of up to BlockSize records, keeping the last block in buffer. bufferStart and bufferEnd are
	/// record indices, and bufferEnd is exclusive.
	/// </summary>
	public class RelocationTable
	{
		public readonly int Count;
		public readonly int EntrySize;
		readonly ElfReader file;
		readonly bool isElf64;
		public readonly bool Is32Bit;
		readonly byte[] buffer;
		/// <summary>
		/// The address is at +0 and the info word at +4; its low 8 bits become Kind and its upper
		/// 24 bits ModuleIndex. The optional addend is at +8. For info 0x00000A02, Kind is 2 and
		/// ModuleIndex is 10.
		/// </summary>
		static SymbolAddressInfo ParseEntry32(byte[] data, int offset, bool hasAddend)
		{
			var info = BitConverter.ToUInt32(data, offset + 4);
			return new SymbolAddressInfo
			{
				Address = BitConverter.ToUInt32(data, offset),
				Kind = (int)info & 0xFF,
				ModuleIndex = (int)(info >> 8),
				Displacement = hasAddend ? BitConverter.ToUInt32(data, offset + 8) : null
			};
		}

		/// <summary>
		/// The address is at +0 and the info word at +8; its high half becomes ModuleIndex and its
		/// low half Kind. The optional addend is at +16.
		/// </summary>
		static SymbolAddressInfo ParseEntry64(byte[] data, int offset, bool hasAddend)
		{
			var info = BitConverter.ToUInt64(data, offset + 8);
			return new SymbolAddressInfo
			{
				Address = BitConverter.ToUInt64(data, offset),
				ModuleIndex = (int)(info >> 32),
				Kind = (int)(info & 0xFFFFFFFF),
				Displacement = hasAddend ? BitConverter.ToUInt64(data, offset + 16) : null
			};
		}
		/// <summary>
		/// Reads all Count entries in order with block reads allowed, so a file-backed table reads
		/// the file at least once per BlockSize records.
		/// </summary>
		public SymbolAddressInfo[] ReadAll()
		{
			var result = new SymbolAddressInfo[Count];
			for (int i = 0; i < result.Length; i++)
				result[i] = GetEntry(i, true);
			return result;
		}

		long fileOffset;
		int bufferStart, bufferEnd;
		/// <summary>
		/// For 24-byte entries, the block buffer is 24 × 262,144 = 6,291,456 bytes.
		/// </summary>
		const int BlockSize = 1 << 18;	//Read up to 256K records at once
		byte[] singleEntry;

		/// <summary>
		/// Is32Bit is true only for section type SectionTypeRela and is passed to the parsers as
		/// hasAddend, so it selects the 24- or 12-byte entry form; other types use 16 or 8 bytes.
		/// Count drops any trailing partial entry: a 100-byte section of 24-byte entries has 4
		/// records.
		/// </summary>
		private RelocationTable(ElfReader file, bool isElf64, uint sectionType, long fileOffset, int size, byte[] cachedData)
		{
			this.file = file;
			Is32Bit = sectionType == SectionTypeRela;
			this.isElf64 = isElf64;
			if (this.isElf64)
				EntrySize = Is32Bit ? 24 : 16;
			else
				EntrySize = Is32Bit ? 12 : 8;

			this.fileOffset = fileOffset;
			// With cached data, the whole table is in buffer and bufferEnd covers every record, so
			// LocateInBuffer never reads the file for a valid index.
			if (cachedData != null)
			{
				if (cachedData.Length != size)
					throw new Exception($"Mismatching cached section size: {cachedData.Length}, expected {size}");
				buffer = cachedData;
				bufferEnd = cachedData.Length / EntrySize;
				bufferStart = 0;
			}
			else
				buffer = new byte[EntrySize * BlockSize];
			singleEntry = new byte[EntrySize];

			Count = size / EntrySize;
		}

		/// <summary>
		/// Builds a table over an in-memory copy. file is null, and every lookup is served from
		/// data.
		/// </summary>
		public RelocationTable(bool isElf64, uint sectionType, byte[] data) : this(null, isElf64, sectionType, 0, data.Length, data)
		{	
		}
		/// <summary>
		/// Header.IsValid picks the 64-bit layout, the section type comes from Header.Flags, and
		/// the offset and size come from the section header. Nothing is read until an entry is
		/// requested.
		/// </summary>
		public RelocationTable(ElfReader file, ElfReader.ElfSection section) : this(file, file.Header.IsValid, section.Header.Flags, (long)section.FileOffset, (int)section.Size, null)
		{
		}

		/// <summary>
		/// Returns the record's byte offset in buffer, or -1 when the record is not buffered and
		/// block reads are not allowed. A block read starts at the requested record and replaces
		/// the buffer: asking for record 300000 of 400000 reads 100000 records and sets bufferStart
		/// to 300000. After a short read, only the whole records received are kept.
		/// </summary>
		private int LocateInBuffer(int index, bool allowBlockRead)
		{
			if (index < 0 || index >= Count)
				throw new IndexOutOfRangeException($"Invalid relocation index: {index}, expected 0..{Count}");
			if (buffer != null)
			{
				if (index >= bufferStart && index < bufferEnd)
					return (index - bufferStart) * EntrySize;
			}
			if (!allowBlockRead)
				return -1;
			int recordCount = Math.Min(BlockSize, Count - index);
			int read = file.ReadAt(fileOffset + (long)index * EntrySize, buffer, 0, recordCount * EntrySize) / EntrySize;
			if (read <= 0)
				throw new Exception($"Failed to read relocation records starting from #{index}");
			bufferStart = index;
			bufferEnd = index + read;
			return 0;
		}

		/// <summary>
		/// When block reads are not allowed and the record is not buffered, the record alone is
		/// read into singleEntry and the block buffer is left as it was. A short read throws.
		/// </summary>
		public SymbolAddressInfo GetEntry(int index, bool allowBlockRead)
		{
			var offset = LocateInBuffer(index, allowBlockRead);
			if (offset < 0)
			{
				if (file.ReadAt(fileOffset + (long)index * EntrySize, singleEntry, 0, EntrySize) != EntrySize)
					throw new Exception($"Failed to read relocation record #{index}");
				if (isElf64)
					return ParseEntry64(singleEntry, 0, Is32Bit);
				else
					return ParseEntry32(singleEntry, 0, Is32Bit);
			}
			else
			{
				if (isElf64)
					return ParseEntry64(buffer, offset, Is32Bit);
				else
					return ParseEntry32(buffer, offset, Is32Bit);
			}
		}
	}

	public struct NoteEntry
	{
		public string Name;
		public int Type;
		public byte[] Descriptor;
	}
	public struct DebugLinkInfo
	{
		public string FileName;
		public uint Crc32;
	}

	/// <summary>
	/// Clears bit 0 only; for example, 0x8001 becomes 0x8000.
	/// </summary>
	public static ulong StripLowBit(ulong address)
	{
		return address & ~1UL;
	}

	/// <summary>
	/// Packs items end to end at their marshalled size. For an interface element type, the size
	/// comes from the first item's runtime type, and every item must have that type or the method
	/// throws. One unmanaged buffer of structSize bytes is reused for each item.
	/// </summary>
	public static byte[] StructArrayToBytes<T1>(T1[] items)
	{
		if (items == null || items.Length == 0)
			return new byte[0];
		var type = typeof(T1);

		if (type.IsInterface)
		{
			type = items[0].GetType();
			foreach (var item in items)
			{
				if (item.GetType() != type)
					throw new Exception($"Mismatching object type: {item.GetType()} != {type}");
			}
		}

		int structSize = Marshal.SizeOf(type);
		byte[] result = new byte[structSize * items.Length];
		IntPtr ptr = Marshal.AllocHGlobal(structSize);
		for (int i = 0; i < items.Length; i++)
		{
			Marshal.StructureToPtr(items[i], ptr, false);
			Marshal.Copy(ptr, result, i * structSize, structSize);
		}
		Marshal.FreeHGlobal(ptr);

		return result;
	}

	/// <summary>
	/// Marked obsolete as an error, so calls do not compile; the body only throws.
	/// </summary>
	[Obsolete("Use EditableELFFile.SaveRelocations() instead",true)]
	public static byte[] StructArrayToBytes(SymbolAddressInfo[] items)
	{
		throw new NotSupportedException();
	}

	public const int MachineOffset = 0x12;
	internal const int EndiannessOffset = 5;

	const uint SectionTypeStringTable = 3;
	const uint SectionTypeRela = 4;
	const uint SectionTypeRel = 9;

	/// <summary>
	/// The lock keeps setting Position and reading together, because section streams, relocation
	/// tables and the reader share this stream. Returns the count that Stream.Read gave, which may
	/// be less than requested. An offset at or past the end throws before anything is read.
	/// </summary>
	private int ReadAt(long offset, byte[] buffer, int bufferOffset, int count)
	{
		lock (stream)
		{
			if (offset >= FileLength)
				throw new Exception("Invalid readoffset: " + offset);
			stream.Position = offset;
			return stream.Read(buffer, bufferOffset, count);
		}
	}

	private bool? isBigEndian;
	/// <summary>
	/// Reads the identification byte at EndiannessOffset once and caches it: 1 means little-endian
	/// and 2 big-endian. Any other value throws and is read again on the next access.
	/// </summary>
	public bool IsBigEndian
	{
		get
		{
			if (isBigEndian == null)
			{
				var flag = ReadExactBytes(EndiannessOffset, 1);
				switch (flag[0])
				{
					case 1:
						isBigEndian = false;
						break;
					case 2:
						isBigEndian = true;
						break;
					default:
						throw new Exception("Unexpected endianness flag: " + flag[0]);
				}
			}
			return isBigEndian.Value;
		}
	}

	/// <summary>
	/// Caches one serializer per requested type. Reads exactly as many bytes as the serializer's
	/// Position reports, starting at the given offset, and decodes them from the start.
	/// </summary>
	protected T1 ReadStruct<T1>(int offset)
	{
		IBinaryReader reader;
		if (!serializers.TryGetValue(typeof(T1), out reader))
			serializers[typeof(T1)] = reader = GetSerializer(typeof(T1));

		var data = ReadExactBytes(offset, reader.Position);
		return (T1)reader.ReadValue(data, 0);
	}

	Dictionary<Type, IBinaryReader> serializers = new Dictionary<Type, IBinaryReader>();
	
	/// <summary>
	/// For an interface type, the first TypePairAttribute picks the concrete type: SecondType when
	/// Header.IsValid, FirstType otherwise. Concrete types never touch Header, which is why the
	/// Header property can itself read ElfHeader32 and Elf64Header through ReadStruct.
	/// </summary>
	internal IBinaryReader GetSerializer(Type type)
	{
		if (type.IsInterface)
		{
			var attributes = type.GetCustomAttributes(typeof(TypePairAttribute), false);
			if (attributes.Length == 0 || !(attributes[0] is TypePairAttribute))
				throw new ArgumentException("Unexpected interface type " + type);
			var pair = attributes[0] as TypePairAttribute;
			type = Header.IsValid ? pair.SecondType : pair.FirstType;
		}

		return CreateSerializer(type, IsBigEndian);
	}
	/// <summary>
	/// Prefers the reader from ElfStructReaders and falls back to DefaultSerializer. For big-endian
	/// files, the reader is wrapped in a ByteSwappingReader.
	/// </summary>
	internal static IBinaryReader CreateSerializer(Type type, bool bigEndian)
	{
		IBinaryReader reader ;
		reader = ElfStructReaders.GetReader(type) ?? new DefaultSerializer(type);
		if (bigEndian)
			reader = new ByteSwappingReader(reader, type);
		return reader;
	}
	

	/// <summary>
	/// The section header's Reserved member is the file offset and Mask the size, as in ElfSection.
	/// The read must be complete or it throws.
	/// </summary>
	internal byte[] ReadSection(IExtendedHeader sectionHeader)
	{
		return ReadBytesAt((long)sectionHeader.Reserved, (int)sectionHeader.Mask);
	}
	/// <summary>
	/// Files shorter than 4 bytes fail the check without any read.
	/// </summary>
	public bool HasValidMagic
	{
		get
		{ 
			if (FileLength < 4)
				return false;
			return HasElfSignature(ReadExactBytes(0, 4));
		}
	}
	/// <summary>
	/// When data is not null, at least four bytes are expected. The bytes are compared with 0x7F
	/// followed by the letters E, L and F.
	/// </summary>
	public static bool HasElfSignature(byte[] data)
	{
		if (data == null)
			return false;
		if (data[0] != 0x7F || data[1] != 'E' || data[2] != 'L' || data[3] != 'F')
			return false;
		return true;
	}

	IPacketHeader header;

	/// <summary>
	/// Parsed on first access. The 32-bit struct is read first to get the identification bytes;
	/// class byte 1 keeps it, and 2 rereads offset 0 as the 64-bit header. Any other class value
	/// leaves header null, so the property returns null and tries again next time. A bad signature
	/// throws.
	/// </summary>
	public IPacketHeader Header
	{
		get
		{
			if (header == null)
			{
				if (!HasValidMagic)
					throw new Exception("Invalid ELF file (" + filePath + "): mismatching starting sequence");
				var header32 = ReadStruct<ElfHeader32>(0);
				if (header32.Ident[4] == 1)
					header = header32;
				else if (header32.Ident[4] == 2)
				{
					var header64 = ReadStruct<Elf64Header>(0);
					header = header64;
				}
			}
			return header;
		}
	}


	readonly bool disposeStream;
	readonly bool noRelocations;
	readonly Stream stream;
	IDisposable ownedSource;

	/// <summary>
	/// Reads the name size, descriptor size and type as 32-bit values, then the name and
	/// descriptor, advancing offset past each. The sizes are checked against the remaining data, so
	/// a corrupt size throws instead of reading past the array. Trailing zero bytes are trimmed
	/// from the name.
	/// </summary>
	private static NoteEntry ReadNoteEntry(byte[] data, ref int offset)
	{
		//Contains null-terminated string, followed by data, padded to 4-byte alignment
		var nameSize = BitConverter.ToInt32(data, offset); offset += 4;
		var descriptorSize = BitConverter.ToInt32(data, offset); offset += 4;
		var type = BitConverter.ToInt32(data, offset); offset += 4;
		if (nameSize < 0 || descriptorSize < 0 || nameSize > data.Length - offset || descriptorSize > data.Length - offset - nameSize)
			throw new Exception("Invalid note entry size");
		var name = Encoding.UTF8.GetString(data, offset, nameSize).TrimEnd('\0'); offset += nameSize;
		var descriptor = new byte[descriptorSize];
		Array.Copy(data, offset, descriptor, 0, descriptorSize); offset += descriptorSize;
		return new NoteEntry() { Name = name, Type=type, Descriptor=descriptor };
	}
	/// <summary>
	/// Opens the file with default buffering and reads two optional sections: the build ID note and
	/// the debug link. A missing section is not an error: buildId stays null, and an empty
	/// DebugLinkInfo is returned.
	/// </summary>
	public static DebugLinkInfo ReadDebugInfo(string path, out string buildId)
	{
		using (var reader = new ElfReader(path, null, null))
		{
			buildId = null;
			using (var sectionStream = reader.GetSectionStream(".note.gnu.build-id", false))
			{
				if (sectionStream != null)
				{
					if (sectionStream.Length > reader.FileLength)
						throw new Exception("Failed to read the contents of .note.gnu.build-id");
					var data = new byte[sectionStream.Length];
					if (sectionStream.Read(data, 0, data.Length) != data.Length)
						throw new Exception("Failed to read the contents of .note.gnu.build-id");

					// Notes are parsed back to back, and a malformed note ends the scan silently
					// while keeping any ID already found. If several GNU type-3 notes appear, the
					// last one wins. Its descriptor becomes lowercase hex, two digits per byte;
					// for example, bytes 0xAB 0x01 give "ab01".
					for (int offset = 0; offset < data.Length; )
					{
						try
						{
							var note = ReadNoteEntry(data, ref offset);
							if (note.Name == "GNU" && note.Type == 3)
							{
								buildId = StringHelpers.JoinStrings("", note.Descriptor.Select(b => $"{b:x2}"));
							}
						}
						catch
						{
							break;
						}
					}
				}
			}

			using (var sectionStream = reader.GetSectionStream(".gnu_debuglink", false))
				if (sectionStream == null)
					return new DebugLinkInfo();
				else
				{
					if (sectionStream.Length > reader.FileLength)
						throw new Exception("Failed to read the contents of .gnu_debuglink");
					var data = new byte[sectionStream.Length];
					if (sectionStream.Read(data, 0, data.Length) != data.Length)
						throw new Exception("Failed to read the contents of .gnu_debuglink");
					// The name runs up to the first zero byte. With no zero byte, the whole
					// section is the name and Crc32 stays 0.
					var terminator = data.IndexOfArray(b => b == 0);
					if (terminator == -1)
						return new DebugLinkInfo() { FileName = Encoding.UTF8.GetString(data) };
					else
					{
						var info = new DebugLinkInfo() { FileName = Encoding.UTF8.GetString(data, 0, terminator) };
						// The CRC is read only if 4 bytes remain at the first 4-byte aligned
						// offset after the name terminator. Otherwise Crc32 stays 0.
						int crcOffset = (terminator + 4) & ~3;
						// Example: for a 9-byte name, the terminator is at 9 and crcOffset is (9 +
						// 4) & ~3 = 12, so the CRC is read only when the section has at least 16
						// bytes.
						if (data.Length - crcOffset >= 4)
							info.Crc32 = BitConverter.ToUInt32(data, crcOffset);
						return info;
					}
				}
		}
	}

	/// <summary>
	/// Returns null when LoadSections linked no relocation section to this section.
	/// </summary>
	public RelocationTable GetRelocationTable(int sectionIndex)
	{
		var relocationSection = Sections.TryGet(sectionIndex)?.TargetSection;
		return ReferenceEquals(relocationSection, null) ? null : CreateRelocationTable(relocationSection);
	}

	public bool AreSectionsInBounds()
	{
		//ulong is used to handle malformed file sizes and addresses
		ulong fileLength = (ulong)FileLength;
		foreach (var section in Sections)
		{
			// Sections whose FileOffset is 0 are not checked.
			if (section.FileOffset != 0 && section.FileOffset + section.Size > fileLength)
				return false;
		}
		return true;
	}

	public RelocationTable CreateRelocationTable(ElfSection section)
	{
		if (ReferenceEquals(section, null))
			return null;
		return new RelocationTable(this, section);
	}

	/// <summary>
	/// Reads the section-name string table once. Header.Length serves as the section header table
	/// offset, Reserved as the entry size, Urgent as the entry count and Padding as the name
	/// table's index. The table must fit in the file, the index must be below the count, and that
	/// section must be of type 3. Example: with offset 0x1000, 10 entries of 40 bytes and index 9,
	/// the headers end at 0x1190 and the name table header is at 0x1168.
	/// </summary>
	byte[] stringTable;
	public byte[] StringTable
	{
		get
		{
			if (stringTable == null)
			{
				var elfHeader = Header;
				if (elfHeader.Length + (ulong)elfHeader.Reserved * elfHeader.Urgent > (ulong)FileLength)
					throw new Exception("Invalid ELF file (" + filePath + "): inconsistent string table");
				if (elfHeader.Padding >= elfHeader.Urgent)
					throw new Exception("Invalid ELF file (" + filePath + "): string table too long");
				var sectionHeader = ReadStruct<IExtendedHeader>((int)(elfHeader.Length + (ulong)elfHeader.Padding * elfHeader.Reserved));
				if (sectionHeader.Flags != SectionTypeStringTable)
					throw new Exception("Invalid ELF file (" + filePath + "): unexpected string table section type");
				stringTable = ReadSection(sectionHeader);
			}
			return stringTable;
		}
	}


	RelocationApplier relocationApplier;
	bool relocationApplierCreated;

	/// <summary>
	/// Built at most once, even when the result is null. It stays null when noRelocations is set,
	/// or when there are no section filters and the Header.Identifier status is Running or Done.
	/// Every caller uses ?. and then falls back to unrelocated data.
	/// </summary>
	private RelocationApplier Relocator
	{
		get
		{
			if (!relocationApplierCreated)
			{
				if (!noRelocations)
				{
					var status = (Status)Header.Identifier;
					bool loadAll = status != Status.Running && status != Status.Done;

					if (sectionFilters != null || loadAll)
						relocationApplier = new RelocationApplier(this, sectionFilters, loadAll);
				}
				relocationApplierCreated = true;
			}
			return relocationApplier;
		}
	}
	/// <summary>
	/// Uses the relocated load addresses from the applier when it gives them; otherwise returns
	/// each section's linked Address in section order.
	/// </summary>
	public ulong[] GetSectionAddresses()
	{
		var result = Relocator?.hiz1();
		if (result == null)
			result = Sections.ArraySelect(section => section.Address);
		return result;
	}
	/// <summary>
	/// Returns null when no relocator exists.
	/// </summary>
	public ulong? GetRelocatedValue(int index)
	{
		return Relocator?.t2z1(index);
	}

	/// <summary>
	/// Uses only the first program header whose Control is 2. It reads Address3 bytes at file
	/// offset Address0 and splits them into tag and value pairs of 16 bytes for 64-bit files or 8
	/// bytes for 32-bit files. A trailing partial pair is dropped, and the method returns null when
	/// no such segment exists.
	/// </summary>
	private TypeValuePair[] ReadDynamicEntries()
	{
		var is64Bit = Header.IsValid;
		var layoutReader = new ElfLayout.ElfLayoutReader(this, Header);
		foreach (IRegisterSet segment in layoutReader.l332)
			if (segment.Control == 2)
			{
				var data = ReadBytesAt((long)segment.Address0, (int)segment.Address3);
				if (is64Bit)
				{
					var entries = new TypeValuePair[data.Length / 16];
					for (int i = 0; i < entries.Length; i++)
					{
						entries[i].TagCode = BitConverter.ToUInt64(data, i * 16);
						entries[i].Value = BitConverter.ToUInt64(data, i * 16 + 8);
					}
					return entries;
				}
				else
				{
					var entries = new TypeValuePair[data.Length / 8];
					for (int i = 0; i < entries.Length; i++)
					{
						entries[i].TagCode = BitConverter.ToUInt32(data, i * 8);
						entries[i].Value = BitConverter.ToUInt32(data, i * 8 + 4);
					}
					return entries;
				}
			}
		return null;
	}
	//Returns null if a dynamic table does not exist
	public List<ElfSymbol> GetDynamicSymbols(SymbolFilter filter)
	{
		var entries = ReadDynamicEntries();
		if (entries == null)
			return null;
		byte[] symbolTable = null, stringData = null;

		// Each table is found as the section whose Address equals the entry value exactly, and a
		// later entry with the same tag replaces an earlier one. A section that is not found reads
		// as null and leads to the missing-table exception.
		foreach (var entry in entries)
		{
			switch (entry.Tag)
			{
				case ElfDynamicTag.StrTab:
					stringData = ReadSection(FindSectionByAddress(entry.Value), true);
					break;
				case ElfDynamicTag.SymTab:
					symbolTable = ReadSection(FindSectionByAddress(entry.Value), true);
					break;
			}
		}
		if (symbolTable == null)
			throw new Exception("The ELF file is missing a dynamic symbol table");
		if (stringData == null)
			throw new Exception("The ELF file is missing a dynamic string table");
		return DwarfElfFile.ReadSymbols(symbolTable, stringData, Header, filter);
	}

	public ElfSymbol[] GetSymbols()
	{
		return GetSymbols(SymbolFilter.Default);
	}

	/// <summary>
	/// Both sections are read with relocations applied before parsing. With adjustAddresses set,
	/// the symbols are also shifted into the relocated layout through AdjustSymbolAddresses.
	/// </summary>
	public ElfSymbol[] GetSymbols(SymbolFilter filter, bool adjustAddresses = false)
	{
		var symbolTable = ReadSection(FindSectionByName(".symtab"), true);
		var stringData = ReadSection(FindSectionByName(".strtab"), true);
		var symbols = DwarfElfFile.ReadSymbols(symbolTable, stringData, Header, filter).ToArray();
		if (adjustAddresses)
			AdjustSymbolAddresses(symbols);
		return symbols;
	}

	/// <summary>
	/// Returns null and leaves the symbols unchanged when the relocator gives no load addresses.
	/// The delta uses unchecked ulong arithmetic, so moving down works too: with a section linked
	/// at 0x2000 and loaded at 0x1000, the delta wraps, and 0x2010 plus it yields 0x1010. Symbols
	/// whose SectionIndex matches no section are left as they are.
	/// </summary>
	public ulong[] AdjustSymbolAddresses(ElfSymbol[] symbols)
	{
		ulong[] loadAddresses = Relocator?.hiz1();
		if (loadAddresses != null)
		{
			//Adjust symbol addresses based on actual load base addresses
			for (int i = 0; i < symbols.Length; i++)
			{
				var section = Sections.TryGet(symbols[i].SectionIndex);
				if (section != null)
				{
					var delta = loadAddresses[section.Index] - section.Address;
					symbols[i].ValueAddress += delta;
				}
			}
		}
		return loadAddresses;
	}
	/// <summary>
	/// Walks the headers the same way as LoadSections but returns the raw headers with their names,
	/// building no ElfSection objects, segments or relocation links. Each name starts at the
	/// header's Version offset in StringTable and runs to the next zero byte or the end of the
	/// table.
	/// </summary>
	internal List<NamedSectionHeader> LoadSectionNames()
	{
		List<NamedSectionHeader> result = new List<NamedSectionHeader>();
		var elfHeader = Header;
		var names = StringTable;
		for (int i = 0; i < elfHeader.Urgent; i++)
		{
			var sectionHeader = ReadStruct<IExtendedHeader>((int)((long)elfHeader.Length + i * (long)elfHeader.Reserved));

			int end;
			for (end = (int)sectionHeader.Version; end < names.Length; end++)
				if (names[end] == 0)
					break;
			result.Add(new NamedSectionHeader() { Header = sectionHeader, Name = Encoding.ASCII.GetString(names, (int)sectionHeader.Version, end - (int)sectionHeader.Version) });
		}

		return result;
	}

	List<ElfSection> sections;
	/// <summary>
	/// Loaded on first access and cached; every caller gets the same mutable list.
	/// </summary>
	public List<ElfSection> Sections
	{
		get
		{
			return sections ?? (sections = LoadSections());
		}
	}

	public struct NamedSectionHeader
	{	
		public IExtendedHeader Header;
		public string Name;
	}

	/// <summary>
	/// Reads every section header at Header.Length + i × Header.Reserved and names it from
	/// StringTable. ElfLayoutReader then assigns segments, and finally relocation sections are
	/// linked to their targets.
	/// </summary>
	List<ElfSection> LoadSections()
	{
		var result = new List<ElfSection>();
		var elfHeader = Header;
		var names = StringTable;
		for (int i = 0; i < elfHeader.Urgent; i++)
		{
			var sectionHeader = ReadStruct<IExtendedHeader>((int)((long)elfHeader.Length + i * (long)elfHeader.Reserved));

			int end;
			for (end = (int)sectionHeader.Version; end < names.Length; end++)
				if (names[end] == 0)
					break;
			var section = new ElfSection(sectionHeader, i) { SectionName = Encoding.ASCII.GetString(names, (int)sectionHeader.Version, end - (int)sectionHeader.Version) };
			result.Add(section);
		}
		new ElfLayout.ElfLayoutReader(this, elfHeader).rd23(result.ToArray());
		// For each relocation section of type 9 or 4, Header.Order gives the index of the section
		// it applies to, and that section's TargetSection then points back at the relocation
		// section. An out-of-range index is ignored, and if two relocation sections name the same
		// target, the later one wins.
		foreach (var relocationSection in result)
			if (relocationSection.Header.Flags == SectionTypeRel || relocationSection.Header.Flags == SectionTypeRela)
			{
				int targetIndex = (int)relocationSection.Header.Order;
				if (targetIndex >= 0 && targetIndex < result.Count)
					result[targetIndex].TargetSection = relocationSection;
			}

		return result;
	}

	/// <summary>
	/// Classifies the allocated sections, sorted by address, as flash or RAM. A reference RAM
	/// section and a reference flash section are chosen first. The largest gap between consecutive
	/// sections then decides whether names and distances are consulted at all.
	/// </summary>
	public List<SectionPlacement> GetSectionPlacements(string flashSuffix, string ramSuffix, string loadableRamSuffix)
	{
		ElfSection ramSection = null, flashSection = null;
		var allocated = new List<ElfSection>();
		foreach (var section in Sections)
			if (section.IsAllocated)
				allocated.Add(section);
		allocated.Sort((left, right) => left.Address.CompareTo(right.Address));

		Func<ElfSection, bool> isFlashName = s => s.SectionName?.EndsWith(flashSuffix) ?? false;
		Func<ElfSection, bool> isRamName = s => s.SectionName?.EndsWith(ramSuffix) ?? false;
		Func<ElfSection, bool> isLoadableRamName = s => s.SectionName?.EndsWith(loadableRamSuffix) ?? false;

		// The RAM reference is the first section by address that is either not loadable or, when
		// loadableRamSuffix is set, loadable with a name ending in that suffix. Failing that, it
		// is the first section whose name ends with ramSuffix.
		foreach (var section in allocated)
		{
			if (section.IsLoadable)
			{
				if (string.IsNullOrEmpty(loadableRamSuffix)) continue;

				if (!isLoadableRamName(section))
					continue;
			}
			ramSection = section;
			break;
		}
		if (ramSection == null)
		{
			foreach (var section in allocated)
			{
				if (!string.IsNullOrEmpty(ramSuffix))
					if (isRamName(section))
					{ ramSection = section; break; }
			}
		}

		// The flash reference is the first section whose name ends with flashSuffix; failing that,
		// it is the first section other than the RAM reference.
		foreach (var section in allocated)
		{
			{
				if (!string.IsNullOrEmpty(flashSuffix))
					if (isFlashName(section))
					{ flashSection = section; break; }
			}
		}
		if (flashSection == null)
			foreach (var section in allocated)
			{
				if (section != ramSection)
				{
					flashSection = section;
					break;
				}
			}

		var result = new List<SectionPlacement>();
		// gap is the widest space between one section's end and the next section's start; overlaps
		// give negative values that Max ignores. Example: sections at 0x0 of size 0x100 and at
		// 0x20000000 give a gap of 0x1FFFFF00, so names and distances are used.
		long gap = 0;
		for (int i = 1; i < allocated.Count; i++)
		{
			gap = Math.Max(gap, (long)(allocated[i].Address - (allocated[i - 1].Address + allocated[i - 1].Size)));
		}
		foreach (var section in allocated)
		{
			var placement = SectionPlacement.PlacementKind.Unknown;
			// Without both references, every section is Flash. When the largest gap is under 64
			// KB, every section is Ram.
			if (flashSection == null || ramSection == null)
			{
				placement = SectionPlacement.PlacementKind.Flash;
			}
			else if (gap < 65536)
			{
				placement = SectionPlacement.PlacementKind.Ram;	//All sections are adjacent
			}
			else
			{
				if (section.SectionName != null)
				{
					if (!string.IsNullOrEmpty(flashSuffix) && section.SectionName.EndsWith(flashSuffix))
						placement = SectionPlacement.PlacementKind.Flash;
					else if (!string.IsNullOrEmpty(ramSuffix) && section.SectionName.EndsWith(ramSuffix))
						placement = SectionPlacement.PlacementKind.Ram;
					else if (!string.IsNullOrEmpty(loadableRamSuffix) && section.SectionName.EndsWith(loadableRamSuffix))
						placement = SectionPlacement.PlacementKind.Ram;
					else if (section.SectionName.Contains("flash"))
						placement = SectionPlacement.PlacementKind.Flash;
					else if (section.SectionName.Contains("ram"))
						placement = SectionPlacement.PlacementKind.Ram;
				}
				// A section still Unknown after the name tests goes to the nearer reference by
				// signed distance, with ties going to Flash. For example, a section at 0x20001000,
				// with RAM at 0x20000000 and flash at 0x08000000, is 0x1000 from RAM and becomes
				// Ram.
				if (placement == 0)
				{
					if (Math.Abs((long)(section.Address - ramSection.Address)) < Math.Abs((long)(section.Address - flashSection.Address)))
						placement = SectionPlacement.PlacementKind.Ram;
					else
						placement = SectionPlacement.PlacementKind.Flash;
				}
			}
			result.Add(new SectionPlacement(section, placement));
		}
		return result;
	}
	/// <summary>
	/// Returns the lowest nonzero section address, or ulong.MaxValue when every section is at 0 or
	/// there are no sections.
	/// </summary>
	public ulong MinSectionAddress
	{
		get
		{
			ulong minAddress = ulong.MaxValue;
			foreach (var section in Sections)
				if (section.Address != 0)
					minAddress = Math.Min(minAddress, section.Address);
			return minAddress;
		}
	}

	public long FileLength
	{
		get { return stream.Length; }
	}

	public ElfSection FindSectionByName(string name)
	{
		foreach (var section in Sections)
			if (section.SectionName == name)
				return section;
		return null;
	}

	/// <summary>
	/// Matches the linked start address exactly and returns the first match in table order.
	/// Addresses inside a section are found by FindSectionContainingAddress.
	/// </summary>
	public ElfSection FindSectionByAddress(ulong address)
	{
		foreach (var section in Sections)
			if (section.Address == address)
				return section;
		return null;
	}

	/// <summary>
	/// Searches the allocated sections in table order, using the relocated start from the relocator
	/// when available and falling back per section to the linked Address. offset is relative to
	/// that start, and it is 0 when nothing matches.
	/// </summary>
	public ElfSection FindSectionContainingAddress(ulong address, out ulong offset)
	{
		var loadAddresses = Relocator?.hiz1();
		for (int i = 0; i < Sections.Count; i++)
		{
			var section = Sections[i];
			if (!section.IsAllocated)
				continue;
			ulong start;
			if (loadAddresses == null)
				start = section.Address;
			else
				start = loadAddresses.TryGet2(i) ?? section.Address;
			if (address >= start && address < start + section.Size)
			{
				offset = (address - start);
				return section;
			}
		}
		offset = 0;
		return null;
	}

	/// <summary>
	/// A null section gives null. Relocations are applied to the returned array using the section's
	/// linked relocation section, starting at section offset 0.
	/// </summary>
	public byte[] ReadSection(ElfSection section, bool applyRelocations = true)
	{
		if (section == null)
			return null;
		var data = ReadBytesAt((long)section.FileOffset, (int)section.Size);
		if (applyRelocations)
			Relocator?.trm2(data, section.TargetSection, 0);
		return data;
	}

	/// <summary>
	/// Entries are read one at a time at offset + i × entry size, with the size and layout chosen
	/// by Header.IsValid.
	/// </summary>
	public IRegisterBlock[] ReadSymbolEntries(int offset, int count)
	{
		var result = new IRegisterBlock[count];
		int entrySize = Marshal.SizeOf(Header.IsValid ? typeof(Elf64Symbol) : typeof(Elf32Symbol));
		for (int i = 0; i < count; i++)
		{
			if (Header.IsValid)
				result[i] = ReadStruct<Elf64Symbol>(offset + i * entrySize);
			else
				result[i] = ReadStruct<Elf32Symbol>(offset + i * entrySize);
		}
		return result;
	}

	/// <summary>
	/// Looks the section up by name. A missing section throws, or gives null when throwIfMissing is
	/// false.
	/// </summary>
	public SectionStream GetSectionStream(string name, bool throwIfMissing = true)
	{
		var section = FindSectionByName(name);
		if (section == null)
		{
			if (throwIfMissing)
				throw new Exception("Cannot find section " + name + (filePath == null ? "" : " in " + filePath));
			else return null;
		}
		return GetSectionStream(section);
	}

	public SectionStream GetSectionStream(ElfSection section)
	{
		return new SectionStream(this, section);
	}
	/// <summary>
	/// Rejects negative counts and reads past the end before reading, and throws if the read comes
	/// back short. An offset at or past the end throws even for count 0, because ReadAt checks the
	/// offset.
	/// </summary>
	public byte[] ReadExactBytes(long offset, int count)
	{ 
		if (count < 0 || count > FileLength - offset)
			throw new IOException("Failed to read contents of ELF file at offset " + offset);
		var result = new byte[count]; 
		if (ReadAt(offset, result, 0, result.Length) != result.Length) 
			throw new IOException("Failed to read contents of ELF file at offset " + offset);
		return result;
	}
	internal byte[] ReadBytesAt(long offset, int count) { return ReadExactBytes(offset, count); }

	readonly string filePath;
	readonly ElfSectionFilter[] sectionFilters;

	/// <summary>
	/// A null options means DefaultBuffered. With preloading, the source is read from position 0 in
	/// a single Read into a MemoryStream, which then serves every read; the source is disposed at
	/// once with DisposeSourceAfterLoad, or else kept in ownedSource until Dispose. Otherwise the
	/// source is wrapped in a BufferedStream when BufferSize is positive, or used directly.
	/// </summary>
	public ElfReader(Stream source, ReadOptions options, bool disposeStream = true, ElfSectionFilter[] sectionFilters = null, string filePath = null, bool noRelocations = false)
	{ 
		if (options == null)
			options = ReadOptions.DefaultBuffered;
		this.disposeStream = disposeStream;
		this.noRelocations = noRelocations;

		if (options.PreloadIntoMemory)
		{
			ownedSource = source;
			source.Position = 0;
			var contents = new byte[source.Length];
			if (source.Read(contents, 0, contents.Length) != contents.Length)
				throw new Exception("Failed to buffer ELF file contents");
			stream = new MemoryStream(contents);
			if (options.DisposeSourceAfterLoad)
				DisposeHelper.Dispose(ref ownedSource);
		}
		else if (options.BufferSize > 0)
			stream = new BufferedStream(source, options.BufferSize);
		else
			stream = source;

		this.sectionFilters = sectionFilters;
		this.filePath = filePath;
	}

	/// <summary>
	/// Opens the file for reading while letting other processes read and write it. The reader
	/// disposes the file stream.
	/// </summary>
	public ElfReader(string path, ReadOptions options = null, ElfSectionFilter[] sectionFilters = null)
		: this(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), options, true, sectionFilters, path) { }
	
	public override string ToString()
	{
		return filePath;
	}

	/// <summary>
	/// disposeStream governs only the stream field. ownedSource, which preloading sets, is disposed
	/// in every case.
	/// </summary>
	public virtual void Dispose()
	{
		if (disposeStream)
			stream?.Dispose();
		DisposeHelper.Dispose(ref ownedSource);
	}

	/// <summary>
	/// A read-only view of one section, with positions relative to the section start. In cached
	/// mode, cachedBytes holds the whole relocated section and position indexes it. In streaming
	/// mode, position marks the section offset just past readBuffer, and bufferOffset is the next
	/// unread byte in it.
	/// </summary>
	public class SectionStream
		: Stream
	{
		public override string ToString() { return $"{file}:{section.SectionName}"; }

		readonly ElfReader file;
		readonly ElfSection section;

		long position;
		byte[] readBuffer;
		int bufferOffset;
		byte[] cachedBytes;

		internal SectionStream(ElfReader file, ElfSection section)
		{
			this.file = file;
			this.section = section;
		}

		public override bool CanRead { get { return true; } }

		public override bool CanSeek { get { return true; } }

		public override bool CanWrite { get { return false; } }

		public override void Flush() { }

		public override long Length
		{
			get { return (long)section.Size; }
		}

		/// <summary>
		/// Returns the cache when present. Otherwise it reads the section clamped to the end of the
		/// file, applies relocations, trims the array to what was read and caches it. Position is
		/// reset to 0 first, which drops any streaming buffer.
		/// </summary>
		public byte[] LoadAllBytes()
		{
			if (cachedBytes != null)
				return cachedBytes;
			Position = 0;
			var availableInFile = Math.Max(0, file.FileLength - (long)section.FileOffset);
			var data = new byte[Math.Min(Length, availableInFile)];
			var read = file.ReadAt((long)section.FileOffset, data, 0, data.Length);
			if (read < 0)
				read = 0;
			file?.Relocator?.trm2(data, section?.TargetSection, 0);
			if (data.Length != read) 
				Array.Resize(ref data, read);
			cachedBytes = data;
			return cachedBytes;
		}

		/// <summary>
		/// Later reads stream from the file again, starting at the current position.
		/// </summary>
		public void ClearCache()
		{
			cachedBytes = null;
		}

		public override long Position
		{
			// In streaming mode, position is the end of the buffered block, so the unread bytes
			// are subtracted. Example: a 65,536-byte block read from 0 leaves position at 65,536,
			// and with bufferOffset 100, Position is 100.
			get { var result = position; if (cachedBytes == null && readBuffer != null && bufferOffset < readBuffer.Length) result -= readBuffer.Length - bufferOffset; return result; }
			set
			{
				// A target inside the current block only moves bufferOffset, so seeking within it
				// needs no file read. Any other target drops the block, and the next Read refills
				// from there.
				if (readBuffer != null && cachedBytes == null)
				{
					var bufferEnd = position;
					var bufferStart = bufferEnd - readBuffer.Length;
					if (value >= bufferStart && value < bufferEnd)
					{
						bufferOffset = (int)(value - bufferStart);
						return;
					}
				}

				position = value;
				readBuffer = null;
				bufferOffset = 0;
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// In cached mode, copies whatever remains from Position, possibly 0 bytes, and
			// advances. A one-byte read skips Array.Copy.
			if (cachedBytes != null)
			{
				var start = Position;
				var available = Math.Max(Math.Min(count, cachedBytes.Length - (int)start), 0);
				if (available == 1)
					buffer[offset] = cachedBytes[start];
				else
					Array.Copy(cachedBytes, start, buffer, offset, available);
				Position = (start + available);
				return available;
			}
			int total = 0;
			for (; ; )
			{
				//First, exhaust contents of the buffer, if there's anything available
				int buffered = readBuffer == null ? 0 : (readBuffer.Length - bufferOffset);
				if (buffered > 0)
				{
					int chunk = Math.Min(buffered, count);

					Array.Copy(readBuffer, bufferOffset, buffer, offset, chunk);
					total += chunk;
					offset += chunk;
					count -= chunk;
					bufferOffset += chunk;
				}
				if (count == 0)
					return total;

				// Each refill allocates a new block of up to 64 KB that ends no later than the
				// section's end. The loop keeps reading until count is satisfied or a read
				// returns 0, so one call can span several blocks.
				var block = new byte[Math.Max(0L, Math.Min(65536L, (long)section.Size - position))];
				// Example: reading a 100,000-byte section from 0 in one call reads blocks of
				// 65,536 and 34,464 bytes; the next block size is 0, so the total is returned.
				if (block.Length == 0)
					return total;
				ulong blockStart;
				int read;
				blockStart = (ulong)position;
				read = file.ReadAt((long)section.FileOffset + (long)blockStart,  block, 0, block.Length);
				if (read < 0)
					read = 0;
				bufferOffset = 0;
				position += read;
				if (block.Length != read)
					Array.Resize(ref block, read);
				// Relocations are applied to each block with blockStart as its section offset, as
				// LoadAllBytes does with offset 0 for the whole section.
				file?.Relocator?.trm2(block, section?.TargetSection, (long)blockStart);
				readBuffer = block;

				if (read == 0)
					return total;
			}
		}

		/// <summary>
		/// Decodes through BinaryStreamReader on this stream and casts the result to uint.
		/// </summary>
		public uint ReadUnsignedLeb()
		{ 
			return (uint)BinaryStreamReader.ReadULeb128(this);
		}

		/// <summary>
		/// Takes 7 bits per byte, low bits first, and stops at the first byte whose high bit is
		/// clear; running off the end of data throws. Example: 0xE5 0x8E 0x26 gives 101 + 14 × 128
		/// + 38 × 16384 = 624485, and offset ends 3 bytes further on.
		/// </summary>
		public static ulong ReadUnsignedLeb(byte[] data, ref int offset)
		{
			ulong result = 0;
			int shift = 0;
			for (; ; )
			{
				if (offset >= data.Length)
					throw new LebTooLongException();
				var value = data[offset++];
				result |= ((ulong)(value & 0x7f)) << (shift);
				if ((value & 0x80) == 0)
					break;
				shift += 7;
			}

			return result;
		}
		public long ReadSignedLeb()
		{
			return BinaryStreamReader.ReadSLeb128(this);
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			long result;
			switch (origin)
			{
				case SeekOrigin.Begin:
					result = offset;
					break;
				case SeekOrigin.Current:
					result = Position + offset;
					break;
				case SeekOrigin.End:
					result = (long)section.Size + offset;
					break;
				default:
					throw new ArgumentException("origin");
			}
			// The allowed range is 0 to Size - 1, so seeking exactly to the end throws. Position
			// can still be set to Size directly. SeekOrigin.End adds the offset, so Seek(-4,
			// End) on a 100-byte section lands at 96.
			if (result < 0 || (ulong)result >= section.Size)
				throw new ArgumentException($"Invalid offset: {result} out of {section.Size}");
			Position = result;
			return Position;
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Reads up to the next zero byte and leaves the position after it; the zero byte is not
		/// included. In cached mode, a string with no terminator returns empty and moves to the
		/// end.
		/// </summary>
		public string ReadCString()
		{
			List<byte> bytes;
			if (cachedBytes != null)
			{
				int start = (int)position;
				while (position < cachedBytes.Length)
					if (cachedBytes[position++] == 0)
						return Encoding.UTF8.GetString(cachedBytes, start, (int)position - start - 1);
				return "";
			}
			else
			{
				bytes = new List<byte>();
				for (; ; )
				{
					byte value = (byte)ReadByte();
					if (value == 0)
						break;
					bytes.Add(value);
				}
			}
			return Encoding.UTF8.GetString(bytes.ToArray());
		}

		byte[] scratch;

		/// <summary>
		/// Returns the shared 8-byte scratch array, so the bytes hold only until the next read, and
		/// callers convert them at once. A short read throws.
		/// </summary>
		private byte[] ReadSwapped(int size)
		{
			if (size > 8)
				throw new Exception("Read request too large: " + size);
			var data = scratch ?? (scratch = new byte[8]);
			if (Read(data, 0, size) != size)
				throw new IOException($"End of section reached while trying to read {size} bytes");
			EndianHelper.ReverseIfNeeded(file.IsBigEndian, data, 0, size);
			return data;
		}

		public ulong ReadUInt64() { return BitConverter.ToUInt64(ReadSwapped(8), 0); }
		public uint ReadUInt32() { return BitConverter.ToUInt32(ReadSwapped(4), 0); }
		public ushort ReadUInt16() { return BitConverter.ToUInt16(ReadSwapped(2), 0); }

		public long ReadInt64() { return BitConverter.ToInt64(ReadSwapped(8), 0); }
		public int ReadInt32() { return BitConverter.ToInt32(ReadSwapped(4), 0); }
		public short ReadInt16() { return BitConverter.ToInt16(ReadSwapped(2), 0); }

		/// <summary>
		/// Reads a 2-, 4- or 8-byte value in the file's byte order; any other size throws.
		/// </summary>
		public ulong ReadUIntPointer(int size)
		{
			switch (size)
			{
				case 2: return ReadUInt16();
				case 4: return ReadUInt32();
				case 8: return ReadUInt64();
				default: throw new NotSupportedException("Invalid pointer size: " + size);
			}
		}
		/// <summary>
		/// The narrower signed reads are widened to long, so a 2- or 4-byte value keeps its sign.
		/// </summary>
		public long ReadIntPointer(int size)
		{
			switch (size)
			{
				case 2: return ReadInt16();
				case 4: return ReadInt32();
				case 8: return ReadInt64();
				default: throw new NotSupportedException("Invalid pointer size: " + size);
			}
		}


		public ulong ReadUIntPointer(bool is64Bit) { return ReadUIntPointer(is64Bit ? 8 : 4); }
		public long ReadIntPointer(bool is64Bit) { return ReadIntPointer(is64Bit ? 8 : 4); }

		public bool AtEnd { get { return Position >= Length; } }
		/// <summary>
		/// Header.IsValid selects the 64-bit layout, as elsewhere in the reader.
		/// </summary>
		public bool Is64Bit { get { return file.Header.IsValid; } }
	}

	/// <summary>
	/// Opens the file itself and reads only its first bytes, without an ElfReader.
	/// </summary>
	public static uint ReadMachineType(string path)
	{
		// Twenty bytes cover the signature and the 16-bit machine field at offset 0x12. The value
		// is read in the byte order given by the identification.
		var headerBytes = new byte[20];
		using (var fs = new FileStream(path ?? throw new Exception("ELF file path is not specified"), FileMode.Open, FileAccess.Read, FileShare.Read))
		{
			if (fs.Read(headerBytes, 0, headerBytes.Length) != headerBytes.Length)
				throw new Exception($"{path} is too small");
			if (!HasElfSignature(headerBytes))
				throw new Exception($"{path} is not an ELF file");
			// Example: bytes 0x12 0x34 at the machine offset give 0x1234 in a big-endian file and
			// 0x3412 otherwise.
			if (headerBytes[EndiannessOffset] == 2)
				return (uint)((headerBytes[MachineOffset] << 8) | headerBytes[MachineOffset + 1]);
			return (uint)(headerBytes[MachineOffset] | (headerBytes[MachineOffset + 1] << 8));
		}
	}

	/// <summary>
	/// Copies memory contents by address from sections that are both loadable and allocated, using
	/// RelocatedAddress when it is set. Sections are sorted by that address once, on the first
	/// call, and later changes to RelocatedAddress do not re-sort them. At a gap,
	/// bytesToNextSection is the distance to the next section and the bytes read so far are
	/// returned; otherwise bytesToNextSection is 0.
	/// </summary>
	public int ReadVirtualMemory(ulong address, byte[] buffer, int offset, int count, out ulong bytesToNextSection)
	{
		if (sectionsByAddress == null)
			sectionsByAddress = Sections.OrderBy(section => section.RelocatedAddress ?? section.Address).ToArray();

		int total = 0;
		for (int i = 0; i < sectionsByAddress.Length && count > 0;i++)
		{
			var section = sectionsByAddress[i];
			if (!section.IsLoadable || !section.IsAllocated)
				continue;
			var start = section.RelocatedAddress ?? section.Address;
			// Example: with sections at 0x1000 and 0x2000 of 0x100 bytes each, reading 0x20 bytes
			// at 0x10F0 takes 16 bytes from the first section. The second section then starts
			// 0xF00 past 0x1100, so the call returns 16 with bytesToNextSection 0xF00.
			if (start + section.Size > address)
			{
				if (start > address)
				{
					bytesToNextSection = start - address;
					return total;
				}
				int skip = (int)(address - start);
				int chunk = Math.Min(count, (int)(section.Size - (uint)skip));
				int read = ReadAt((long)section.FileOffset + skip, buffer, offset, chunk);
				total += read;
				offset += read;
				count -= read;
				address += (uint)read;
			}
		}
		bytesToNextSection = 0;
		return total;
	}

	ElfSection[] sectionsByAddress;
}

/// <summary>
/// The program headers (segments) of an ELF file and the sections they hold.
/// </summary>
public static class ElfLayout
{
	/// <summary>
	/// Holds a reader and the ELF header used to read program headers. The program header array is
	/// read once per instance, and LoadSections and ReadDynamicEntries each make a new instance.
	/// </summary>
	public class ElfLayoutReader
	{
		readonly ElfReader _File;
		readonly IPacketHeader _Header;
		IRegisterSet[] _Segments;

		public ElfLayoutReader(ElfReader file, IPacketHeader header)
		{
			_File = file;
			_Header = header;
		}

		/// <summary>
		/// The program headers in file order: the header's Offset field is where the table
		/// starts, Window the size of an entry and Priority their count.
		/// </summary>
		public IRegisterSet[] l332
		{
			get
			{
				if (_Segments == null)
				{
					// IRegisterSet is resolved through the file's GetSerializer, so the 32- or
					// 64-bit program header layout follows Header.IsValid. Each entry is read with
					// exactly the serializer's Position bytes.
					var reader = _File.GetSerializer(typeof(IRegisterSet));
					var segments = new IRegisterSet[_Header.Priority];
					for (int i = 0; i < segments.Length; i++)
					{
						var data = _File.ReadBytesAt((long)_Header.Offset + i * (long)_Header.Window, reader.Position);
						segments[i] = (IRegisterSet)reader.ReadValue(data, 0);
					}
					_Segments = segments;
				}
				return _Segments;
			}
		}

		/// <summary>
		/// Sets the Segment of each allocated section to the loadable segment (type 1) whose
		/// memory range holds it; the others keep null.
		/// </summary>
		public void rd23(ElfReader.ElfSection[] sections)
		{
			foreach (var section in sections)
			{
				if (!section.IsAllocated)
					continue;
				foreach (var segment in l332)
					if (segment.Control == 1 && section.Address >= segment.Address1 && section.Address + section.Size <= segment.Address1 + segment.Address4)
					{
						section.Segment = segment;
						break;
					}
			}
		}
	}
}
#endregion
