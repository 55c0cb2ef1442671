/*
 * Opens a trace archive and loads its sections in a fixed order: primary header, source file list,
 * event table, trace data, shared strings, physical and then logical tracepoints, key frames,
 * index stream and view state. Later steps depend on earlier ones: the format version decides how
 * records are read, logical tracepoints look up physical ones, and each key frame run ends where
 * the next tracepoint's begins. Afterwards event data is read by offset from the trace stream, and
 * the view state can be written back by BuildIndex once it was loaded or an index client is open.
 * Shared streams are read under locks on the stream objects.
 */
using MeldeTia.Tools;
using ZalmeZa.Debugging.Tracing;
using ZalmeZa.FileFormats.TraceFiles;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

public partial class TraceFileReader : IDisposable, IStreamSession, TraceNavigator.ITraceSource
{
	TypedArchiveReader<ColorIndex> _Archive;
	public readonly string filePath;
	public readonly TraceFileViewState viewState;
	private readonly DateTime _CreationTime;
	private readonly int _EventPayloadSize;
	private readonly IndexRange _EssentialProperties;
	protected readonly SourceFileRecord[] sourceFiles;
	private readonly EventRecord[] _Traces;
	private Stream _TraceStream;
	protected readonly int formatVersion;
	private readonly ITracepointRenamer _Renamer;
	private readonly PhysicalTracepoint[] _Tracepoints;
	private readonly LogicalTracepoint[] _LogicalTracepoints;

	private readonly IndexTable _IndexTable;

	private Stream _KeyFrameStream;
	protected Stream rawIndexStream;
	private byte[] _RawStringIndexBuffer;
	private ITraceSink _IndexClient;
	private TraceFileWriter.TraceSection _TailStreamHeader;
	public const byte SectionVersion = 1;
	public const string DefaultFileName = "tracefile";
	public DateTime StartTime { get { return _CreationTime; } }
	public int IndexScale { get { return _EventPayloadSize; } }
	public IndexRange Context { get { return _EssentialProperties; } }
	public int DataBlockCount { get { return sourceFiles.Length; } }
	public long TraceDataLength { get { return _TraceStream.Length; } }
	public int Count { get { return _Traces.Length; } }
	public ITracepointRenamer TracepointRenamer2 { get { return _Renamer; } }
	public bool HasData { get { return false; } }
	/// <summary>
	/// Returns the logical tracepoint array itself, not a copy.
	/// </summary>
	public ITracepointGroup[] Frames { get { ITracepointGroup[] result = _LogicalTracepoints; return result; } }
	public bool IsComplete { get { return true; } }
	object TraceNavigator.ITraceSource.SyncRoot { get { return null; } }
	public bool ViewStateLoaded { get; private set; }

	public TraceFileViewState LoadViewState()
	{
		ViewStateLoaded = true;
		return viewState;
	}

	/// <summary>
	/// Writes the view state and index client data into the index section only when the view state
	/// was loaded or the client is open, then clears the flag so the next call needs another load
	/// or an open client.
	/// </summary>
	public void BuildIndex()
	{
		if (!ViewStateLoaded)
			if (_IndexClient?.IsOpen != true)
				return;
		var stream = rawIndexStream ?? throw new Exception("Missing tail stream");
		lock (stream)
		{
			using (var indexData = GetArchiveEntry(ColorIndex.Color10)?.OpenContent(null, true))
				_TailStreamHeader = TraceFileWriter.Save(indexData, viewState, _IndexClient);
		}
		ViewStateLoaded = false;
	}

	public TraceEventDescription GetEventDescription(int index, bool createIfDoesntExist)
	{
		// Creating an entry marks the view state as loaded so the next BuildIndex saves it;
		// without creation a missing entry gives the default value.
		if (createIfDoesntExist)
			LoadViewState();
		TraceEventDescription result;
		if (viewState.EventDescriptionDictionary.TryGetValue(index, out result))
			return result;
		if (createIfDoesntExist)
			viewState.EventDescriptionDictionary[index] = result = new TraceEventDescription { EventIndex = index };
		return result;
	}

	public TraceEventData GetEventState(int index)
	{
		if (_RawStringIndexBuffer == null)
			return default(TraceEventData);
		var eventLayout = _Traces.TryGet(index);
		if (!eventLayout.HasOffset || eventLayout.BriefLength == 0)
			return default(TraceEventData);

		// BriefLength is a one-based offset into the raw string index buffer with zero meaning
		// none, so BriefLength 5 reads from byte 4.
		var offset = eventLayout.BriefLength - 1;
		if (offset < 0 || offset >= _RawStringIndexBuffer.Length)
			return default(TraceEventData);
		var buffer = new ByteReader(_RawStringIndexBuffer, offset, _RawStringIndexBuffer.Length - offset);
		return TraceEventData.Read(ref buffer);
	}

	public void SetIndexClient(ITraceSink client)
	{
		// Setting the same client again does nothing; null flushes through BuildIndex before
		// detaching, and a second different client is refused.
		if (ReferenceEquals(_IndexClient, client))
			return;
		if (client == null)
			BuildIndex();
		else if (_IndexClient != null)
			throw new Exception("The trace file reader already has an index client");
		_IndexClient = client;
		if (client == null)
			return;
		Stream indexStream = null;
		// The client sees only the index data region recorded in the tail header, or null when
		// that region is empty.
		if (rawIndexStream != null && _TailStreamHeader.DataLength > 0)
			indexStream = new SubStream(rawIndexStream, _TailStreamHeader.StartPosition, _TailStreamHeader.DataLength, "raw index stream", false);
		client.WriteTrace(this, GetTraceEvent, viewState.DataViews, viewState.SearchIndexes, viewState.IndexedFieldTable, indexStream);
	}

	public byte[] PrimaryHeader
	{
		get { return _Archive.Metadata; }
	}

	/// <summary>
	/// Holds one key frame entry, an Int32; all cursors share it under the key frame stream's lock.
	/// </summary>
	readonly byte[] _KeyFrame_Scratch = new byte[4];

	/// <summary>
	/// Rejects negative counts and counts the remaining bytes cannot hold at the minimum item size:
	/// with 10 bytes left and a minimum of 4, any count above 2 throws, so corrupt data cannot
	/// request huge arrays.
	/// </summary>
	private static int ReadCount(ref BinaryCursor reader, int minItemSize)
	{
		var count = reader.ReadInt32();
		if (count < 0 || count > reader.Remaining / minItemSize)
			throw new Exception("Unexpected item count: " + count);
		return count;
	}

	public TraceFileReader(string fileName, ILogger2 logger, IRequestParser filter)
	{
		_Archive = new TypedArchiveReader<ColorIndex>(fileName);
		filePath = fileName;

		var primeHeader = _Archive.FindEntry(ColorIndex.Color1, "Missing primary header").ReadBytes(null);
		{
			var reader = new BinaryCursor(primeHeader, 0, -1);
			// Versions above 4 are refused; version 3 added a reserved field, which is 255 for
			// older files.
			formatVersion = reader.ReadInt32();
			if (formatVersion > 4)
				throw new Exception("Unexpected format version");
			var tagCount = reader.ReadInt32();
			var reserved = 255;
			if (formatVersion >= 3)
				reserved = reader.ReadInt32();
			_EssentialProperties = new IndexRange(tagCount, reserved);
			_EventPayloadSize = reader.ReadInt32();
			// The creation time is stored as a Windows file time.
			_CreationTime = DateTime.FromFileTime(reader.ReadInt64());
		}

		{
			var reader = new BinaryCursor(_Archive.FindEntry(ColorIndex.Color6, "Missing file list").ReadBytes(null), 0, -1);
			sourceFiles = new SourceFileRecord[ReadCount(ref reader, 1)];
			for (var i = 0; i < sourceFiles.Length; i++)
				sourceFiles[i] = SourceFileRecord.Read(ref reader, i + 1, formatVersion);
		}

		{
			var reader = new BinaryCursor(_Archive.FindEntry(ColorIndex.Color3).ReadBytes(null), 0, -1);
			// Before version 4 the event table has no count and holds 32-byte records, so 96 bytes
			// give 3 events and a size not divisible by 32 is rejected.
			if (formatVersion < 4)
			{
				if (reader.Remaining % 32 != 0)
					throw new Exception("Unexpected event table size: " + reader.Remaining);
				_Traces = new EventRecord[reader.Remaining / 32];
				for (var i = 0; i < _Traces.Length; i++)
					_Traces[i].Read(ref reader, formatVersion);
			}
			else
			{
				_Traces = new EventRecord[ReadCount(ref reader, 1)];
				for (var i = 0; i < _Traces.Length; i++)
					_Traces[i].Read(ref reader, formatVersion);
			}
		}

		_TraceStream = _Archive.FindEntry(ColorIndex.Color2, "Missing trace data").OpenContent(null, false);
		_RawStringIndexBuffer = _Archive.FindEntry(ColorIndex.Color12)?.ReadBytes(null);

		var sharedData = new ProviderAdapters.EncodedTextReader(GetArchiveEntry(ColorIndex.Color7, "Missing shared data").ReadBytes(null));

		{
			var reader = new BinaryCursor(GetArchiveEntry(ColorIndex.Color4, "Missing physical tracepoint list").ReadBytes(null), 0, -1);
			// Physical tracepoints must exist before logical ones, which validate and bind indices
			// into this array.
			_Tracepoints = new PhysicalTracepoint[ReadCount(ref reader, 4)];
			for (var i = 0; i < _Tracepoints.Length; i++)
				_Tracepoints[i] = PhysicalTracepoint.Create(i, ref reader, sharedData, sourceFiles, filter, formatVersion);
		}

		{
			var reader = new BinaryCursor(GetArchiveEntry(ColorIndex.Color5, "Missing logical tracepoint list").ReadBytes(null), 0, -1);
			_LogicalTracepoints = new LogicalTracepoint[ReadCount(ref reader, 4)];
			for (var i = 0; i < _LogicalTracepoints.Length; i++)
				_LogicalTracepoints[i] = new LogicalTracepoint(this, i, ref reader, sharedData, sourceFiles, filter);
		}

		// Key frames are loaded only for a positive IndexScale. Each run ends at the next
		// tracepoint's first frame and the last at the stream's entry count: first frames 0, 5 and
		// 9 with a 48-byte stream give ends 5, 9 and 12.
		if (IndexScale > 0)
		{
			var stream = GetArchiveEntry(ColorIndex.Color8)?.OpenContent(null, false);
			if (stream == null)
				throw new Exception("Missing key frame stream");
			_KeyFrameStream = stream;
			for (var i = 0; i < _LogicalTracepoints.Length; i++)
				_LogicalTracepoints[i].SetKeyFrameIndex((i == _LogicalTracepoints.Length - 1)? (int) _KeyFrameStream.Length/ _KeyFrame_Scratch.Length: _LogicalTracepoints[i + 1].FirstKeyFrame);
		}

		rawIndexStream = GetArchiveEntry(ColorIndex.Color10)?.OpenContent(null, false);

		var indexEntry = GetArchiveEntry(ColorIndex.Color11);
		if (indexEntry != null)
			_IndexTable = new IndexTable(indexEntry);
		if (viewState == null)
			viewState = new TraceFileViewState();
		// The index section holds an Int64 length, that many bytes of index data, an Int32 filler
		// size, an Int32 payload size, the filler bytes, then the GZip-compressed XML view state;
		// 16 bytes is the least that fits the fixed fields.
		if (rawIndexStream != null)
		{
			try
			{
				rawIndexStream.Position = 0;
				if (rawIndexStream.Length >= 16)
				{
					var reader = new BinaryReader(rawIndexStream);
					_TailStreamHeader = new TraceFileWriter.TraceSection
					{
						DataLength = reader.ReadInt64(),
						StartPosition = rawIndexStream.Position
					};
					rawIndexStream.Seek(_TailStreamHeader.DataLength, SeekOrigin.Current);
					var filler = reader.ReadInt32();
					var meaningfulDataSize = reader.ReadInt32();
					if (meaningfulDataSize > 0)
					{
						// Filler and payload must fit in the rest of the stream; any failure here
						// is only logged and the empty view state created above is kept.
						if ((long)filler + meaningfulDataSize > rawIndexStream.Length - rawIndexStream.Position || filler < 0)
							throw new Exception("Failed to read the XML view state");
						rawIndexStream.Seek(filler, SeekOrigin.Current);
						var rawData = new byte[meaningfulDataSize];
						if (rawIndexStream.Read(rawData, 0, meaningfulDataSize) != meaningfulDataSize)
							throw new Exception("Failed to read the XML view state");
						using (var reader2 = new GZipStream(new MemoryStream(rawData), CompressionMode.Decompress))
							viewState = XmlSerializationHelper.FromStream<TraceFileViewState>(reader2, new Type[0]);
					}
				}
			}
			catch (Exception ex)
			{
				logger.ReportError(ex, "failed to load trace file view state", LineFlags.NonCritical);
			}
		}
		// Built from whichever view state remains after loading, so name overrides follow the
		// saved preferences.
		_Renamer = new TracepointRenamer(viewState.Preferences);
	}

	public ISizedItem Resolve(EventFilterFactory filter, ITraceEvent first = null, ITraceEvent last = null)
		=> TraceNavigator.CreateNavigation(this, filter, first, last);

	public SourceFileRecord GetBlock(int index)
		=> sourceFiles.TryGet(index);

	public IStoredPhysicalTracepoint GetTracepoint(int index)
		=> _Tracepoints.TryGet(index);

	public IAddressResolver Header { get { return _IndexTable; } }

	/// <summary>
	/// Skips the index data, takes the filler size as the title byte count, skips the payload size
	/// and decodes the filler bytes as UTF-8. Any failure, including a missing section, is logged
	/// and gives null.
	/// </summary>
	public static string ReadTitle(string fileName, ILogger2 logger = null)
	{
		try
		{
			using (var archive1 = new TypedArchiveReader<ColorIndex>(fileName))
			{
				using (var viewState = archive1.FindEntry(ColorIndex.Color10)?.OpenContent(null, false))
				{
					if (viewState.Length >= 16)
					{
						var reader = new BinaryReader(viewState);
						viewState.Position = 0;
						var filler = reader.ReadInt64();
						viewState.Seek(filler, SeekOrigin.Current);
						var byteCount = reader.ReadInt32();
						viewState.Seek(4, SeekOrigin.Current);
						if (byteCount < 0 || byteCount > viewState.Length - viewState.Position)
							throw new Exception("Unexpected title size: " + byteCount);
						var buffer = reader.ReadBytes(byteCount);
						return Encoding.UTF8.GetString(buffer).NullIfEmpty();
					}
				}
			}
		}
		catch(Exception ex)
		{
			logger?.ReportError(ex, "failed to read title for " + fileName, LineFlags.NonCritical);
		}
		return null;
	}

	public virtual void Dispose()
	{
		DisposeHelper.Dispose(ref _TraceStream);
		DisposeHelper.Dispose(ref _Archive);
		DisposeHelper.Dispose(ref _KeyFrameStream);
		DisposeHelper.Dispose(ref rawIndexStream);
	}

	/// <summary>
	/// The size is the gap to the next record's offset, or the rest of the trace stream for the
	/// last record: offsets 100 and 160 give 60. Records without an offset report zero.
	/// </summary>
	public EventRecord ReadEventRecord(int index, out long dataSize)
	{
		dataSize = 0;
		var eventLayout = _Traces.TryGet(index);
		if (eventLayout.HasOffset)
		{
			if (index + 1 >= _Traces.Length)
				dataSize = _TraceStream.Length - eventLayout.Offset;
			else dataSize = _Traces[index + 1].Offset - eventLayout.Offset;
		}

		return eventLayout;
	}

	public byte[] ReadData(long offset, int size)
	{
		var buf = new byte[size];
		var stream = _TraceStream;
		// Position and read use one shared stream, so both run under its lock to keep concurrent
		// reads apart.
		lock (stream)
		{
			_TraceStream.Position = offset;
			if (_TraceStream.Read(buf, 0, size) != size)
				throw new Exception("Incomplete trace data");
		}
		return buf;
	}

	protected TypedArchiveReader<ColorIndex>.ContainerSection GetArchiveEntry(ColorIndex entry, string errorMessage)
		=> _Archive.FindEntry(entry, errorMessage);

	protected TypedArchiveReader<ColorIndex>.ContainerSection GetArchiveEntry(ColorIndex entry)
		=> _Archive.FindEntry(entry);

	public Stream OpenNameTable()
		=> _Archive.FindEntry(ColorIndex.Color13)?.OpenContent(null, false);
	public Stream OpenAnnotations()
		=> _Archive.FindEntry(ColorIndex.Color14)?.OpenContent(null, false);

	public Stream OpenViewOptions()
		=> _Archive.FindEntry(ColorIndex.Color15)?.OpenContent(null, false);

	public string[] ReadNames()
	{
		using (var s = OpenNameTable())
		{
			if (s == null)
				return new string[0];
			return ReplaySession.ReadExpressionNames(s);
		}
	}

	private ITraceEvent GetTraceEvent(int index) => TraceNavigator.CreateEventAt(this, index);

	private class TracepointRenamer : ITracepointRenamer
	{
		private readonly Dictionary<PersistentTracepointLocation, string> _OverridesByLocation;

		public TracepointRenamer(TraceViewingPreferences preferences)
		{
			_OverridesByLocation = (preferences?.Tracepoints).EnsureNotNull().ToOverridingDictionary(t => t.Location, t => t.NameOverride, null);
		}

		public string GetTracepointNameOverride(PersistentTracepointLocation location)
			=> _OverridesByLocation.GetOrDefault(location);
	}

	/// <summary>
	/// Maps addresses to module ranges, reading the whole range table from its archive section on
	/// first use; a failed read leaves it unloaded so the next call tries again.
	/// </summary>
	private class IndexTable : IAddressResolver
	{
		private TypedArchiveReader<ColorIndex>.ContainerSection _Source;
		private AddressRange[] _Ranges;

		public IndexTable(TypedArchiveReader<ColorIndex>.ContainerSection source)
		{
			_Source = source;
		}

		public AddressRange Find(ulong address, int imageIndex)
		{
			try
			{
				if (_Ranges == null)
				{
					using (var stream = _Source.OpenContent(null, false))
					{
						var reader = new BinaryStreamReader(stream, false);

						var ranges = new AddressRange[reader.ReadInt32()];
						for (var i = 0; i < ranges.Length; i++)
							ranges[i] = new AddressRange()
							{
								BaseAddress = reader.ReadUInt64(),
								Size = reader.ReadUInt32(),
								ModuleName = reader.ReadUInt16PrefixedString()
							};
						_Ranges = ranges;
					}
				}

				// The lower-bound search relies on ranges sorted by base address; a hit counts
				// only if that range contains the address, and a miss or any read error gives a
				// default range.
				var index = _Ranges.BinarySearchForLowerBound(address, (range, key) => range.BaseAddress.CompareTo(key));
				if (index >= 0 && index < _Ranges.Length && _Ranges[index].Contains(address))
					return _Ranges[index];
			}
			catch (Exception)
			{
			}
			return default(AddressRange);
		}
	}
}
