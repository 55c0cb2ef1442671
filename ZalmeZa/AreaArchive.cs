/*
 * Stores named data areas in one file: a header, then area data written one after another, then a
 * directory of fixed 32-byte records followed by each entry's extra data. Opening an existing file
 * loads its directory into Areas. CreateArea hands out an AreaStream that writes straight into the
 * shared _stream, and only one such area may be pending at a time. Disposing that stream records
 * the area's size and appends it to Areas through OnAreaClosed. CompleteArchive then writes the
 * directory and rewrites the header, after which OpenTailArea can write the alias area placed
 * after the directory. TypedArchive wraps these calls with typed ids converted to uint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;

#pragma warning disable 162
#pragma warning disable 1591

public partial class AreaArchive : IDisposable
{
	/// <summary>
	/// Each directory record is exactly this many bytes, with all extra data following the
	/// Areas.Count records, and CompleteArchive stores this value as the header's EntrySize.
	/// </summary>
	const int EntryRecordSize = 32;

	/// <summary>
	/// The area whose stream is open for writing, or null; while it is set, CreateArea refuses new
	/// areas and CompleteArchive refuses to finish.
	/// </summary>
	private ArchiveArea _pendingArea;
	/// <summary>
	/// The one read-write stream that every AreaStream reads and writes through, so area positions
	/// are offsets into it.
	/// </summary>
	private Stream _stream;
	private long _headerOffset;
	private ArchiveFormat.ArchiveHeader _header;
	public readonly string FilePath;
	/// <summary>
	/// Set only by CompleteArchive; OpenTailArea requires it.
	/// </summary>
	private bool _completed;

	public static void WriteMutableArea(string fileName, byte[] data)
	{
		// After TryReadVersion succeeds, the data is written at whatever position it leaves the
		// stream; a data length that differs from the reported size throws before anything is
		// written.
		using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
		{
			int archiveAreaSize;
			if (!ArchiveFormat.ArchiveHeader.TryReadVersion(fs, out archiveAreaSize))
				throw new Exception("Archive does not have a mutable area");
			if (data.Length != archiveAreaSize)
				throw new Exception(string.Format("Size mismatch for mutable area: expected {0} bytes, got {1}", archiveAreaSize, data.Length));
			fs.Write(data, 0, data.Length);
		}
	}

	/// <summary>
	/// Kept in file order: areas loaded from the directory, finished areas added by OnAreaClosed,
	/// and alias entries from AddArea; TruncateAfter and FindArea work with indexes into this list.
	/// </summary>
	protected List<ArchiveArea> Areas = new List<ArchiveArea>();

	public AreaArchive(string fileName, string fileDescription, Guid fileType, BuildPhase mode, byte[] tailData = null)
	{
		// CreateNew fails on an existing file, Overwrite truncates it through FileMode.Create, and
		// any other mode opens the file or creates it.
		if (mode == BuildPhase.CreateNew && File.Exists(fileName))
			throw new IOException(fileName + " already exists");

		FilePath = fileName;
		_stream = new FileStream(fileName, mode == BuildPhase.Overwrite ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
		try
		{
		_headerOffset = _stream.Position;

		if (_stream.Length > 0)
		{
			_header = ArchiveFormat.ArchiveHeader.Read(new BinaryStreamReader(_stream, false), true);
			_stream.Position = _header.DirectoryOffset;
			byte[] directory = new byte[_header.DirectorySize];
			if (_stream.Read(directory, 0, directory.Length) != directory.Length)
				throw new Exception("Failed to read the archive area directory");

			// Records are read at i * 32 regardless of the header's EntrySize, which is passed to
			// Parse; the extras are read from the same directory buffer.
			for (int i = 0; i < _header.EntryCount; i++)
			{
				var entry = ArchiveFormat.EntryRecord.Parse(directory, i * EntryRecordSize, _header.EntrySize);
				// Loaded areas count as complete, so OpenStream accepts them and TruncateAfter may
				// cut after them.
				Areas.Add(new ArchiveArea(entry, entry.ReadExtras(directory)) { IsClosed = true });
			}

			// When the directory ends the file and the mode is Append, the header on disk is
			// rewritten with DirectoryOffset -1 and the stream is moved back to the old directory
			// start; otherwise the stream is moved to the file end.
			if (_header.DirectoryOffset + _header.DirectorySize == _stream.Length && mode == BuildPhase.Append)
			{
				long directoryOffset = _header.DirectoryOffset;
				_header.DirectoryOffset = -1;
				_stream.Position = _headerOffset;
				_header.Write(new PrimitiveWriter(_stream, false), true, false);
				_stream.Position = directoryOffset;
			}
			else
				_stream.Position = _stream.Length;
		}
		else
		{
			// A new file gets its header, with tailData as the mutable data, written at once so
			// that the first area starts after it.
			_header = new ArchiveFormat.ArchiveHeader { Name = fileDescription, ContentTypeId = fileType, MutableData = tailData };
			_header.Write(new PrimitiveWriter(_stream, false), true, true);
		}

		if (HasTailArea)
			throw new Exception("The archive contains a tail area and cannot be edited using regular means");
		}
		catch
		{
			// The constructor owns the stream until it returns, so the stream is closed here on
			// failure.
			_stream.Dispose();
			throw;
		}
	}

	private void OnAreaClosed(ArchiveArea area)
	{
		// Only the pending area may close, which enforces one area at a time; the area joins Areas
		// only now, after every area completed before it.
		if (area != _pendingArea)
			throw new InvalidOperationException(string.Format("Attempting to close the '{0}' area when the pending area is '{1}'", area, _pendingArea));
		_pendingArea = null;
		Areas.Add(area);
	}

	public bool HasArea(string name)
	{
		return Areas.Any(a => a.Name == name);
	}

	public IArchiveArea FindArea(string name, uint id, out int index)
	{
		for (int i = 0; i < Areas.Count; i++)
		{
			// Both the name and the id stored in Crc must match; on no match, index is -1 and null
			// is returned.
			if (Areas[i].Name == name && Areas[i].IndexEntry.Crc == id)
			{
				index = i;
				return Areas[i];
			}
		}
		index = -1;
		return null;
	}

	private bool HasTailArea
	{
		get
		{
			if (Areas == null)
				return false;
			var lastArea = Areas.LastOrDefault();
			// A last area flagged IsAlias is the tail area, whose data CompleteArchive places
			// after the directory.
			return lastArea != null && lastArea.IndexEntry.HasFlag(ArchiveFormat.EntryFlags.IsAlias);
		}
	}

	protected Stream CreateArea(string name, uint id = 0, ArchiveFormat.EntryType areaType = ArchiveFormat.EntryType.None, ushort version = 0, ArchiveFormat.EntryFlags options = ArchiveFormat.EntryFlags.None, long? knownRawLength = null, byte[] additionalData = null)
	{
		if (_pendingArea != null)
			throw new Exception(string.Format("Cannot write a new area until {0} is finished", _pendingArea));
		if (HasTailArea)
			throw new Exception("Cannot add any areas to a smart archive with a tail area");
		// Null or empty names skip the uniqueness check, so any number of unnamed areas may exist.
		if (!string.IsNullOrEmpty(name) && HasArea(name))
			throw new Exception("The '" + name + "' area already exists");

		_stream.Position = _stream.Length;
		// The new area starts at the current file length, and its size stays unset until its
		// stream is disposed.
		_pendingArea = new ArchiveArea(id, areaType, name, _stream.Length, version, options, knownRawLength, additionalData);
		return new AreaStream(this, _pendingArea, false);
	}

	protected Stream OpenTailArea(uint id)
	{
		if (!_completed)
			throw new Exception("Tail area can only be written after the archive has been completed");

		var tailArea = Areas == null ? null : Areas.LastOrDefault();
		if (tailArea == null || !tailArea.IndexEntry.HasFlag(ArchiveFormat.EntryFlags.IsAlias))
			throw new Exception("The archive does not have a tail area");
		if (tailArea.IndexEntry.Crc != id)
			throw new Exception(string.Format("Mismatching tail area type: {0}, expected {1}", tailArea.IndexEntry.Crc, id));

		// Passing isTailArea true means disposing this stream neither resizes the area nor calls
		// OnAreaClosed.
		return new AreaStream(this, tailArea, true);
	}

	protected void AddArea(string name, uint id, ArchiveFormat.EntryType areaType, ushort version = 0, ArchiveFormat.EntryFlags additionalOptions = ArchiveFormat.EntryFlags.None)
	{
		if (HasTailArea)
			throw new Exception("Cannot add any areas to a smart archive with a tail area");
		// Records a data-less alias entry; once it is last, HasTailArea blocks any further
		// CreateArea or AddArea.
		Areas.Add(new ArchiveArea(id, areaType, name, _stream.Length, version, additionalOptions | ArchiveFormat.EntryFlags.IsAlias, null, null));
	}

	public void TruncateAfter(int index, long maxTruncatedSize = 0)
	{
		// Keeps areas 0 through index and cuts the file at the end of area index; index 0 or an
		// out-of-range index does nothing.
		if (index <= 0 || index >= Areas.Count)
			return;
		if (!Areas[index].IsClosed)
			throw new Exception("Cannot discard data after an incomplete area");

		long endOfArea = Areas[index].IndexEntry.DataOffset + Areas[index].IndexEntry.DataSize;
		// Zero means no limit. For example, with area 1 at offset 100, size 50 and a file of 400
		// bytes, 250 bytes would be cut, so a limit of 200 throws.
		if (maxTruncatedSize != 0)
		{
			long truncatedSize = _stream.Length - endOfArea;
			if (truncatedSize > maxTruncatedSize)
				throw new Exception(string.Format("Cannot truncate areas after #{0}: {1} bytes would be truncated, exceeding the limit of {2}", index, StringHelpers.FormatBinarySize(truncatedSize, true), StringHelpers.FormatBinarySize(maxTruncatedSize, true)));
		}

		_stream.Position = endOfArea;
		_stream.SetLength(endOfArea);
		Areas.RemoveRange(index + 1, Areas.Count - index - 1);
	}

	public void CompleteArchive()
	{
		if (_pendingArea != null)
			throw new Exception(string.Format("Cannot complete the smart archive without closing the '{0}' area", _pendingArea));

		// If the current directory still ends the file, it is cut off so the new one replaces it
		// instead of following it.
		if (_header.DirectoryOffset + _header.DirectorySize == _stream.Length)
			_stream.SetLength(_header.DirectoryOffset);

		_header.DirectoryOffset = _stream.Length;
		_header.EntryCount = Areas.Count;
		_header.FormatVersion = 2;

		int directorySize = Areas.Count * EntryRecordSize;
		var pendingData = new PendingData[Areas.Count];
		for (int i = 0; i < Areas.Count; i++)
		{
			// The running directorySize is where this blob will start relative to DirectoryOffset.
			// With 3 areas, the records take 96 bytes; blobs of 10, none and 20 bytes start at 96
			// and 106, and DirectorySize is 126.
			pendingData[i].Data = Areas[i].IndexEntry.BuildExtraData(Areas[i].Descriptor, directorySize);
			directorySize += pendingData[i].Data?.Length ?? 0;
		}
		_header.DirectorySize = directorySize;

		var lastArea = Areas.LastOrDefault();
		// The tail area's data begins at the first byte after the directory.
		if (lastArea != null && lastArea.IndexEntry.HasFlag(ArchiveFormat.EntryFlags.IsAlias))
			lastArea.IndexEntry.DataOffset = _header.DirectoryOffset + _header.DirectorySize;

		var writer = new PrimitiveWriter(_stream, false);
		_stream.Position = _header.DirectoryOffset;
		foreach (var area in Areas)
			area.IndexEntry.Write(writer);

		for (int i = 0; i < Areas.Count; i++)
		{
			if (pendingData[i].Data != null)
				_stream.Write(pendingData[i].Data, 0, pendingData[i].Data.Length);
		}

		// Each record write must produce exactly 32 bytes for this total to match.
		if (_stream.Position != _header.DirectoryOffset + _header.DirectorySize)
			throw new Exception("Mismatching area index size");

		// The header is rewritten last, at its original offset, so it only points to a directory
		// that has been fully written.
		_stream.Position = _headerOffset;
		_header.EntrySize = EntryRecordSize;
		_header.Write(writer, true, false);
		_completed = true;
	}

	public void Dispose()
	{
		_stream.Dispose();
	}

	protected Stream OpenAreaStream(ArchiveFormat.EntryRecord entry)
	{
		// A separate read-only FileStream with FileShare.ReadWrite lets areas be read while
		// _stream holds the file open for writing.
		return new SubStream(new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), entry.DataOffset, entry.DataSize, null, true);
	}

	/// <summary>
	/// Computes MD5 over each area whose hash is null and returns true if any hash was computed;
	/// the hashes reach the file only when CompleteArchive runs afterwards and serializes the
	/// Descriptor.
	/// </summary>
	public bool ComputeMissingHashes()
	{
		bool computed = false;
		foreach (var area in Areas)
		{
			if (area.Descriptor.Hash == null)
			{
				using (Stream areaStream = OpenAreaStream(area.IndexEntry))
				{
					computed = true;
					area.Descriptor.Hash = MD5.Create().ComputeHash(areaStream);
				}
			}
		}
		return computed;
	}

	protected partial class ArchiveArea : IArchiveArea
	{
		public ArchiveFormat.EntryRecord IndexEntry;
		public ArchiveFormat.EntryRecord.EntryExtras Descriptor;
		/// <summary>
		/// Set when an area's data is final; AreaStream checks it before every access.
		/// </summary>
		public bool IsClosed;

		public string Name { get { return Descriptor.Name; } }
		public byte[] Hash { get { return Descriptor.Hash; } }
		public long? RecordedSize { get { return Descriptor.UncompressedSize; } }
		public long Size { get { return IndexEntry.DataSize; } }

		public ArchiveArea(ArchiveFormat.EntryRecord indexEntry, ArchiveFormat.EntryRecord.EntryExtras descriptor)
		{
			IndexEntry = indexEntry;
			Descriptor = descriptor;
		}

		/// <summary>
		/// A new area: its data starts at dataOffset and its size is set when its stream is closed;
		/// a null hash is computed when the archive is completed.
		/// </summary>
		public ArchiveArea(uint id, ArchiveFormat.EntryType areaType, string name, long dataOffset, ushort version, ArchiveFormat.EntryFlags flags, long? knownRawLength, byte[] hash)
		{
			IndexEntry = new ArchiveFormat.EntryRecord { Crc = id, EntryKind = (ushort)areaType, DataOffset = dataOffset, Revision = version, Flags = flags };
			Descriptor = new ArchiveFormat.EntryRecord.EntryExtras { Name = name, UncompressedSize = knownRawLength, Hash = hash };
		}

		public override string ToString()
		{
			return Name ?? "(unnamed area)";
		}
	}

	/// <summary>
	/// Exposes the shared stream shifted by the area's DataOffset; Length is everything from
	/// DataOffset to the file end, which holds while the area being written is the last data in the
	/// file.
	/// </summary>
	private class AreaStream : AreaStreamBase
	{
		private AreaArchive _archive;
		private ArchiveArea _area;
		private readonly bool _isTailArea;
		private bool _disposed;

		public AreaStream(AreaArchive archive, ArchiveArea area, bool isTailArea = false)
		{
			_archive = archive;
			_area = area;
			_isTailArea = isTailArea;
		}

		public override bool CanRead { get { return true; } }
		public override bool CanWrite { get { return true; } }

		public override long Length
		{
			get
			{
				CheckNotClosed();
				long archiveLength = _archive._stream.Length;
				// This happens if the file was cut below the area's start.
				if (archiveLength < _area.IndexEntry.DataOffset)
					throw new Exception(string.Format("Original archive length is less than the offset of the {0} area", _area));
				return archiveLength - _area.IndexEntry.DataOffset;
			}
		}

		public override long Position
		{
			get
			{
				CheckNotClosed();
				long archivePosition = _archive._stream.Position;
				if (archivePosition < _area.IndexEntry.DataOffset)
					throw new Exception(string.Format("Original archive position is outside the {0} area", _area));
				return archivePosition - _area.IndexEntry.DataOffset;
			}
			set
			{
				CheckNotClosed();
				if (value < 0)
					throw new ArgumentException("Invalid seek position: " + value.ToString());
				// Seeking writes through to the archive stream, so the position is shared with
				// every other user of _stream.
				_archive._stream.Position = value + _area.IndexEntry.DataOffset;
			}
		}

		public override void Flush()
		{
			_archive._stream.Flush();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			CheckNotClosed();
			return _archive._stream.Read(buffer, offset, count);
		}

		private void CheckNotClosed()
		{
			if (_area.IsClosed)
				throw new InvalidOperationException(string.Format("The '{0}' area has been closed", _area));
		}

		public override void SetLength(long value)
		{
			if (value < 0)
				throw new ArgumentException("Invalid negative length: " + value.ToString());
			CheckNotClosed();
			// Sets the whole file length, so any bytes past the area's new end are discarded.
			_archive._stream.SetLength(_area.IndexEntry.DataOffset + value);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			CheckNotClosed();
			_archive._stream.Write(buffer, offset, count);
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			// Only the first disposal of a non-tail area closes it; the size is the file length
			// minus the offset, and _disposed prevents a second OnAreaClosed.
			if (disposing && !_disposed && !_isTailArea)
			{
				_area.IsClosed = true;
				_area.IndexEntry.DataSize = _archive._stream.Length - _area.IndexEntry.DataOffset;
				if (_area.IndexEntry.DataSize < 0)
					throw new Exception("Unexpected area size");
				_archive.OnAreaClosed(_area);
			}
			_disposed = true;
		}
	}

	/// <summary>
	/// Holds each area's extra data between computing the directory size and writing it.
	/// </summary>
	private struct PendingData
	{
		public byte[] Data;
	}

	public interface IArchiveArea
	{
		string Name { get; } // may be null
		byte[] Hash { get; }
		long? RecordedSize { get; }
		long Size { get; }
	}
}

/// <summary>
/// Package with named areas
/// </summary>
public class TypedArchive<TAreaType> : AreaArchive
{
	/// <summary>
	/// The archive's content type is the GUID of TAreaType.
	/// </summary>
	public TypedArchive(string fileName, string fileDescription, BuildPhase mode, byte[] tailData = null) : base(fileName, fileDescription, typeof(TAreaType).GUID, mode, tailData) { }

	public IndexedStorageWriter CreateSerializedArea(string name, TAreaType id, ITemporaryStreamProvider provider)
	{
		// Convert.ToUInt32 accepts enums and other IConvertible ids; the area's stream is handed
		// to the IndexedStorageWriter.
		return new IndexedStorageWriter(base.CreateArea(name, Convert.ToUInt32(id), ArchiveFormat.EntryType.IndexedObjectStore), provider);
	}

	public Stream OpenArea(string name, TAreaType id)
	{
		// Creates a new Area-typed area and returns its writable stream; it does not open an
		// existing area.
		return base.CreateArea(name, Convert.ToUInt32(id), ArchiveFormat.EntryType.Area);
	}

	/// <summary>
	/// Creates an area of the specified type
	/// </summary>
	public Stream CreateArea(string areaName, TAreaType id, ArchiveFormat.EntryType areaType, ushort version = 0, ArchiveFormat.EntryFlags options = ArchiveFormat.EntryFlags.None, long? knownRawLength = null, byte[] additionalData = null)
	{
		return base.CreateArea(areaName, Convert.ToUInt32(id), areaType, version, options, knownRawLength, additionalData);
	}

	/// <summary>
	/// Creates a compressed area from a whole datablob
	/// </summary>
	public void WriteCompressed(string name, TAreaType id, byte[] dataBlob, ArchiveFormat.EntryType areaType = ArchiveFormat.EntryType.Area)
	{
		// knownRawLength records the uncompressed length; the inner using disposes the GZipStream
		// first to flush compressed bytes, and then the area stream closes and records the
		// compressed size.
		using (Stream res = CreateArea(name, id, areaType, 0, ArchiveFormat.EntryFlags.Compressed, dataBlob.Length))
		using (var zipped = new System.IO.Compression.GZipStream(res, System.IO.Compression.CompressionMode.Compress, leaveOpen: true))
			zipped.Write(dataBlob, 0, dataBlob.Length);
	}

	public void AddArea(string name, TAreaType id, ArchiveFormat.EntryType areaType, ushort version = 0, ArchiveFormat.EntryFlags additionalOptions = ArchiveFormat.EntryFlags.None)
	{
		base.AddArea(name, Convert.ToUInt32(id), areaType, version, additionalOptions);
	}

	public Stream OpenTailArea(TAreaType id) { return base.OpenTailArea(Convert.ToUInt32(id)); }

	/// <summary>
	/// Returns a read-only view of the first closed area with this id, or null if there is none; an
	/// unclosed area throws.
	/// </summary>
	public Stream OpenStream(TAreaType id)
	{
		uint typeId = (uint)(int)(object)id;
		var areaToReport = Areas.FirstOrDefault(k => k.IndexEntry.Crc == typeId);
		if (areaToReport == null)
			return null;

		if (!areaToReport.IsClosed)
			throw new Exception("The " + areaToReport.Name + " area has not been completed");

		return new SubStream(new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), areaToReport.IndexEntry.DataOffset, areaToReport.IndexEntry.DataSize, areaToReport.Name, true);
	}

	public ArchiveReader OpenReader(TAreaType id, IStreamFactory factory)
	{
		Stream rawStream = OpenStream(id);
		if (rawStream == null)
			return null;
		return new ArchiveReader(rawStream, factory);
	}

	public int IndexOf(TAreaType id)
	{
		var sid = (ushort)(int)(object)id;
		for (int i = 0; i < Areas.Count; i++)
		{
			if (Areas[i].IndexEntry.Crc == sid)
				return i;
		}
		return -1;
	}

	public void WriteDictionary<T0>(TAreaType id, Dictionary<T0, string> table, string areaName = null)
	{
		// The stream is disposed even when writing fails, so the area is always closed and is no
		// longer pending.
		var stream = base.CreateArea(areaName, (uint)(int)(object)id, ArchiveFormat.EntryType.ObjectStore);
		try
		{
			StringTableReader<T0>.WriteTable(table, stream);
		} finally { if (stream != null) stream.Dispose(); }
	}

	public IArchiveArea FindArea(string name, TAreaType id, out int index)
	{
		return base.FindArea(name, (uint)(int)(object)id, out index);
	}
}
#pragma warning restore 1591
