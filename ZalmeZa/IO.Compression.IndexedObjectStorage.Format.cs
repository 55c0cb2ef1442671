/*
 * Writes an indexed archive into a seekable stream. It reserves a header at offset 0 and then
 * writes object streams holding file data, optionally compressed and shared by files that use the
 * same LimitChecker revision. At Complete it adds an index: a record list, the string table,
 * optional name hash tables and a directory link table, then a table of stream spans, and finally
 * rewrites the header to point at that table. Only one object stream writes straight into the
 * output at a time; a stream begun meanwhile goes to a temporary stream and is appended once no
 * direct writer remains. Callers add entries and files one at a time, disposing each file before
 * the next, then call Complete once. StringTableReader separately writes and reads an int-keyed
 * table of UTF-8 strings.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;

using MeldeTia.Collections;

public class IndexedStorageWriter : IDisposable
{
	Stream mUnderlyingStream;
	ITemporaryStreamProvider mTemporaryStreamProvider;
	/// <summary>
	/// Written as a default placeholder by the constructor and rewritten at offset 0 by Complete
	/// with the count and offset of the span table.
	/// </summary>
	ArchiveFormat.SizedOffset mHdr;
	List<DirectoryEntry> mDirectoryEntries;
	int mDirectoryLinkCount;
	/// <summary>
	/// The object stream currently writing directly into mUnderlyingStream; while it is set,
	/// BeginObjectStream sends new streams to temporary storage.
	/// </summary>
	ObjectStreamWriter mCurrentUnderlyingStream;
	/// <summary>
	/// Each object stream takes the next id, which is also its slot in mCompletedStreamHeaders;
	/// Complete requires the span count to equal this counter.
	/// </summary>
	int mNextGenericStreamID;
	/// <summary>
	/// Last revision handed to a LimitChecker that arrived with Revision 0; ids start at 1 because
	/// slot 0 serves files without settings.
	/// </summary>
	int mLastPerFileStreamTagID;
	bool mCompleted;
	CompactArray<ArchiveFormat.StreamRecord> mStreamHeaders = new CompactArray<ArchiveFormat.StreamRecord>(1024, 4, 3);
	readonly StringTableBuilder mStringTable = new StringTableBuilder();
	/// <summary>
	/// Spans of finished object streams, stored by stream id.
	/// </summary>
	CompactArray<ArchiveFormat.StreamSpan> mCompletedStreamHeaders = new CompactArray<ArchiveFormat.StreamSpan>(0, 0, 3);
	List<PendingStreamMerge> mOutstandingTemporaryStreams = new List<PendingStreamMerge>();
	/// <summary>
	/// Record position of the file currently open through CreateFile, or -1 when none is open.
	/// </summary>
	int mActiveFileStreamIndex = -1;
	/// <summary>
	/// Shared data streams keyed by LimitChecker revision, created on first use and replaced when
	/// they report ShouldFlush.
	/// </summary>
	LazyCompactArray<ObjectStreamWriter> mCompressedPerFileStreams = new LazyCompactArray<ObjectStreamWriter>(1, 0, 3);

	public IndexedStorageWriter(Stream UnderlyingStream, ITemporaryStreamProvider TemporaryStreamProvider)
	{
		// Span offsets are absolute positions and Complete rewrites the header at position 0, so
		// writing must begin there.
		if (UnderlyingStream.Position != 0)
			throw new Exception("Indexed object storage must start at the beginning of a stream");
		mUnderlyingStream = UnderlyingStream;
		mTemporaryStreamProvider = TemporaryStreamProvider;
		mHdr = default(ArchiveFormat.SizedOffset);
		// Reserves the header bytes so that object streams start after them.
		mHdr.Write(new PrimitiveWriter(UnderlyingStream, false));
	}

	public void AddEntry(string LinkPath, string Target, bool IsDirectory)
	{
		LinkPath = ArchiveFormat.NormalizePath(LinkPath);
		// The target is taken relative to the link's directory: the directory of "/" + LinkPath is
		// joined with Target, and ArchiveFormat.NormalizePath turns the result into the stored
		// full path.
		string FullTarget = ArchiveFormat.NormalizePath(PathHelper.GetDirectoryName("/" + LinkPath) + "/" + Target);
		if (mDirectoryEntries == null)
			mDirectoryEntries = new List<DirectoryEntry>();
		mDirectoryEntries.Add(new DirectoryEntry(LinkPath, FullTarget, IsDirectory));
		// A link record borrows Group to hold its entry's position in mDirectoryEntries until
		// ResolveDirectoryLinks replaces it. SecondaryFlag marks a link and PrimaryFlag a
		// directory link.
		mStreamHeaders.Add(new ArchiveFormat.StreamRecord
		{
			Index = mStringTable.GetOrAdd(LinkPath),
			Group = mDirectoryEntries.Count - 1,
			PrimaryFlag = IsDirectory,
			SecondaryFlag = true
		});
		// Only directory links count toward the table built by CreateDirectoryLinkTable.
		if (IsDirectory)
			mDirectoryLinkCount++;
	}

	/// <summary>
	/// Turns each link record's target into a record position. It runs on the final, possibly
	/// sorted, list so positions match what is written. SecondaryValue gets the target position or
	/// -1, Group is reset to -1, and LinkedIndex and RecordIndex are kept on the entry for the link
	/// table.
	/// </summary>
	private void ResolveDirectoryLinks(CompactArray<ArchiveFormat.StreamRecord> Records)
	{
		if (mDirectoryEntries == null)
			return;
		// Maps string index to record position; if a name appears in several records, the last one
		// wins.
		var IndexByName = new Dictionary<int, int>();
		for (int i = 0; i < Records.Length; i++)
			IndexByName[Records[i].Index] = i;

		bool LinksToLinks = false;
		for (int i = 0; i < Records.Length; i++)
		{
			if (Records[i].SecondaryFlag)
			{
				var Entry = mDirectoryEntries[Records[i].Group];
				Records[i].Group = -1;
				// TryGetValue writes LinkedIndex directly; a target that is not among the records
				// becomes -1.
				if (IndexByName.TryGetValue(mStringTable.IndexOf(Entry.FullPath), out Entry.LinkedIndex))
				{
					if (Records[Entry.LinkedIndex].SecondaryFlag)
						LinksToLinks = true;
				}
				else
					Entry.LinkedIndex = -1;
				Records[i].SecondaryValue = Entry.LinkedIndex;
				Entry.RecordIndex = i;
			}
		}

		// The second pass collapses chains so each link points at a non-link record. A→B→C, with C
		// a file, gives A the position of C. A loop such as A→B→A, or any chain that revisits a
		// record, gives -1. Only SecondaryValue is rewritten; Entry.LinkedIndex keeps the first
		// hop.
		if (LinksToLinks)
		{
			var Visited = new HashSet<int>();
			for (int i = 0; i < Records.Length; i++)
			{
				if (Records[i].SecondaryFlag)
				{
					Visited.Clear();
					int Target = (int)Records[i].SecondaryValue;
					for (; Target >= 0 && Records[Target].SecondaryFlag; Target = (int)Records[Target].SecondaryValue)
					{
						if (Target == i || Visited.Contains(Target))
						{
							Target = -1;
							break;
						}
						Visited.Add(Target);
					}
					Records[i].SecondaryValue = Target;
				}
			}
		}
	}

	/// <summary>
	/// Opens the next object stream. It writes directly on the output if no stream writes there
	/// yet; otherwise it uses a temporary stream from the provider, and a null result throws.
	/// </summary>
	private ObjectStreamWriter BeginObjectStream(ICompressor Compression, ArchiveFormat.ObjectStreamType StreamType, LimitChecker Settings = null)
	{
		Stream OutputStream = mUnderlyingStream;
		bool UseTemporaryStream = mCurrentUnderlyingStream != null;
		if (UseTemporaryStream)
		{
			OutputStream = mTemporaryStreamProvider.OpenStream() ?? throw new Exception("Failed to create a temporary file");
		}

		var Result = new ObjectStreamWriter(this, mNextGenericStreamID++, OutputStream, UseTemporaryStream, Compression, StreamType, Settings);
		if (!UseTemporaryStream)
			mCurrentUnderlyingStream = Result;
		return Result;
	}

	/// <summary>
	/// Called by ObjectStreamWriter.Dispose. WriteOutputTo null means the writer was direct, so its
	/// span is final now; a temporary writer is queued instead. Once no direct writer remains,
	/// queued temporaries are copied to the output in queue order, which fixes their Start offsets.
	/// </summary>
	private void EndObjectStream(ObjectStreamWriter Writer, Stream WriteOutputTo)
	{
		if (mCurrentUnderlyingStream == Writer)
			mCurrentUnderlyingStream = null;
		if (WriteOutputTo == null)
		{
			if (mCurrentUnderlyingStream != null)
				throw new Exception("Unexpected duplicate non-backed stream");
			mCompletedStreamHeaders.ProvideSlot(Writer.index) = Writer.StreamHeader;
		}
		else
			mOutstandingTemporaryStreams.Add(new PendingStreamMerge(Writer.index, Writer.StreamHeader, WriteOutputTo));
		if (mCurrentUnderlyingStream == null)
		{
			//Time to close the outstanding streams
			foreach (var tmp in mOutstandingTemporaryStreams)
				tmp.MergeInto(this);
			mOutstandingTemporaryStreams.Clear();
		}
	}

	private void CompleteFileEntry()
	{
		mActiveFileStreamIndex = -1;
	}

	/// <summary>
	/// Only one file may be open at a time. A file appends to a shared object stream instead of
	/// getting its own, and Compression only matters when a slot's stream is created or replaced.
	/// </summary>
	public ITimestampedFile CreateFile(string FileName, DateTime CreationTime, ICompressor Compression = null, LimitChecker Settings = null)
	{
		if (mActiveFileStreamIndex >= 0)
			throw new Exception("Another file is already being added");
		int UseArchiveStreamIndex = 0;
		// Without Settings the file uses slot 0. A LimitChecker with Revision 0 is given the next
		// id (1, 2, …) and keeps it, so later files passing the same checker join the same stream.
		if (Settings != null)
		{
			if (Settings.Revision == 0)
			{
				UseArchiveStreamIndex = Settings.Revision = ++mLastPerFileStreamTagID;
			}
			else
				UseArchiveStreamIndex = Settings.Revision;
		}
		var ArchiveStream = mCompressedPerFileStreams.GetOrAdd(UseArchiveStreamIndex, i => BeginObjectStream(Compression, ArchiveFormat.ObjectStreamType.ObjectData, Settings));
		// When the shared stream is past its limit, it is closed and a new stream takes its slot
		// before this file starts, so a file never spans two streams.
		if (ArchiveStream.ShouldFlush)
		{
			ArchiveStream.Dispose();
			mCompressedPerFileStreams[UseArchiveStreamIndex] = ArchiveStream = BeginObjectStream(Compression, ArchiveFormat.ObjectStreamType.ObjectData, Settings);
		}
		FileName = ArchiveFormat.NormalizePath(FileName);
		// Group is the stream id, SecondaryValue the file's uncompressed start offset in that
		// stream, and Extra the creation time as UTC FILETIME. PrimaryValue, the length, is filled
		// when the returned stream is disposed.
		int StreamHeaderIndex = mStreamHeaders.Add(new ArchiveFormat.StreamRecord
		{
			Index = mStringTable.GetOrAdd(FileName),
			Group = ArchiveStream.index,
			SecondaryValue = ArchiveStream.BytesWritten,
			Extra = CreationTime.ToFileTimeUtc()
		});
		mActiveFileStreamIndex = StreamHeaderIndex;
		return new EntryWriteStream(this, FileName, StreamHeaderIndex, ArchiveStream);
	}

	public void WriteFile(string FileName, byte[] Contents, DateTime CreationTime, ICompressor Compression = null, LimitChecker Settings = null)
	{
		using (var Output = CreateFile(FileName, CreationTime, Compression, Settings))
			Output.WriteBlock(Contents, 0, Contents.Length);
	}

	/// <summary>
	/// Per-file streams are closed first so that their spans are recorded and no direct writer
	/// remains. CreateIndex then adds its streams, the span table is appended at the current end,
	/// and the header at offset 0 is rewritten with its count and offset. Calling twice, or with a
	/// file still open, throws.
	/// </summary>
	public void Complete(CompletionFlags Options)
	{
		if (mCompleted)
			throw new InvalidOperationException("The storage object has already been completed");
		if (mActiveFileStreamIndex >= 0)
			throw new InvalidOperationException("Cannot complete the indexed storage without closing the last file");
		mCompleted = true;
		foreach (var tmp in mCompressedPerFileStreams)
			tmp?.Dispose();
		if (mCurrentUnderlyingStream != null)
			throw new InvalidOperationException("Cannot complete the indexed storage without closing all streams");
		CreateIndex(Options);

		// Every stream id handed out must have produced exactly one span.
		if (mCompletedStreamHeaders.Length != mNextGenericStreamID)
			throw new Exception("Unexpected number of completed stream headers");

		mHdr.Count = mCompletedStreamHeaders.Length;
		mHdr.Offset = mUnderlyingStream.Position;

		var Writer = new PrimitiveWriter(mUnderlyingStream, false);
		foreach (var tmp in mCompletedStreamHeaders)
		{
			// Position 0 holds the header, so a Start of 0 means the span was never filled in.
			if (tmp.Start == 0)
				throw new Exception("Found an incomplete stream header");
			tmp.Write(Writer);
		}
		mUnderlyingStream.Position = 0;
		mHdr.Write(Writer);
	}

	/// <summary>
	/// The record list is written first because sorting adds directory names to mStringTable, so
	/// the string table stream must come after it. The hash tables use that same list, so the
	/// positions they store match it.
	/// </summary>
	private void CreateIndex(CompletionFlags Options)
	{
		var SortedStreamEntries = mStreamHeaders;

		using (var disp = new PrimitiveWriter(new TransportStream(BeginObjectStream(null, ArchiveFormat.ObjectStreamType.ObjectDescriptorList), true, false, true), true))
		{
			var FullDirList = new ArchiveFormat.ObjectDescriptor
			{
				Id = mStreamHeaders.Length
			};
			// Sorting inserts directory records, and the descriptor's Id becomes the new record
			// count. Read is set when sorted and Write when links were resolved.
			if ((Options & CompletionFlags.SortEntries) != 0)
			{
				SortedStreamEntries = DirectoryTreeBuilder.BuildDirectoryRecords(mStreamHeaders, mStringTable);
				FullDirList.Options |= ArchiveFormat.AccessFlags.Read;
				FullDirList.Id = SortedStreamEntries.Length;
			}
			if (mDirectoryEntries != null)
			{
				FullDirList.Options |= ArchiveFormat.AccessFlags.Write;
				ResolveDirectoryLinks(SortedStreamEntries);
			}

			FullDirList.Write(disp);
			foreach (var tmp in SortedStreamEntries)
				tmp.Write(disp);
		}

		using (var s = BeginObjectStream(null, ArchiveFormat.ObjectStreamType.StringTable))
		{
			var ser = mStringTable.ToArray();
			s.Write(ser, 0, ser.Length);
		}

		if ((Options & CompletionFlags.CaseInsensitiveHashes) != 0)
			CreateDirectoryEntryTable(SortedStreamEntries, true);

		if ((Options & CompletionFlags.CaseSensitiveHashes) != 0)
			CreateDirectoryEntryTable(SortedStreamEntries, false);

		if (mDirectoryEntries != null && mDirectoryLinkCount > 0)
			CreateDirectoryLinkTable();
	}

	/// <summary>
	/// Builds a name hash table over the records. The bucket count is the smallest power of two, at
	/// least 2, for which Length &gt;&gt; PointerSize is at most 4: 100 records give 50, 25, 12, 6,
	/// 3, so PointerSize is 5 and there are 32 buckets. Names are lower-cased unless CaseSpecific
	/// is set, and each record appends a (position, hash) stamp to bucket hash &amp; Mask.
	/// </summary>
	private void CreateDirectoryEntryTable(CompactArray<ArchiveFormat.StreamRecord> AllStreams, bool CaseSpecific)
	{
		int PointerSize = 1;
		while ((AllStreams.Length >> PointerSize) > 4)
		{
			PointerSize++;
		}
		var LocalNames = new CompactArray<Byte>[1 << PointerSize];
		for (int i = 0; i < LocalNames.Length; i++)
			LocalNames[i] = new CompactArray<byte>(32, 0, 3);

		var Mask = LocalNames.Length - 1;
		for (int i = 0; i < AllStreams.Length; i++)
		{
			var Ptr = mStringTable.GetString(AllStreams[i].Index);
			// Records whose string is null are skipped, yet TotalEntries still counts them.
			if (Ptr != null)
			{
				if (!CaseSpecific)
					Ptr = PathHelper.CasePreservingToLower(Ptr);
				uint h = ArchiveFormat.ComputeHash(Ptr);

				new ArchiveFormat.Stamp
				{
					High = i,
					Low = h
				}.Write(LocalNames[h & Mask]);
			}
		}
		WriteDirectoryEntryTableStream(CaseSpecific ? ArchiveFormat.ObjectStreamType.CaseSensitiveHashTable : ArchiveFormat.ObjectStreamType.CaseInsensitiveHashTable, PointerSize, AllStreams.Length, LocalNames);
	}

	/// <summary>
	/// Stream layout: PointerSize, TotalEntries, one running stamp count per bucket, then all
	/// bucket bytes in bucket order. Buckets holding 2, 0 and 3 stamps are written as 2, 2, 5, with
	/// each stamp taken as 8 bytes.
	/// </summary>
	private void WriteDirectoryEntryTableStream(ArchiveFormat.ObjectStreamType StreamType, int PointerSize, int TotalEntries, CompactArray<Byte>[] LocalNames)
	{
		MemoryStream ms = new MemoryStream();
		BinaryWriter bw = new BinaryWriter(ms);
		bw.Write(PointerSize);
		bw.Write(TotalEntries);
		int next = 0;

		foreach (var name in LocalNames)
			bw.Write(next += name.Length / 8);
		using (var s = BeginObjectStream(null, StreamType))
		{
			// GetBuffer can be longer than the data written, so only ms.Length bytes are copied.
			var buffer = ms.GetBuffer();
			s.Write(buffer, 0, (int)ms.Length);
			byte[] empty = new byte[0];
			foreach (var entry in LocalNames)
			{
				// An empty bucket may have no buffer; the empty array is then written with its
				// Length.
				var data = entry.GetUnderlyingBuffer() ?? empty;
				s.Write(data, 0, entry.Length);
			}
		}
	}

	/// <summary>
	/// Builds the hash table of directory links. The bucket count is the smallest power of two, at
	/// least 2, with mDirectoryLinkCount &gt;&gt; PointerSize at most 1: 5 links give 2 and then 1,
	/// so there are 4 buckets. It relies on RecordIndex and LinkedIndex set by
	/// ResolveDirectoryLinks in CreateIndex.
	/// </summary>
	private void CreateDirectoryLinkTable()
	{
		int PointerSize = 1;
		while ((mDirectoryLinkCount >> PointerSize) > 1)
		{
			PointerSize++;
		}
		var LocalNames = new CompactArray<Byte>[1 << PointerSize];
		for (int i = 0; i < LocalNames.Length; i++)
			LocalNames[i] = new CompactArray<byte>(8, 0, 3);

		var Mask = LocalNames.Length - 1;

		int SymlinkCount = 0;
		foreach (var dir in mDirectoryEntries)
		{
			if (!dir.IsDirectory)
				continue;
			// Skips links whose record was not placed or whose target did not resolve. A stamp
			// holds the link record's position and the hash of the link's own path, not
			// lower-cased.
			if (dir.RecordIndex < 0 || dir.LinkedIndex < 0)
				continue;

			var Ptr = dir.Name;
			if (Ptr != null)
			{
				uint h = ArchiveFormat.ComputeHash(Ptr);

				new ArchiveFormat.Stamp
				{
					High = dir.RecordIndex,
					Low = h
				}.Write(LocalNames[h & Mask]);
				SymlinkCount++;
			}
		}
		WriteDirectoryEntryTableStream(ArchiveFormat.ObjectStreamType.DirectoryLinkTable, PointerSize, SymlinkCount, LocalNames);
	}

	/// <summary>
	/// Only closes the output stream; it does not complete the archive or close open object or
	/// temporary streams.
	/// </summary>
	public void Dispose()
	{
		mUnderlyingStream.Dispose();
	}

	/// <summary>
	/// Wraps one object stream. It compresses written bytes into its output and, on Dispose, fills
	/// in its span and reports back to the owning writer.
	/// </summary>
	private class ObjectStreamWriter : IStreamPair, IDisposable
	{
		public ObjectStreamWriter(IndexedStorageWriter builder, int chunkIndex, Stream outputStream, bool isTemporary, ICompressor compression, ArchiveFormat.ObjectStreamType streamType, LimitChecker settings)
		{
			mBuilder = builder;
			index = chunkIndex;
			mIsTemporary = isTemporary;
			mStartPosition = outputStream.Position;
			mActualOutputStream = outputStream;
			mOptimalSize = settings;
			// Attributes carry the stream type, and Extra the compressor kind, which is 0 without
			// compression.
			mCompletedHeader = new ArchiveFormat.StreamSpan { Attributes = (ushort)streamType, Extra = (ushort)(compression != null ? (int)compression.Kind : 0) };
			if (compression != null)
			{
				mCompressor = compression.CreateWriter(outputStream);
				// A compressor of the default kind may return no writer, and the stream then falls
				// back to UncompressedSink; any other kind throws.
				if (mCompressor == null && compression.Kind != default(ArchiveFormat.DecompressorKind))
					throw new Exception("Failed to start stream compressor");
			}
			if (mCompressor == null)
				mCompressor = new UncompressedSink(outputStream);

			// Temporary output must start at 0 because the whole temporary stream is later copied
			// and its length checked against the span.
			if (isTemporary && mStartPosition != 0)
				throw new InvalidOperationException("Invalid start offset");
		}

		public int Write(byte[] buffer, int offset, int count)
		{
			mCompressor.WriteBlock(buffer, offset, count);
			// BytesWritten counts uncompressed input; it gives file offsets and the span's
			// TotalSize.
			BytesWritten += count;

			return count;
		}

		public int Read(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		#region Implementation
		readonly long mStartPosition;
		readonly IndexedStorageWriter mBuilder;
		readonly bool mIsTemporary;
		ICompressionWriter mCompressor;
		ArchiveFormat.StreamSpan mCompletedHeader;
		readonly Stream mActualOutputStream;

		public long BytesWritten { get; private set; }
		/// <summary>
		/// Uncompressed streams never flush. Others ask the LimitChecker, passing the uncompressed
		/// count and the output bytes written since the stream's start.
		/// </summary>
		public bool ShouldFlush
		{
			get
			{
				if (mCompressor is UncompressedSink)
					return false;
				return mOptimalSize?.IsBeyondLimit(BytesWritten, mActualOutputStream.Position - mStartPosition) ?? false;
			}
		}
		readonly LimitChecker mOptimalSize;
		public ArchiveFormat.StreamSpan StreamHeader => mCompletedHeader;

		public readonly int index;

		/// <summary>
		/// A second call returns early. The compressor is disposed first so its trailing output
		/// counts in Length. Start is known now only for direct streams; a temporary stream gets
		/// its Start when merged.
		/// </summary>
		public void Dispose()
		{
			if (mCompressor == null)
				return;
			mCompressor.Dispose();
			mCompressor = null;
			mCompletedHeader.TotalSize = BytesWritten;

			mCompletedHeader.Length = mActualOutputStream.Position - mStartPosition;

			if (!mIsTemporary)
				mCompletedHeader.Start = mStartPosition;

			mBuilder.EndObjectStream(this, mIsTemporary ? mActualOutputStream : null);
		}
		#endregion
	}

	/// <summary>
	/// A link added by AddEntry; LinkedIndex and RecordIndex stay -1 until ResolveDirectoryLinks
	/// sets them.
	/// </summary>
	private class DirectoryEntry
	{
		public readonly string Name;
		public readonly string FullPath;
		public readonly bool IsDirectory;
		public int LinkedIndex = -1;
		public int RecordIndex = -1;

		public DirectoryEntry(string Name, string FullPath, bool IsDirectory)
		{
			this.Name = Name;
			this.FullPath = FullPath;
			this.IsDirectory = IsDirectory;
		}

		public override string ToString()
		{
			return Name + " => " + FullPath + (IsDirectory ? " [dir]" : " [file]");
		}
	}

	/// <summary>
	/// A finished temporary stream waiting to be appended to the output.
	/// </summary>
	private class PendingStreamMerge
	{
		int mIndex;
		ArchiveFormat.StreamSpan mHeader;
		Stream mTemporaryStream;

		public PendingStreamMerge(int Index, ArchiveFormat.StreamSpan Header, Stream TemporaryStream)
		{
			mIndex = Index;
			mHeader = Header;
			mTemporaryStream = TemporaryStream;
		}

		public void MergeInto(IndexedStorageWriter Owner)
		{
			// The temporary stream must hold exactly its recorded length and still be positioned
			// at its end.
			if (mHeader.Length != mTemporaryStream.Length || mHeader.Length != mTemporaryStream.Position)
				throw new Exception("Unexpected temporary file state");
			// Start is the output position before copying, and the copy must move exactly Length
			// bytes.
			mHeader.Start = Owner.mUnderlyingStream.Position;
			mTemporaryStream.Position = 0;
			if (CopyProgress.CopyTo(mTemporaryStream, Owner.mUnderlyingStream, null, -1) != mHeader.Length)
				throw new Exception("Failed to merge the stream");
			Owner.mCompletedStreamHeaders.ProvideSlot(mIndex) = mHeader;
			mTemporaryStream.Dispose();
		}
	}

	/// <summary>
	/// Handle for one file inside a shared object stream. Writes go straight to that stream, which
	/// stays open for later files.
	/// </summary>
	private class EntryWriteStream : ITimestampedFile, IBlockWriter, IDisposable
	{
		IndexedStorageWriter mOwner;
		int mRecordIndex;
		ObjectStreamWriter mStream;
		readonly string mFileName;

		public EntryWriteStream(IndexedStorageWriter Owner, string FileName, int RecordIndex, ObjectStreamWriter Stream)
		{
			mOwner = Owner;
			mFileName = FileName;
			mRecordIndex = RecordIndex;
			mStream = Stream;
		}

		public string FileName => mFileName;

		/// <summary>
		/// The length is the stream's uncompressed count minus the start offset recorded by
		/// CreateFile: a file starting at 1000 with 250 bytes written gets 250. Clearing the active
		/// index allows the next CreateFile.
		/// </summary>
		public void Dispose()
		{
			mOwner.mStreamHeaders[mRecordIndex].PrimaryValue = mStream.BytesWritten - mOwner.mStreamHeaders[mRecordIndex].SecondaryValue;
			mOwner.CompleteFileEntry();
		}

		public void SetLastModified(DateTime Time)
		{
			mOwner.mStreamHeaders[mRecordIndex].Extra = Time.ToFileTimeUtc();
		}

		public void WriteBlock(byte[] buffer, int offset, int count)
		{
			mStream.Write(buffer, offset, count);
		}
	}

	private static class DirectoryTreeBuilder
	{
		/// <summary>
		/// Sorts records by parent directory and then by leaf name. It collects every directory on
		/// the way, root (the empty name) first, sorts the rest the same way, and merges both
		/// lists. Each directory record gets SecondaryValue set to the position of its first child
		/// and PrimaryValue set to its child count.
		/// </summary>
		public static CompactArray<ArchiveFormat.StreamRecord> BuildDirectoryRecords(CompactArray<ArchiveFormat.StreamRecord> AllStreams, StringTableBuilder mStringTable)
		{
			// With no records there is nothing to order and no root record is added.
			if (AllStreams.Length == 0)
				return AllStreams;
			var comparer = new DirectoryEntryComparer(mStringTable);
			AllStreams.Sort(comparer, 0, -1);
			CompactArray<int> Dirs = new CompactArray<int>(1024, 4, 3);
			Dirs.Add(mStringTable.GetOrAdd(""));
			int EmptyString = Dirs[0];
			Stack<string> NameStack = new Stack<string>();
			NameStack.Push("/");				//Root directory is indexed by an empty name
			// NameStack holds the directories already added along the current path, each with a
			// trailing '/'. For files in "a/b" and then "a/c", "a/b" pushes "a" and "a/b"; "a/c"
			// pops "a/b/", keeps "a/" and adds only "a/c".
			foreach (var str in AllStreams)
			{
				string name = PathHelper.GetDirectoryName(mStringTable.GetString(str.Index));
				if (name + "/" == NameStack.Peek())
					continue;
				while (NameStack.Count > 1 && !name.StartsWith(NameStack.Peek()))
					NameStack.Pop();
				// Scanning for the next '/' resumes after the top directory's prefix, or at the
				// start of the name when only the root is on the stack.
				int CurrentPos = NameStack.Count <= 1 ? 0 : NameStack.Peek().Length;
				while (CurrentPos != -1)
				{
					int next = name.IndexOf('/', CurrentPos + 1);
					string NewElement;
					if (next == -1)
						NewElement = name;
					else
						NewElement = name.Substring(0, next);
					Dirs.Add(mStringTable.GetOrAdd(NewElement));
					NameStack.Push(NewElement + "/");
					CurrentPos = next;
				}
			}
			Dirs.Sort(comparer, 1, -1);		//Sort all directories except for the root dir

			CompactArray<ArchiveFormat.StreamRecord> OrganizedArray = new CompactArray<ArchiveFormat.StreamRecord>(AllStreams.Length + Dirs.Length, 4, 3);

			string p1 = PathHelper.GetDirectoryName(mStringTable.GetString(AllStreams[0].Index));
			string p2 = PathHelper.GetDirectoryName(mStringTable.GetString(Dirs[0]));

			Dictionary<int, DirectoryNode> OpenDirs = new Dictionary<int, DirectoryNode>();
			DirectoryNode PrevDir = null;
			int PreviousDirsEntryPos = -1;
			// Merges by parent directory. A record is taken only when its parent sorts strictly
			// before the next directory's parent, so on a tie the directory comes first. The range
			// linking below relies on each parent's children being contiguous.
			for (int i = 0, j = 0; i < AllStreams.Length || j < Dirs.Length;)
			{
				string LocalDir;
				if (p1 != null && (p2 == null || DirectoryEntryComparer.InvariantComparer.Compare(p1, p2) < 0))
				{
					LocalDir = p1;
					OrganizedArray.Add(AllStreams[i++]);
					p1 = i < AllStreams.Length ? PathHelper.GetDirectoryName(mStringTable.GetString(AllStreams[i].Index)) : null;
				}
				else
				{
					LocalDir = p2;
					var ind = Dirs[j++];
					// Each directory is registered with its record position so that its child
					// range can be set once its children end.
					OpenDirs.Add(ind, new DirectoryNode(ind, OrganizedArray.Length, mStringTable));
					OrganizedArray.Add(new ArchiveFormat.StreamRecord { Index = ind, PrimaryFlag = true });
					p2 = j < Dirs.Length ? PathHelper.GetDirectoryName(mStringTable.GetString(Dirs[j])) : null;
				}
				// The root record has no parent, so it is nobody's child.
				if (OrganizedArray[OrganizedArray.Length - 1].Index == EmptyString)
					continue;
				var iLocalDirStringIndex = mStringTable.GetOrAdd(LocalDir);
				// When the parent changes, the previous parent's range ends just before the item
				// just added, and the new parent's range starts at that item. OpenDirs throws
				// KeyNotFoundException if the parent directory was not added yet.
				if (PrevDir == null || PrevDir.NameIndex != iLocalDirStringIndex)
				{
					var d = OpenDirs[iLocalDirStringIndex];
					if (PrevDir != null)
					{
						PrevDir.SetLinks(OrganizedArray, PreviousDirsEntryPos, OrganizedArray.Length - 2);
						OpenDirs.Remove(PrevDir.NameIndex);
					}
					PrevDir = d;
					PreviousDirsEntryPos = OrganizedArray.Length - 1;
				}
			}
			// The last range runs to the end of the array; any directory still in OpenDirs was
			// never closed, and the build fails.
			PrevDir.SetLinks(OrganizedArray, PreviousDirsEntryPos, OrganizedArray.Length - 1);
			OpenDirs.Remove(PrevDir.NameIndex);
			if (OpenDirs.Count != 0)
				throw new Exception(string.Format("Found {0} unfinished directory entries", OpenDirs.Count));
			return OrganizedArray;
		}

		/// <summary>
		/// Orders by parent directory under the invariant culture and then by leaf name. It
		/// compares both records and string indexes, so records and directory names share one
		/// order.
		/// </summary>
		private class DirectoryEntryComparer : IComparer<ArchiveFormat.StreamRecord>, IComparer<int>
		{
			StringTableBuilder mStringTable;
			public DirectoryEntryComparer(StringTableBuilder StringTable)
			{
				mStringTable = StringTable;
			}

			public int Compare(ArchiveFormat.StreamRecord x, ArchiveFormat.StreamRecord y)
			{
				return Compare(x.Index, y.Index);
			}

			public int Compare(int x, int y)
			{
				var xx = mStringTable.GetString(x);
				var yy = mStringTable.GetString(y);
				string xx_dir = PathHelper.GetDirectoryName(xx), yy_dir = PathHelper.GetDirectoryName(yy);
				int dirComparison = InvariantComparer.Compare(xx_dir, yy_dir);
				if (dirComparison != 0)
					return dirComparison;

				// Both names skip the folder prefix and its separator, if any, so only the leaf names are
				// compared.
				return StringComparer.InvariantCulture.Compare(xx.Substring(xx_dir.Length == 0 ? 0 : xx_dir.Length + 1), yy.Substring(yy_dir.Length == 0 ? 0 : yy_dir.Length + 1));
			}

			public readonly static StringComparer InvariantComparer = StringComparer.InvariantCulture;
		}

		private class DirectoryNode
		{
			public readonly int NameIndex;
			public readonly int RecordIndex;
			public DirectoryNode(int NameIndex, int RecordIndex, StringTableBuilder mStringTable)
			{
				this.NameIndex = NameIndex;
				this.RecordIndex = RecordIndex;
			}

			public void SetLinks(CompactArray<ArchiveFormat.StreamRecord> Entries, int Start, int End)
			{
				// Children at positions 3 through 7 give SecondaryValue 3 and PrimaryValue 5.
				Entries[RecordIndex].SecondaryValue = Start;
				Entries[RecordIndex].PrimaryValue = End - Start + 1;
			}
		}
	}

	/// <summary>
	/// Compression writer that passes bytes straight to the stream; ObjectStreamWriter detects it
	/// by type to skip flushing.
	/// </summary>
	private class UncompressedSink : ICompressionWriter, IBlockWriter, IDisposable
	{
		Stream mStream;
		long mStartPosition;

		public UncompressedSink(Stream stream)
		{
			mStream = stream;
			mStartPosition = stream.Position;
		}

		public ArchiveFormat.DecompressorKind Kind => ArchiveFormat.DecompressorKind.None;

		/// <summary>
		/// Does nothing, so the output stream stays open for the streams that follow.
		/// </summary>
		public void Dispose()
		{
		}

		public void WriteBlock(byte[] buffer, int offset, int count)
		{
			mStream.Write(buffer, offset, count);
		}
	}

	[Flags]
	public enum CompletionFlags
	{
		None = 0,
		CaseInsensitiveHashes = 1,
		SortEntries = 2,
		CaseSensitiveHashes = 4,
		/// <summary>
		/// All combines the three options.
		/// </summary>
		All = 7,
	}
}

public class StringTableReader<T>
{
	const int FormatVersion = 1;
	readonly byte[] Data;
	int m_NameListOffsetInBlock = 0;
	int m_KeyNumberInBlock = 0;
	int m_ValueListOffsetInBlock = 0;
	/// <summary>
	/// Writes the version, the 16-byte GUID of T, the slot count, one cumulative end offset per key
	/// from 0 to the largest key, and then the names as NUL-terminated UTF-8. For {0:"ab", 2:"c"}
	/// there are 3 slots with ends 3, 3, 5; a missing key or an empty string takes no bytes. A null
	/// or empty dictionary gives a table with no slots.
	/// </summary>
	public static void WriteTable(Dictionary<T, string> KeyToValue, Stream OutputStream)
	{
		var Max = KeyToValue == null || KeyToValue.Count == 0 ? 0 : 1 + KeyToValue.Keys.Max(k => Convert.ToInt32(k));
		var RawPointers = new int[Max];
		var BytesNamesList = new List<byte[]> { Capacity = Max };
		int CurrentNameOffset = 0;
		for (int i = 0; i < Max; i++)
		{
			byte[] Name = null;
			if (KeyToValue.TryGetValue((T)(object)i, out var NameString))
			{
				if (!string.IsNullOrEmpty(NameString))
					BytesNamesList.Add(Name = System.Text.Encoding.UTF8.GetBytes(NameString + "\0"));
			}
			RawPointers[i] = CurrentNameOffset += (Name?.Length ?? 0);
		}

		var Writer = new PrimitiveWriter(OutputStream, false);

		Writer.WriteInt32(FormatVersion);
		Writer.WriteBytes(typeof(T).GUID.ToByteArray());

		Writer.WriteInt32(RawPointers.Length);
		foreach (var value in RawPointers)
			Writer.WriteInt32(value);
		foreach (var bytes in BytesNamesList)
			Writer.WriteBytes(bytes);
	}
	/// <summary>
	/// Checks the 24-byte header (version, GUID, count) and computes where the offset list and the
	/// name bytes start.
	/// </summary>
	public StringTableReader(byte[] SerializedTable)
	{
		Data = SerializedTable;
		if (SerializedTable.Length < 24)
			throw new Exception("Data block too short");
		if (BitConverter.ToInt32(SerializedTable, 0) != FormatVersion)
			throw new Exception("Invalid format version: " + BitConverter.ToInt32(SerializedTable, 0).ToString());
		if (!SerializedTable.Skip(4).Take(16).SequenceEqual(typeof(T).GUID.ToByteArray()))
			throw new Exception("Mismatching key type GUID");

		m_KeyNumberInBlock = BitConverter.ToInt32(SerializedTable, 20);
		m_NameListOffsetInBlock = 24;
		m_ValueListOffsetInBlock = m_NameListOffsetInBlock + m_KeyNumberInBlock * 4;
	}
	/// <summary>
	/// Returns the stored end offset for Key, or DefaultValue when Key is outside the table.
	/// </summary>
	private int GetRawValueForKey(int Key, int DefaultValue)
	{
		if (Key < 0 || Key >= m_KeyNumberInBlock)
			return DefaultValue;
		else
			return BitConverter.ToInt32(Data, m_NameListOffsetInBlock + Key * 4);
	}
	/// <summary>
	/// A key's string runs from the previous key's end (0 for key 0) to its own end, minus the
	/// trailing NUL. With ends 3, 3, 5, key 2 reads 1 byte at offset 3, and key 1 gives null
	/// because its range is empty. Inconsistent offsets also give null.
	/// </summary>
	public string this[T val]
	{
		get
		{
			var Key = (int)(object)val;

			if (Key < 0 || Key > m_KeyNumberInBlock)
				return null;

			var Prev = m_ValueListOffsetInBlock + GetRawValueForKey(Key - 1, 0);
			var Next = m_ValueListOffsetInBlock + GetRawValueForKey(Key, Data.Length - m_ValueListOffsetInBlock);

			if (Prev == Next)
				return null;

			if (Prev < 0 || Next < 0 || Prev > Next || Next > Data.Length)
				return null;

			return System.Text.Encoding.UTF8.GetString(Data, Prev, Next - Prev - 1);
		}
	}
}
