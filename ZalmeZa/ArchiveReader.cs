/*
 * Reads an archive whose header points to a table of data streams, each optionally compressed, and
 * locates the descriptor list, string table and hash indices among them by stream type. Items are
 * 32-byte descriptor records stored after an 8-byte list header; their names resolve through the
 * string table. Lookups hash a normalized path into a bucket of candidate descriptor indices, then
 * confirm each candidate by comparing the stored name. Every raw read goes through one
 * SharedStreamReader over the stream given to the constructor, and that stream is disposed with
 * the reader. The string table and each hash index are loaded on first use and kept for the
 * reader's lifetime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;

public class ArchiveReader : IDisposable
{
	long _headerOffset;
	private IStreamFactory _locator;
	private SharedStreamReader _secondaryStream;
	private ArchiveFormat.SizedOffset _header;
	private StreamEntry[] _dataStreams;
	private int _descriptorStreamIndex;
	private StringTable _stringTable;
	private HashIndex _fullPathIndex;
	private HashIndex _nameIndex;
	private HashIndex _pathLinkTable;
	private readonly ArchiveFormat.ObjectDescriptor _descriptorListHeader;

	/// <summary>
	/// Loads the string table if needed, opens a fresh decoded copy of the descriptor list, reads
	/// record number index, and returns that record's name from the string table.
	/// </summary>
	public string GetNameAt(int index)
	{
		PrepareIndices();
		using (var stm = _dataStreams[_descriptorStreamIndex].OpenDecodedStream())
		{
			var line = GetObjectDescriptor(stm, index, new byte[32]);
			return _stringTable.GetString(line.Index);
		}
	}

	public ArchiveReader(Stream stream, IStreamFactory locator)
	{
		// Offsets inside the archive header are relative to where the stream is positioned on
		// entry, not to the start of the stream.
		_headerOffset = stream.Position;
		_locator = locator;

		BinaryStreamReader reader = new BinaryStreamReader(stream, false);
		_header = ArchiveFormat.SizedOffset.Read(reader);

		// The header gives the number of stream-table entries and where they start; each entry is
		// read in sequence from that position.
		_dataStreams = new StreamEntry[_header.Count];
		stream.Position = _headerOffset + _header.Offset;
		for (int i = 0; i < _dataStreams.Length; i++)
			_dataStreams[i] = new StreamEntry(this, i, ArchiveFormat.StreamSpan.Read(reader));

		_descriptorStreamIndex = FindStreamByType(ArchiveFormat.ObjectStreamType.ObjectDescriptorList);
		// From here on, all raw stream data is read through this shared wrapper, which takes
		// ownership of the stream.
		_secondaryStream = new SharedStreamReader(stream);

		// The descriptor list's own 8-byte header is kept so FindItem can check its access options
		// without reopening the list.
		using (var stm = _dataStreams[_descriptorStreamIndex].OpenDecodedStream())
			_descriptorListHeader = ArchiveFormat.ObjectDescriptor.Read(new BinaryStreamReader(stm, false));
	}

	public IEnumerable<IStreamInfo> Streams => _dataStreams;

	/// <summary>
	/// Returns the first stream whose Attributes equal the requested type, or -1 when no stream has
	/// that type.
	/// </summary>
	int FindStreamByType(ArchiveFormat.ObjectStreamType type)
	{
		for (int i = 0; i < _dataStreams.Length; i++)
			if (_dataStreams[i].header.Attributes == (ushort)type)
				return i;

		return -1;
	}

	/// <summary>
	/// Closes each entry's cached decoded stream, then the shared reader, which also disposes the
	/// stream passed to the constructor.
	/// </summary>
	public void Dispose()
	{
		foreach (var stm in _dataStreams)
			stm.Dispose();

		_secondaryStream.Dispose();
	}

	public Stream OpenStream(int index) => _dataStreams[index].OpenDecodedStream();

	/// <summary>
	/// SecondaryFlag is checked before PrimaryFlag, so a record with both flags set becomes a link.
	/// Only when neither flag is set is the record treated as a file.
	/// </summary>
	private ArchiveItem CreateObjectFromDescriptor(ArchiveFormat.StreamRecord header)
	{
		if (header.SecondaryFlag)
			return new LinkItem(this, header);
		else if (header.PrimaryFlag)
			return new FolderItem(this, header);
		else
			return new FileItem(this, header);
	}

	public IEnumerable<ArchiveItem> AllItems
	{
		get
		{
			if (_descriptorStreamIndex == -1)
				throw new Exception("Missing descriptor list");

			PrepareIndices();
			// A fresh decoded stream is opened for each enumeration. Because this is an iterator,
			// it stays open until enumeration finishes or the enumerator is disposed.
			using (Stream indexStream = _dataStreams[_descriptorStreamIndex].OpenDecodedStream())
			{
				var header = ArchiveFormat.ObjectDescriptor.Read(new BinaryStreamReader(indexStream, false));

				// The header's Id is the record count. For example, 100 records require a length
				// of 8 + 100 * 32 = 3208 bytes.
				int expectedSize = 8 + header.Id * 32;
				if (expectedSize != indexStream.Length)
					throw new Exception(string.Format("Unexpected descriptor list size: {0}, expected {1}", indexStream.Length, expectedSize));

				// Records are read in batches of 10240 (327680 bytes). For example, 25000 records
				// give batches of 10240, 10240 and 4520. A short batch is accepted only when it
				// completes the count.
				byte[] buf = new byte[32 * 10240];
				int done = 0;
				while (done < header.Id)
				{
					int read = indexStream.Read(buf, 0, buf.Length);
					int bufSize = read / 32;
					for (int pos = 0; pos < bufSize; pos++, done++)
						yield return CreateObjectFromDescriptor(ArchiveFormat.StreamRecord.Read(buf, pos * 32));

					if (bufSize != 10240)
					{
						if (done == header.Id)
							break;
						throw new Exception("Failed to read the object descriptor stream");
					}
				}
			}
		}
	}

	/// <summary>
	/// The string table is loaded once. A non-null _stringTable marks that loading has happened,
	/// and every name lookup depends on it.
	/// </summary>
	private void PrepareIndices()
	{
		if (_stringTable != null)
			return;

		int idx = FindStreamByType(ArchiveFormat.ObjectStreamType.StringTable);
		if (idx == -1)
			throw new Exception("Missing string table");

		using (var stm = _dataStreams[idx].OpenDecodedStream())
			_stringTable = new StringTable(stm, 0, (int)stm.Length);
	}

	/// <summary>
	/// With exactMatch set, candidates come from the NameOnlyIndex and must equal the normalized
	/// name exactly. Otherwise the FullPathIndex is used and names are compared after
	/// CasePreservingToLower. Results are produced lazily, one item per matching candidate.
	/// </summary>
	public IEnumerable<ArchiveItem> FindByName(string name, bool exactMatch, bool followLinks = true)
	{
		if (name == null)
			throw new ArgumentNullException(nameof(name));

		name = ArchiveFormat.NormalizePath(name);
		using (Stream stm = _dataStreams[_descriptorStreamIndex].OpenDecodedStream())
		{
			// GetHashIndex also loads the string table, so this call must come before any
			// _stringTable.GetString below.
			HashIndex hashIndex = GetHashIndex(exactMatch ? ArchiveFormat.ObjectStreamType.NameOnlyIndex : ArchiveFormat.ObjectStreamType.FullPathIndex);
			byte[] buf = new byte[32];

			foreach (var cur in hashIndex.FindIndices(name))
			{
				var desc = GetObjectDescriptor(stm, cur, buf);
				var curName = _stringTable.GetString(desc.Index);
				if (exactMatch)
				{
					if (curName != name)
						continue;
				}
				else if (PathHelper.CasePreservingToLower(curName) != PathHelper.CasePreservingToLower(name))
					continue;

				// A link is followed one hop only; its SecondaryValue is the target's descriptor
				// index. A negative target yields null instead of an item.
				if (desc.SecondaryFlag && followLinks)
				{
					if (desc.SecondaryValue < 0)
					{
						yield return null;
						continue;
					}

					desc = GetObjectDescriptor(stm, (int)desc.SecondaryValue, buf);
				}

				yield return CreateObjectFromDescriptor(desc);
			}
		}
	}

	/// <summary>
	/// Record idx starts at byte 8 + idx * 32; for example, idx 3 is read at offset 104. A short
	/// read means the index lies beyond the list.
	/// </summary>
	private static ArchiveFormat.StreamRecord GetObjectDescriptor(Stream stm, int idx, byte[] buffer)
	{
		stm.Position = 8 + idx * 32;
		if (stm.Read(buffer, 0, buffer.Length) != buffer.Length)
			throw new Exception(string.Format("Invalid index {0} from hash table", idx));
		return ArchiveFormat.StreamRecord.Read(buffer, 0);
	}

	/// <summary>
	/// The exact lookup runs first unless SkipExactMatch is set. If that finds nothing,
	/// SearchDirectoryLinks is set, the path is non-empty, and the list header has the Write access
	/// flag, path prefixes are checked against the directory link table.
	/// </summary>
	public ArchiveItem FindItem(string fullPath, SearchOptions method = SearchOptions.Default)
	{
		fullPath = ArchiveFormat.NormalizePath(fullPath ?? throw new ArgumentNullException(nameof(fullPath)));
		bool followLinks = (method & SearchOptions.FollowLinks) != 0;

		ArchiveItem res = null;
		if ((method & SearchOptions.SkipExactMatch) == 0)
			res = FindByName(fullPath, true, followLinks).FirstOrDefault();

		if (res == null && (method & SearchOptions.SearchDirectoryLinks) != 0 &&
			!string.IsNullOrEmpty(fullPath) && ((_descriptorListHeader.Options & ArchiveFormat.AccessFlags.Write) != 0))
		{
			Stream stream = null;
			var pathLinkTable = GetHashIndex(ArchiveFormat.ObjectStreamType.DirectoryLinkTable);
			byte[] buf = new byte[32];
			try
			{
				// Each pass takes the prefix up to the next '/', or the whole path. If the prefix
				// is a directory link, it is replaced by the target's name and the exact lookup is
				// retried. For example, with "a/b" linked to "x/y", "a/b/c" becomes "x/y/c", and
				// the next prefix is the whole path.
				int idx = -1;
				do
				{
					idx = fullPath.IndexOf('/', idx + 1);
					if (idx == -1)
						idx = fullPath.Length;

					var cur = fullPath.Substring(0, idx);
					foreach (var entry in pathLinkTable.FindIndices(cur))
					{
						// The descriptor stream is opened only when some prefix has hash
						// candidates. The finally block closes it on every exit path.
						if (stream == null)
							stream = _dataStreams[_descriptorStreamIndex].OpenDecodedStream();

						var desc = GetObjectDescriptor(stream, entry, buf);
						if (_stringTable.GetString(desc.Index) != cur)
							continue;

						// A link whose target index is negative ends the whole search with null.
						if (desc.SecondaryValue < 0)
							return null;
						else
						{
							var link = GetObjectDescriptor(stream, (int)desc.SecondaryValue, buf);
							var replacement = _stringTable.GetString(link.Index);
							fullPath = replacement + (idx == fullPath.Length ? "" : fullPath.Substring(idx));
							// Scanning resumes at the end of the replacement, so the next '/'
							// search starts inside the remainder of the rewritten path.
							idx = replacement.Length;
						}

						break;
					}

					res = FindByName(fullPath, true, followLinks).FirstOrDefault();
				} while (res == null && idx < fullPath.Length);
			}
			finally
			{
				stream?.Dispose();
			}
		}

		return res;
	}

	/// <summary>
	/// NameOnlyIndex, FullPathIndex and DirectoryLinkTable are each cached in their own field after
	/// the first load. Any other type throws ArgumentException.
	/// </summary>
	private HashIndex GetHashIndex(ArchiveFormat.ObjectStreamType type)
	{
		PrepareIndices();

		HashIndex ret;
		switch (type)
		{
			case ArchiveFormat.ObjectStreamType.NameOnlyIndex:
				ret = _nameIndex;
				break;
			case ArchiveFormat.ObjectStreamType.FullPathIndex:
				ret = _fullPathIndex;
				break;
			case ArchiveFormat.ObjectStreamType.DirectoryLinkTable:
				ret = _pathLinkTable;
				break;
			default:
				throw new ArgumentException();
		}

		if (ret == null)
		{
			int idx = FindStreamByType(type);
			if (idx == -1)
				throw new Exception("Missing index of type " + type.ToString());

			using (var stm = _dataStreams[idx].OpenDecodedStream())
				ret = new HashIndex(stm);

			switch (type)
			{
				case ArchiveFormat.ObjectStreamType.NameOnlyIndex:
					_nameIndex = ret;
					break;
				case ArchiveFormat.ObjectStreamType.FullPathIndex:
					_fullPathIndex = ret;
					break;
				case ArchiveFormat.ObjectStreamType.DirectoryLinkTable:
					_pathLinkTable = ret;
					break;
			}
		}

		return ret;
	}

	[Flags]
	public enum SearchOptions
	{
		None = 0,
		FollowLinks = 1,
		SearchDirectoryLinks = 2,
		SkipExactMatch = 4,
		/// <summary>
		/// Default equals FollowLinks | SearchDirectoryLinks.
		/// </summary>
		Default = 3,
	}

	public interface IStreamInfo
	{
		int Index { get; }
		long PackedSize { get; }
		long UnpackedSize { get; }
		ArchiveFormat.ObjectStreamType StreamType { get; }
	}

	/// <summary>
	/// Wraps one stream-table entry. In the header, Attributes holds the stream type, Extra the
	/// compression kind, Length the packed size, TotalSize the unpacked size and Start the raw
	/// offset.
	/// </summary>
	class StreamEntry : IStreamInfo, IDisposable
	{
		private readonly ArchiveReader _parent;
		private readonly int _idx;
		public ArchiveFormat.StreamSpan header;
		Stream _stm;

		public int Index { get { return _idx; } }
		public ArchiveFormat.ObjectStreamType StreamType => (ArchiveFormat.ObjectStreamType)header.Attributes;
		public long PackedSize => header.Length;
		public long UnpackedSize => header.TotalSize;

		public StreamEntry(ArchiveReader parent, int idx, ArchiveFormat.StreamSpan desc)
		{
			_parent = parent;
			_idx = idx;
			header = desc;
		}

		public void Dispose()
		{
			DisposeHelper.Dispose(ref _stm);
		}

		/// <summary>
		/// Returns a new, independent stream on each call. If the stream is compressed, the locator
		/// must supply a decompressor for the Extra kind, and the result reports TotalSize as its
		/// length.
		/// </summary>
		public Stream OpenDecodedStream()
		{
			ArchiveFormat.DecompressorKind compressionType = (ArchiveFormat.DecompressorKind)header.Extra;
			RawEntryStream rawStream = new RawEntryStream(this);

			if (compressionType == ArchiveFormat.DecompressorKind.None)
				return rawStream;

			IStreamOpener decompressor = _parent._locator.CreateStream(compressionType) ?? throw new Exception("Failed to locate a matching decompressor");
			return new DecompressingStream(rawStream, decompressor, header.TotalSize);
		}

		/// <summary>
		/// Keeps one decoded stream per entry, shared by all callers until the entry is disposed.
		/// </summary>
		public Stream GetCachedStream()
		{
			if (_stm == null)
				_stm = OpenDecodedStream();
			return _stm;
		}

		private abstract class ReadOnlyStreamBase : AreaStreamBase
		{
			public override bool CanRead => true;
			public override bool CanWrite => false;

			public override void Flush()
			{
				throw new NotSupportedException();
			}

			public override void SetLength(long value)
			{
				throw new NotSupportedException();
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				throw new NotSupportedException();
			}

			protected ReadOnlyStreamBase()
			{
			}
		}

		private class RawEntryStream : ReadOnlyStreamBase
		{
			private readonly StreamEntry _entry;
			private long _position;

			public RawEntryStream(StreamEntry entry)
			{
				_entry = entry;
			}

			public override long Length => _entry.header.Length;

			public override long Position
			{
				get { return _position; }
				set
				{
					if (value < 0 || value > Length)
						throw new ArgumentException("Invalid stream position: " + value.ToString());
					_position = value;
				}
			}

			/// <summary>
			/// Reads are clamped to the packed length and issued at Start plus the current position
			/// in the underlying stream.
			/// </summary>
			public override int Read(byte[] buffer, int offset, int count)
			{
				count = SubStream.ClampLength(count, _position, Length);
				int read = _entry._parent._secondaryStream.ReadAt(_position + _entry.header.Start, buffer, offset, count);
				if (read > 0)
					_position += read;
				return read;
			}
		}

		/// <summary>
		/// The decoder reads forward only. Setting the position backwards, or setting it for the
		/// first time, reopens the decoder from raw offset 0; moving forward decodes and discards
		/// bytes.
		/// </summary>
		private class DecompressingStream : ReadOnlyStreamBase
		{
			private RawEntryStream _source;
			private IStreamOpener _opener;
			private IByteReader _reader;
			private readonly long _length;
			private long _position;

			public DecompressingStream(RawEntryStream source, IStreamOpener opener, long length)
			{
				_source = source;
				_opener = opener;
				_length = length;
				// Setting Position here creates the first reader, because _reader is still null.
				Position = 0;
			}

			public override long Length => _length;

			public override long Position
			{
				get { return _position; }
				set
				{
					if (value < _position || _reader == null)
					{
						DisposeHelper.Dispose(ref _reader);
						_source.Position = 0;
						_position = 0;
						_reader = _opener.Open(_source);
					}

					byte[] buf = null;
					while (value > _position)
					{
						if (buf == null)
							buf = new byte[Math.Min(262144L, value - _position)];

						int chunk = (int)Math.Min(buf.Length, value - Position);
						if (_reader.Read(buf, 0, chunk) != chunk)
							throw new Exception("Failed to read compressed data at offset " + _position.ToString());
						_position += chunk;
					}
				}
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				count = SubStream.ClampLength(count, _position, Length);
				int read = _reader.Read(buffer, offset, count);
				if (read > 0)
					_position += read;
				return read;
			}

			protected override void Dispose(bool disposing)
			{
				base.Dispose(disposing);
				DisposeHelper.Dispose(ref _reader);
			}
		}
	}

	/// <summary>
	/// Remembers where the last read ended and seeks only when a request starts elsewhere. This
	/// lets sequential reads from the same entry continue without repositioning.
	/// </summary>
	class SharedStreamReader : IDisposable
	{
		Stream _stm;
		long _lastPos;
		public SharedStreamReader(Stream mainStream)
		{
			_stm = mainStream;
			_lastPos = _stm.Position;
		}

		public void Dispose()
		{
			_stm.Dispose();
		}

		public int ReadAt(long position, byte[] output, int start, int length)
		{
			if (_lastPos != position)
			{
				_stm.Position = _lastPos = position;
			}

			int read = _stm.Read(output, start, length);
			if (read > 0)
				_lastPos += read;

			return read;
		}
	}

	public class ArchiveItem
	{
		protected readonly ArchiveReader archive;
		protected readonly ArchiveFormat.StreamRecord descriptor;

		public ArchiveItem(ArchiveReader parent, ArchiveFormat.StreamRecord header)
		{
			archive = parent;
			descriptor = header;
		}

		/// <summary>
		/// Only the descriptor is hashed, while equality also requires the same ArchiveReader
		/// instance. Items from different readers can therefore share a hash code without being
		/// equal.
		/// </summary>
		public override int GetHashCode()
		{
			return descriptor.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			if (obj is ArchiveItem n)
				return archive == n.archive && descriptor.Equals(n.descriptor);
			return false;
		}

		public long Offset => descriptor.SecondaryValue;
		public int StreamIndex => descriptor.Group;
		/// <summary>
		/// Relies on the string table already being loaded. Items are created only by paths that
		/// load it first. An empty name is returned as null.
		/// </summary>
		public string Name => archive._stringTable.GetString(descriptor.Index).NullIfEmpty();
		public string LookupName => PathHelper.CasePreservingToLower(Name);
		/// <summary>
		/// Extra is interpreted as a UTC Windows file time.
		/// </summary>
		public DateTime LastWriteTime => DateTime.FromFileTimeUtc(descriptor.Extra);
		public long Size => descriptor.PrimaryValue;

		public override string ToString()
		{
			return Name;
		}
	}

	public class FileItem : ArchiveItem
	{
		public FileItem(ArchiveReader parent, ArchiveFormat.StreamRecord header) : base(parent, header)
		{
		}

		/// <summary>
		/// Copies exactly PrimaryValue bytes. A copy that returns any other count throws, with that
		/// count in the message.
		/// </summary>
		public void ExtractTo(Stream output, CopyProgress options = null)
		{
			if (options == null)
				options = new CopyProgress(null);

			long actualSize = WithStream(stm => options.CopyTo(stm, output, descriptor.PrimaryValue));
			if (actualSize != descriptor.PrimaryValue)
				throw new Exception("Failed to read file at offset " + actualSize.ToString());
		}

		public byte[] ReadAllBytes()
		{
			using (MemoryStream stm = new MemoryStream())
			{
				ExtractTo(stm);
				return stm.ToArray();
			}
		}

		/// <summary>
		/// Group must name an ObjectData stream. The file occupies PrimaryValue bytes at offset
		/// SecondaryValue inside that stream's cached decoded stream, which stays open until the
		/// reader is disposed.
		/// </summary>
		public T1 WithStream<T1>(Func<Stream, T1> reader)
		{
			var ds = archive._dataStreams.TryGet(descriptor.Group);
			if (ds == null)
				throw new Exception("Invalid stream index: " + descriptor.Group);
			if (ds.StreamType != ArchiveFormat.ObjectStreamType.ObjectData)
				throw new Exception(string.Format("Stream #{0} is not a data stream", descriptor.Group));

			using (var stm = new SubStream(ds.GetCachedStream() ?? throw new Exception("Failed to open stream"), descriptor.SecondaryValue, descriptor.PrimaryValue, "file contents", false))
				return reader(stm);
		}
	}

	public class LinkItem : ArchiveItem
	{
		public int LinkTargetIndex => (int)descriptor.SecondaryValue;
		/// <summary>
		/// PrimaryFlag is set on a link only when both flags are set, since
		/// CreateObjectFromDescriptor checks SecondaryFlag first.
		/// </summary>
		public bool IsLinkRecord => descriptor.PrimaryFlag;

		public LinkItem(ArchiveReader parent, ArchiveFormat.StreamRecord header) : base(parent, header)
		{
		}
	}

	public class FolderItem : ArchiveItem
	{
		ArchiveItem[] _contents;
		public FolderItem(ArchiveReader parent, ArchiveFormat.StreamRecord header) : base(parent, header)
		{
		}

		public IEnumerable<ArchiveItem> Children
		{
			// Children are read once and kept in _contents.
			get { return _contents ?? (_contents = GetChildrenCore()); }
		}

		private ArchiveItem[] GetChildrenCore()
		{
			using (Stream fullStream = archive._dataStreams[archive._descriptorStreamIndex].OpenDecodedStream())
			{
				// A folder's children are PrimaryValue consecutive records starting at record
				// SecondaryValue. For example, a list of 100 records allows 5 children at 95 but
				// not 6.
				long count = descriptor.PrimaryValue;
				long first = descriptor.SecondaryValue;
				long available = (fullStream.Length - 8) / 32;
				if (count < 0 || first < 0 || first > available || count > available - first)
					throw new Exception(string.Format("Invalid object descriptor range: {0} entries at {1}", count, first));

				byte[] buf = new byte[(int)descriptor.PrimaryValue * 32];
				fullStream.Position = 8L + descriptor.SecondaryValue * 32L;
				if (fullStream.Read(buf, 0, buf.Length) != buf.Length)
					throw new Exception("Failed to read object descriptors at offset " + fullStream.Position);

				ArchiveItem[] ret = new ArchiveItem[(int)descriptor.PrimaryValue];
				for (int i = 0; i < ret.Length; i++)
					ret[i] = archive.CreateObjectFromDescriptor(ArchiveFormat.StreamRecord.Read(buf, i * 32));

				return ret;
			}
		}

		public int ChildCount => (int)descriptor.PrimaryValue;
	}

	/// <summary>
	/// Layout: an int bit count, an int entry count, then 2^bits int32 bucket end offsets, then
	/// 8-byte stamps pairing a hash with a descriptor index. For example, bits 4 with 10 entries
	/// gives a mask of 15, a 72-byte header and a 152-byte total.
	/// </summary>
	private class HashIndex
	{
		private readonly byte[] _bytes;
		readonly int _bits;
		private readonly int _mask;
		private readonly int _secondaryCount;
		private readonly int _headerSize;

		public HashIndex(Stream stm)
		{
			_bytes = new byte[stm.Length];
			if (stm.Read(_bytes, 0, (int)stm.Length) != _bytes.Length)
				throw new Exception("Failed to read hash table");
			if (_bytes.Length < 8)
				throw new Exception("Hash table too small");

			_bits = BitConverter.ToInt32(_bytes, 0);
			_secondaryCount = BitConverter.ToInt32(_bytes, 4);
			if (_bits < 0 || _bits > 28 || 8L + (1L << _bits) * 4L > _bytes.Length)
				throw new Exception(string.Format("Hash table too small ({0}) for {1} bits", _bytes.Length, _bits));

			_mask = (1 << _bits) - 1;
			_headerSize = 8 + (1 << _bits) * 4;

			if (_secondaryCount < 0 || _bytes.Length != _headerSize + (long)_secondaryCount * 8)
				throw new Exception(string.Format("Mismatching hash table size: {0} for {1} header and {2} elements", _bytes.Length, _headerSize, _secondaryCount));
		}

		/// <summary>
		/// An out-of-range slot returns eofValue. This gives bucket 0 a start of 0, because its
		/// previous slot is -1.
		/// </summary>
		int GetPrimaryIndex(int idx, int eofValue)
		{
			if (idx < 0 || idx > _mask)
				return eofValue;

			return BitConverter.ToInt32(_bytes, 8 + idx * 4);
		}

		/// <summary>
		/// Bucket b spans the stamps from the end offset of bucket b-1 up to its own end offset.
		/// Only stamps whose Low equals the full hash are returned, and callers still compare
		/// names, since different strings can share a hash.
		/// </summary>
		public IEnumerable<int> FindIndices(string key)
		{
			uint hash = ArchiveFormat.ComputeHash(key);
			int bucket = (int)hash & _mask;
			int start = GetPrimaryIndex(bucket - 1, 0);
			int end = GetPrimaryIndex(bucket, _secondaryCount);
			if (start < 0 || end > _secondaryCount)
				throw new Exception(string.Format("Invalid hash bucket range {0}..{1}", start, end));

			for (int i = start; i < end; i++)
			{
				var stamp = ArchiveFormat.Stamp.Read(_bytes, _headerSize + i * 8);
				if (stamp.Low == hash)
					yield return stamp.High;
			}
		}
	}
}
