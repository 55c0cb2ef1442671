/*
 * Reads the tracepoint tables of a trace file into physical tracepoints and the logical
 * tracepoints that group them. The reader builds every PhysicalTracepoint first; each
 * LogicalTracepoint then reads its own record, checks its physical indices against that array and
 * binds each one back to itself through BindLogical. Key frames are Int32 event indices stored
 * back to back in the reader's key frame stream, and each logical tracepoint owns a contiguous run
 * of them, tracked by a KeyFrameCursor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using MeldeTia.Tools;
using ZalmeZa.Debugging;
using ZalmeZa.Documents;
using ZalmeZa.FileFormats.TraceFiles;

public partial class TraceFileReader
{
	/// <summary>
	/// Tracks the run of key frame entries owned by one logical tracepoint: firstFrame is its first
	/// entry and CurrentFrame, once set by SetFrame, is the exclusive end of the run, so a
	/// tracepoint with no key frames has both equal.
	/// </summary>
	private class KeyFrameCursor
	{
		public readonly int firstFrame;
		public int CurrentFrame { get; private set; }
		public KeyFrameCursor(int firstIndex) => firstFrame = CurrentFrame = firstIndex;
		internal void SetFrame(int frame) => CurrentFrame = frame;

		/// <summary>
		/// Returns an event index for key frame currentEventIndex within minEventIndex and
		/// maxEventIndex, or -1 when the minimum is negative or the file has no key frames because
		/// IndexScale is not positive.
		/// </summary>
		public int FindKeyFrame(int currentEventIndex, TraceFileReader containingFile, int minEventIndex, int maxEventIndex)
		{
			if (minEventIndex < 0 || containingFile.IndexScale <= 0)
				return -1;
			var minKeyFrame = TraceNavigator.CeilingDivide(minEventIndex, containingFile.IndexScale);
			if (currentEventIndex < minKeyFrame)
				return minEventIndex;
			// offset is the event position this key frame stands for; at or past the maximum, or
			// when the run is empty, the maximum is the answer.
			var offset = currentEventIndex * containingFile.IndexScale;
			if (offset >= maxEventIndex || CurrentFrame == firstFrame)
				return maxEventIndex;
			// Turns the key frame number into an entry of this run and clamps it to the last owned
			// entry: firstFrame 10, currentEventIndex 5 and minKeyFrame 3 give entry 12, and with
			// CurrentFrame 12 it becomes 11, read from byte 44.
			var nextKeyFrameLocalIndex = firstFrame + currentEventIndex - minKeyFrame;
			if (nextKeyFrameLocalIndex >= CurrentFrame)
				nextKeyFrameLocalIndex = CurrentFrame - 1;
			var stream = containingFile._KeyFrameStream ?? throw new Exception("Missing key frame stream");
			Stream l = stream;
			// Every cursor uses the same stream position and the reader's single four-byte scratch
			// buffer, so the seek and read must stay together under the stream's lock.
			Monitor.Enter(l);
			try
			{
				stream.Position = nextKeyFrameLocalIndex * containingFile._KeyFrame_Scratch.Length;
				if (stream.Read(containingFile._KeyFrame_Scratch, 0, containingFile._KeyFrame_Scratch.Length) != containingFile._KeyFrame_Scratch.Length)
					throw new Exception("Failed to read key frame stream");
				var eventIndex = BitConverter.ToInt32(containingFile._KeyFrame_Scratch, 0);
				// A stored index outside the bounds, or past the position the key frame stands
				// for, shows the stream does not match this tracepoint.
				if (eventIndex < minEventIndex || eventIndex > maxEventIndex || eventIndex > offset)
					throw new Exception("Key frame stream corrupt");
				return eventIndex;
			}
			finally
			{
				Monitor.Exit(l);
			}
		}
	}

	private class LogicalTracepoint : MeldeTia.Tools.NotifyPropertyChangedImpl, ITracepointGroup, INotifyPropertyChanged, TraceNavigator.ITracepointBounds
	{
		private readonly TraceFileReader _Owner;
		private readonly KeyFrameCursor _KeyFrameIndex;
		private readonly IFrameInfo _SourceLocation;
		private object _Customization;
		private readonly IQueueWriter _Details;
		private readonly string _Name;
		private readonly PersistentTracepointLocation TracepointLocation;
		private readonly IEnumerable<IStoredPhysicalTracepoint> _NestedTracepoints;
		private readonly int _EventCount;
		private readonly int _MinSerial;
		private readonly int _MaxSerial;
		private readonly long _DataCollected;
		private readonly TracepointTypeIcon _Icon;
		private bool _ShouldHideEvents;

		public IFrameInfo Owner => _SourceLocation;
		public object Tag { get => _Customization; set { _Customization = value; } }

		/// <summary>
		/// Fields are read in a fixed order: options, location, name from the shared string table,
		/// icon, serial range, event count, optional parts, first key frame, then physical indices;
		/// reordering shifts every later field.
		/// </summary>
		public LogicalTracepoint(TraceFileReader owner, int index, ref BinaryCursor reader, ProviderAdapters.EncodedTextReader sharedData, SourceFileRecord[] fileList, IRequestParser filter)
		{
			_Owner = owner;
			uint options = reader.ReadUInt32();
			TracepointLocation = PersistentTracepointLocation.Deserialize(ref reader, sharedData);
			_Name = sharedData.ReadString(reader.ReadInt32());
			_Icon = (TracepointTypeIcon)reader.ReadByte();
			_MinSerial = reader.ReadInt32();
			_MaxSerial = reader.ReadInt32();
			_EventCount = reader.ReadInt32();

			// Option bit 1 means a configuration block follows that only the filter can parse, so
			// loading fails without one.
			if ((options & 1u) != 0)
			{
				if (filter == null)
					throw new Exception("Failed to load tracepoint configuration");
				_Details = filter.Parse(ref reader, sharedData);
			}

			// Option bit 2 adds a source binding; the stored line is passed on increased by one.
			if ((options & 2u) != 0)
			{
				string path = reader.ReadString();
				var line = reader.ReadInt32();
				var cppShortFuncName = reader.ReadString().NullIfEmpty();
				var cppFullFuncName = reader.ReadString().NullIfEmpty();
				var demangledName = reader.ReadString().NullIfEmpty();
				var source = new DebuggerSourceLocation(new DocumentPath(path, DefaultFileName, null), line+1);
				_SourceLocation = new TracepointSourceBinding(this, source, cppShortFuncName, cppFullFuncName, demangledName);
			}

			_KeyFrameIndex = new KeyFrameCursor(reader.ReadInt32());

			// Each index is an Int32, so four bytes is the minimum item size for ReadCount.
			var physicalTracepointsData = new int[TraceFileReader.ReadCount(ref reader, 4)];
			for (var i = 0; i < physicalTracepointsData.Length; i++)
			{
				var tracepointIndex = reader.ReadInt32();
				// The physical tracepoint array is filled by the reader before any logical
				// tracepoint is built, so indices can be checked here.
				if (tracepointIndex < 0 || tracepointIndex >= _Owner._Tracepoints.Length)
					throw new Exception("Invalid physical tracepoint index: " + tracepointIndex);
				physicalTracepointsData[i] = tracepointIndex;
			}
			_NestedTracepoints = physicalTracepointsData.ArraySelect(t => _Owner._Tracepoints[t].BindLogical(this));

			_DataCollected = _NestedTracepoints.Sum(p => p.DataCollected);
		}

		public IStreamSession Origin => _Owner;

		public IQueueWriter Details => _Details;

		public string Name => _Name;

		public PersistentTracepointLocation Location => TracepointLocation;

		public IEnumerable<IStoredPhysicalTracepoint> Tracepoints => _NestedTracepoints;

		public int EventCount => _EventCount;

		public int MinSerial => _MinSerial;

		public int MaxSerial => _MaxSerial;

		public long DataCollected => _DataCollected;

		public TracepointTypeIcon Icon2 => _Icon;

		public ILiveTracepoint LiveTracepoint => null;

		public int FirstKeyFrame => _KeyFrameIndex.firstFrame;

		public bool ShouldHideEvents { get => _ShouldHideEvents; set { _ShouldHideEvents = value; OnPropertyChanged(nameof(ShouldHideEvents)); } }

		public void SetKeyFrameIndex(int frame) => _KeyFrameIndex.SetFrame(frame);

		public int EstimateSerial(int frame) => _KeyFrameIndex.FindKeyFrame(frame, _Owner, MinSerial, MaxSerial);
	}

	/// <summary>
	/// Presents a tracepoint's source location as frame info: Caption is the tracepoint name,
	/// Module the short function name, Name the full name and Path the demangled name; Bind does
	/// nothing.
	/// </summary>
	private class TracepointSourceBinding : NotifyPropertyChangedImpl, IBindableViewModel, IFrameInfo, INotifyPropertyChanged
	{
		readonly ITracepointGroup _AttachedTraceDescription;
		private readonly string shortCppFuncName;
		private readonly DebuggerSourceLocation _Source;
		private readonly string fullCppName;
		private readonly string demangledName;
		public ITracepointGroup AttachedTracepoint => _AttachedTraceDescription;

		public TracepointSourceBinding(LogicalTracepoint owner, DebuggerSourceLocation source, string shortCppFuncName, string fullCppName, string demangledName)
		{
			_AttachedTraceDescription = owner;
			_Source = source;
			this.shortCppFuncName = shortCppFuncName;
			this.fullCppName = fullCppName;
			this.demangledName = demangledName;
		}

		public string Caption => AttachedTracepoint.Name;
		public string Module => shortCppFuncName;
		public DebuggerSourceLocation Location => _Source;
		public string Name => fullCppName;
		public string Path => demangledName;
		public DateTime Timestamp => default(DateTime);
		public void Bind(ITracepointGroup tracepoint) { }
		public ITreeNodeProvider GetArguments() => new TracepointItem(this);
	}

	/// <summary>
	/// One physical tracepoint record; LogicalTracepoint stays null until a logical tracepoint
	/// binds it.
	/// </summary>
	private class PhysicalTracepoint : TraceEventSource, IStoredPhysicalTracepoint
	{
		public int FirstEventIndex { get; }
		public int SourceEventCount { get; }
		public SourceLocation3 SourceLocation => new SourceLocation3(sourceFile?.SourcePath.FullPath, sourceIndex);
		public ITracepointGroup LogicalTracepoint { get; private set; }
		public PhysicalTracepoint BindLogical(ITracepointGroup lt) { LogicalTracepoint = lt; return this; }

		public PhysicalTracepoint(int formatVersion, int index, IStyleApplier options, SourceFileRecord file, int lineNumber, ref BinaryCursor reader, ProviderAdapters.EncodedTextReader sharedData) : base(index, options, file, lineNumber)
		{
			FirstEventIndex = reader.ReadInt32();
			SourceEventCount = reader.ReadInt32();
			EventCount = reader.ReadInt32();
			var dataCollected = reader.ReadInt64();
			DataCollected = dataCollected;
			// Postprocessors stay unset for formats before 2 and for a zero count.
			if (formatVersion >= 2)
			{
				var postprocessorCount = TraceFileReader.ReadCount(ref reader, 1);
				if (postprocessorCount > 0)
				{
					Postprocessors = new Postprocessor[postprocessorCount];
					for (var i = 0; i < postprocessorCount; i++)
						Postprocessors[i] = Postprocessor.Deserialize(ref reader, sharedData);
				}
			}
		}

		/// <summary>
		/// C# evaluates arguments left to right, so the filter's ParseAhead consumes its bytes
		/// before the constructor reads the event fields. File entries are numbered from 1, as in
		/// SourceFileRecord.Read, hence the minus one.
		/// </summary>
		public static PhysicalTracepoint Create(int index, ref BinaryCursor reader, ProviderAdapters.EncodedTextReader sharedData, SourceFileRecord[] fileList, IRequestParser dropFilter, int formatVersion)
		{
			var fileEntryIndex = reader.ReadInt32();
			var lineNumber = reader.ReadInt32();
			return new PhysicalTracepoint(formatVersion, index, dropFilter?.ParseAhead(ref reader, sharedData), fileList.TryGet(fileEntryIndex - 1), lineNumber, ref reader, sharedData);
		}
	}
}
