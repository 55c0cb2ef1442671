/*
 * Defines the binary layout of the archive: a signature, a header, a directory of fixed-size entry
 * records whose names and optional size and hash sit in a byte area, and several other fixed-size
 * records. Each struct's Write emits its fields in the same order its Read or Parse consumes them,
 * so changing one side means changing the other. TryReadVersion peeks at the start of the header
 * to locate the mutable area, while ArchiveHeader.Read decodes the whole header. ComputeHash and
 * NormalizePath are standalone string helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MeldeTia.Collections;

public static class ArchiveFormat
{
	public const string Signature = "XXSMARTARCHIVE\0";
	public const int MinimumFormatVersion = 2;
	public const int GuidSize = 16;

	/// <summary>
	/// Runs a 32-bit shift register over the UTF-8 bytes: each step feeds bit 18 XOR bit 11 XOR 1
	/// into bit 0, and the byte, OR-ed with 32, is multiplied by the state plus its top byte and
	/// added with wraparound. OR-ing with 32 maps ASCII 'A'-'Z' onto 'a'-'z', so names differing
	/// only in ASCII letter case hash alike; an empty string returns 0.
	/// </summary>
	public static uint ComputeHash(string value)
	{
		uint rv = 0;
		uint state = 3735910999u;
		foreach (var ch in Encoding.UTF8.GetBytes(value))
		{
			uint x = (state >> 18) ^ (state >> 11) ^ 1;
			state <<= 1;
			state |= x & 1;
			rv += (ch | 32u) * (state + (state >> 24));
		}
		return rv;
	}

	/// <summary>
	/// Backslashes become '/' before PathHelper.Normalize runs, and every leading '/' is stripped
	/// afterwards, so the result never starts with a separator.
	/// </summary>
	public static string NormalizePath(string path)
	{
		return PathHelper.Normalize(path.Replace('\\', '/')).TrimStart('/');
	}

	/// <summary>
	/// Archive header following the file signature
	/// </summary>
	public struct ArchiveHeader
	{
		/// <summary>
		/// The GUID identifying the content type
		/// </summary>
		public Guid ContentTypeId;
		public int FormatVersion;
		/// <summary>
		/// Optional mutable area data 
		/// </summary>
		public byte[] MutableData;
		public int EntryCount;
		public long DirectoryOffset;
		public int DirectorySize;
		public ushort EntrySize;
		public string Name;

		/// <summary>
		/// The mutable area is written as an Int32 length, 0 when MutableData is null, followed by
		/// its bytes; Read expects that length field only when FormatVersion is above 1.
		/// </summary>
		public void Write(PrimitiveWriter writer, bool includeSignature, bool includeName)
		{
			// Without the signature the output starts at the content-type GUID, which is where
			// Read with checkid false begins.
			if (includeSignature)
				writer.WriteRawString(Signature);
			writer.WriteBytes(ContentTypeId.ToByteArray());
			writer.WriteInt32(FormatVersion);
			writer.WriteInt32(MutableData?.Length ?? 0);
			if (MutableData != null)
				writer.WriteBytes(MutableData);
			writer.WriteInt32(EntryCount);
			writer.WriteInt64(DirectoryOffset);
			writer.WriteInt32(DirectorySize);
			writer.WriteUInt16(EntrySize);
			if (includeName)
				writer.WriteShortString(Name ?? "");
		}

		/// <summary>
		/// Works from the stream's current position: it checks the signature, throwing on mismatch
		/// rather than returning false, skips the 16-byte content-type GUID and reads the version.
		/// Below version 2 it returns false with mutableAreaSize 0; otherwise it reads the area
		/// length, rejects negative or past-end values, and returns true with the stream left at
		/// the first mutable byte, which ReadMutableArea relies on.
		/// </summary>
		public static bool TryReadVersion(Stream stream, out int mutableAreaSize)
		{
			mutableAreaSize = 0;
			var reader = new BinaryStreamReader(stream, false);
			var cid = Encoding.ASCII.GetBytes(Signature);
			if (!reader.ReadBytes(cid.Length).SequenceEqual(cid))
				throw new Exception("File signature mismatch");
			//Content type
			stream.Seek(GuidSize, SeekOrigin.Current);
			//Format version
			if (reader.ReadInt32() < 2)
			{
				//Old format without a mutable area
				return false;
			}
			mutableAreaSize = reader.ReadInt32();
			if (mutableAreaSize < 0 || mutableAreaSize > stream.Length - stream.Position)
				throw new Exception("Invalid mutable area size: " + mutableAreaSize);

			return true;
		}

		/// <summary>
		/// With checkid false the reader must already be past the signature. The mutable-area
		/// length and bytes are read only when FormatVersion exceeds 1, and the name is always read
		/// as a UInt16-prefixed string.
		/// </summary>
		public static ArchiveHeader Read(BinaryStreamReader reader, bool checkid)
		{
			if (checkid)
			{
				var id = Encoding.ASCII.GetBytes(Signature);
				if (!reader.ReadBytes(id.Length).SequenceEqual(id))
					throw new Exception("File signature mismatch");
			}

			//Content type
			ArchiveHeader md = new ArchiveHeader();
			// Guid(byte[]) takes exactly 16 bytes in the same layout ToByteArray produced in
			// Write.
			md.ContentTypeId = new Guid(reader.ReadBytes(GuidSize));
			md.FormatVersion = reader.ReadInt32();
			if (md.FormatVersion > 1)
			{
				int mutableSize = reader.ReadInt32();
				md.MutableData = reader.ReadBytes(mutableSize);
			}

			md.EntryCount = reader.ReadInt32();
			md.DirectoryOffset = reader.ReadInt64();
			md.DirectorySize = reader.ReadInt32();
			md.EntrySize = reader.ReadUInt16();
			md.Name = reader.ReadUInt16PrefixedString();

			return md;
		}
	}

	/// <summary>
	/// Fixed-size prolog of a file area
	/// </summary>
	public struct EntryRecord
	{
		/// <summary>
		/// Offset of the beginning of the data
		/// </summary>
		public long DataOffset;
		/// <summary>
		/// Length of the area on disk (e.g. compressed)
		/// </summary>
		public long DataSize;
		public uint Crc;
		public ushort EntryKind;
		public ushort Revision;
		/// <summary>
		/// Offset of the path string in the file area directory
		/// </summary>
		public int NameOffset;
		public ushort NameLength;
		public EntryFlags Flags;
		public const int RecordSize = 32;

		/// <summary>
		/// The extras of one entry are the name bytes at NameOffset, then an 8-byte uncompressed
		/// size if HasSize is set, then a 16-byte hash if HasHash is set, in that order. The whole
		/// span is bounds-checked before any read; for example a 10-byte name with both flags needs
		/// 10 + 8 + 16 = 34 bytes from NameOffset.
		/// </summary>
		public EntryExtras ReadExtras(byte[] areaDirectory)
		{
			EntryExtras rv = new EntryExtras();

			long extrasSize = NameLength;
			if ((Flags & EntryFlags.HasSize) != 0)
				extrasSize += 8;
			if ((Flags & EntryFlags.HasHash) != 0)
				extrasSize += GuidSize;
			// extrasSize is a long, so NameOffset plus it cannot overflow int.
			if (NameOffset < 0 || NameOffset + extrasSize > areaDirectory.Length)
				throw new Exception("Entry name offset is outside the area directory: " + NameOffset);

			// A zero length leaves Name null rather than empty.
			if (NameLength != 0)
				rv.Name = Encoding.UTF8.GetString(areaDirectory, NameOffset, NameLength);

			int offset = NameOffset + NameLength;

			if ((Flags & EntryFlags.HasSize) != 0)
			{
				rv.UncompressedSize = BitConverter.ToInt64(areaDirectory, offset);
				offset += 8;
			}

			if ((Flags & EntryFlags.HasHash) != 0)
			{
				rv.Hash = new byte[GuidSize];
				Array.Copy(areaDirectory, offset, rv.Hash, 0, GuidSize);
				offset += GuidSize;
			}
			return rv;
		}

		public bool HasFlag(EntryFlags flag)
		{
			return (Flags & flag) != 0;
		}

		/// <summary>
		/// Writes 32 bytes in the order Parse reads them: DataOffset at 0, DataSize at 8, Crc at
		/// 16, EntryKind at 20, Revision at 22, NameOffset at 24, NameLength at 28, Flags at 30.
		/// </summary>
		public void Write(PrimitiveWriter writer)
		{
			writer.WriteInt64(DataOffset);
			writer.WriteInt64(DataSize);
			writer.WriteUInt32(Crc);
			writer.WriteUInt16(EntryKind);
			writer.WriteUInt16(Revision);
			writer.WriteInt32(NameOffset);
			writer.WriteUInt16(NameLength);
			writer.WriteUInt16((ushort)(int)Flags);
		}

		/// <summary>
		/// entrySize is only checked to be at least RecordSize; any bytes past the first 32 of a
		/// record are ignored.
		/// </summary>
		public static EntryRecord Parse(byte[] data, int offset, int entrySize)
		{
			if (entrySize < RecordSize)
				throw new Exception("Entry size too small: " + entrySize);

			return new EntryRecord
			{
				DataOffset = BitConverter.ToInt64(data, offset),
				DataSize = BitConverter.ToInt64(data, offset + 8),
				Crc = BitConverter.ToUInt32(data, offset + 16),
				EntryKind = BitConverter.ToUInt16(data, offset + 20),
				Revision = BitConverter.ToUInt16(data, offset + 22),
				NameOffset = BitConverter.ToInt32(data, offset + 24),
				NameLength = BitConverter.ToUInt16(data, offset + 28),
				Flags = (EntryFlags)BitConverter.ToUInt16(data, offset + 30)
			};
		}

		/// <summary>
		/// Mutates this record: NameOffset becomes absoluteOffset, NameLength the stored name byte
		/// count, and HasSize and HasHash are set or cleared to match what is appended, so the
		/// returned bytes and the record must be written together for ReadExtras to decode them.
		/// Because this is a struct, calling it on a copy leaves the original unchanged. Example:
		/// name "a.txt" (5 bytes) with a size and no hash yields 13 bytes, NameLength 5, HasSize
		/// set, HasHash cleared.
		/// </summary>
		public byte[] BuildExtraData(EntryExtras md, int absoluteOffset)
		{
			NameOffset = absoluteOffset;

			var tmp = new List<byte>();

			if (!string.IsNullOrEmpty(md.Name))
			{
				tmp.AddRange(Encoding.UTF8.GetBytes(md.Name));
				if (tmp.Count > ushort.MaxValue)    //Clip silently to fit in the "width" field
					tmp.RemoveRange(ushort.MaxValue, tmp.Count - ushort.MaxValue);

				NameLength = (ushort)tmp.Count;
			}
			else
				NameLength = 0;

			if (md.UncompressedSize.HasValue)
			{
				tmp.AddRange(BitConverter.GetBytes(md.UncompressedSize.Value));
				Flags |= EntryFlags.HasSize;
			}
			else
				Flags &= ~EntryFlags.HasSize;

			// A null hash or one of any length other than 16 is dropped and HasHash cleared.
			if (md.Hash?.Length == GuidSize)
			{
				tmp.AddRange(md.Hash);
				Flags |= EntryFlags.HasHash;
			}
			else
				Flags &= ~EntryFlags.HasHash;
			return tmp.ToArray();
		}

		public struct EntryExtras
		{
			public string Name;
			/// <summary>
			/// Uncompressed length
			/// </summary>
			public long? UncompressedSize;
			public byte[] Hash;
		}
	}

	/// <summary>
	/// Stored as 12 bytes: the Int64 offset, then the Int32 count.
	/// </summary>
	public struct SizedOffset
	{
		public long Offset;
		public int Count;

		public void Write(PrimitiveWriter writer)
		{
			writer.WriteInt64(Offset);
			writer.WriteInt32(Count);
		}

		public static SizedOffset Read(BinaryStreamReader reader)
		{
			return new SizedOffset
			{
				Offset = reader.ReadInt64(),
				Count = reader.ReadInt32()
			};
		}
	}

	/// <summary>
	/// Stored as 32 bytes in field order.
	/// </summary>
	public struct StreamSpan
	{
		public long Start;
		public long TotalSize;
		public long Length;
		public ushort Attributes;
		public ushort Extra;
		public uint Checksum;

		public static StreamSpan Read(BinaryStreamReader reader)
		{
			return new StreamSpan
			{
				Start = reader.ReadInt64(),
				TotalSize = reader.ReadInt64(),
				Length = reader.ReadInt64(),
				Attributes = reader.ReadUInt16(),
				Extra = reader.ReadUInt16(),
				Checksum = reader.ReadUInt32()
			};
		}

		public void Write(PrimitiveWriter writer)
		{
			writer.WriteInt64(Start);
			writer.WriteInt64(TotalSize);
			writer.WriteInt64(Length);
			writer.WriteUInt16(Attributes);
			writer.WriteUInt16(Extra);
			writer.WriteUInt32(Checksum);
		}

		/// <summary>
		/// For Start 100, Length 50 and TotalSize 200 this gives "100..150 (50/200)".
		/// </summary>
		public override string ToString()
		{
			return string.Format("{0}..{1} ({2}/{3})", Start, Start + Length, Length, TotalSize);
		}
	}

	/// <summary>
	/// Two Int32 values, 8 bytes, matching RecordSize; Options is stored as the raw int of
	/// AccessFlags.
	/// </summary>
	public struct ObjectDescriptor
	{
		public int Id;
		public AccessFlags Options;
		public const int RecordSize = 8;

		public void Write(PrimitiveWriter writer)
		{
			writer.WriteInt32(Id);
			writer.WriteInt32((int)Options);
		}

		public static ObjectDescriptor Read(BinaryStreamReader reader)
		{
			return new ObjectDescriptor
			{
				Id = reader.ReadInt32(),
				Options = (AccessFlags)reader.ReadInt32()
			};
		}
	}

	/// <summary>
	/// Stored as 32 bytes: Index, Group, two 64-bit words and Extra. Each word packs a flag in its
	/// top bit and a 63-bit value in the rest, and the Flag and Value properties change one part
	/// while keeping the other.
	/// </summary>
	public struct StreamRecord
	{
		public int Index;
		public int Group;
		public ulong PrimaryBits;
		public ulong SecondaryBits;
		public long Extra;
		private const ulong ValueMask = 0x7FFFFFFFFFFFFFFFUL;
		private const ulong FlagMask = 0x8000000000000000UL;
		public const int RecordSize = 32;

		public bool PrimaryFlag
		{
			get => (PrimaryBits & FlagMask) != 0;
			set
			{
				if (value)
					PrimaryBits |= FlagMask;
				else
					PrimaryBits &= ValueMask;
			}
		}

		public bool SecondaryFlag
		{
			get => (SecondaryBits & FlagMask) != 0;
			set
			{
				if (value)
					SecondaryBits |= FlagMask;
				else
					SecondaryBits &= ValueMask;
			}
		}

		/// <summary>
		/// The getter drops the flag bit; the setter keeps only the low 63 bits of value, so
		/// setting -1 stores 0x7FFFFFFFFFFFFFFF and leaves the flag unchanged. Example: PrimaryBits
		/// 0x8000000000000005 reads as PrimaryFlag true and PrimaryValue 5.
		/// </summary>
		public long PrimaryValue
		{
			get => (long)PrimaryBits & long.MaxValue;
			set => PrimaryBits = (PrimaryBits & FlagMask) | (ulong)(value & long.MaxValue);
		}

		public long SecondaryValue
		{
			get => (long)SecondaryBits & long.MaxValue;
			set => SecondaryBits = (SecondaryBits & FlagMask) | (ulong)(value & long.MaxValue);
		}

		public void Write(PrimitiveWriter writer)
		{
			writer.WriteInt32(Index);
			writer.WriteInt32(Group);
			writer.WriteUInt64(PrimaryBits);
			writer.WriteUInt64(SecondaryBits);
			writer.WriteInt64(Extra);
		}

		public static StreamRecord Read(byte[] data, int offset)
		{
			return new StreamRecord
			{
				Index = BitConverter.ToInt32(data, offset),
				Group = BitConverter.ToInt32(data, offset + 4),
				PrimaryBits = BitConverter.ToUInt64(data, offset + 8),
				SecondaryBits = BitConverter.ToUInt64(data, offset + 16),
				Extra = BitConverter.ToInt64(data, offset + 24)
			};
		}
	}

	/// <summary>
	/// Stored as 8 bytes, Low then High, each in BitConverter's platform byte order.
	/// </summary>
	public struct Stamp
	{
		public uint Low;
		public int High;
		public const int Size = 8;

		public void Write(CompactArray<byte> output)
		{
			output.AddRange(BitConverter.GetBytes(Low));
			output.AddRange(BitConverter.GetBytes(High));
		}

		public static Stamp Read(byte[] data, int offset)
		{
			return new Stamp
			{
				Low = BitConverter.ToUInt32(data, offset),
				High = BitConverter.ToInt32(data, offset + 4)
			};
		}
	}

	public enum ObjectStreamType
	{
		Invalid = 0,
		ObjectDescriptorList = 1,
		StringTable = 2,
		FullPathIndex = 3,
		NameOnlyIndex = 4,
		DirectoryLinkTable = 5,
		ObjectData = 6,
		/// <summary>
		/// Types 1 through 5 fall in the preloaded range bounded by these two aliases; ObjectData
		/// (6) lies outside it.
		/// </summary>
		FirstPreloadedStreamType = 1,
		LastPreloadedStreamType = 5,
		/// <summary>
		/// The writer's names of the two hash tables: exact names are looked up in the case-sensitive
		/// one, names in any case in the other.
		/// </summary>
		CaseSensitiveHashTable = NameOnlyIndex,
		CaseInsensitiveHashTable = FullPathIndex,
	}

	public enum DecompressorKind
	{
		None = 0,
		Default = 1,
		Xz = 2
	}

	public enum EntryType
	{
		None = 0,
		Area = 1,
		IndexedObjectStore = 2,
		ObjectStore = 3
	}

	[Flags]
	public enum AccessFlags
	{
		None = 0,
		Read = 1,
		Write = 2
	}

	/// <summary>
	/// Bit values combined in EntryRecord.Flags; only the low 16 bits are stored in a record.
	/// </summary>
	[Flags]
	public enum EntryFlags
	{
		None = 0,
		Deleted = 1,
		Encrypted = 2,
		HasSize = 4,
		HasHash = 8,
		IsAlias = 16,
		Compressed = 32
	}
}
