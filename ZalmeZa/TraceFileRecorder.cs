/*
 * Records trace events into an archive file while tracing runs, and writes the archive's index
 * tables when the recorder is closed. The constructor writes a header area and opens a raw
 * "tracedata" area. Each PhysicalTracepoint.Write appends its packets to that area through
 * AppendEvent, and adds an EventRecord to an in-memory table. Every IndexScale events, each
 * TracepointGroup adds an entry to its page index. Close then writes the event table, source
 * files, tracepoint briefs, groups, page indices and string identifiers into separate colored
 * areas before completing the archive. SyncLock guards the event table, the data stream, the
 * briefs and the groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalmeZa.FileFormats.TraceFiles;
using ZalmeZa.Documents;
using MeldeTia.Collections;
using MeldeTia.Tools;
using System.IO;
using ZalmeZa.Debugging.Tracing;
using ZalmeZa.Debugging.Tracing.Annotations;
using System.ComponentModel;

/// <summary>
/// Owns the archive for one trace file. It also creates the TracepointGroup and PhysicalTracepoint
/// objects that feed events back into it.
/// </summary>
public class TraceFileRecorder : IDisposable, IStreamSession, TraceNavigator.ITraceSource, ITracepointSink
{
    protected readonly IDocumentResolver SymbolResolver;
    /// <summary>
    /// Archive that every area is written to. The constructor opens it for writing, and Close
    /// completes it.
    /// </summary>
    private readonly TypedArchive<ColorIndex> page_store;
    public readonly string Name;
    private readonly DateTime startTime;
    private Stream tracesDataStream;
    /// <summary>
    /// Holds the serialized TraceEventData of events that have extra info. It is created on the
    /// first such event and is null until then.
    /// </summary>
    private MemoryStream varTimesBuffer;
    private PrimitiveWriter varTimesWriter;
    public const int FormatVersion = 4;
    private readonly int pageSize;
    private long totalBytes;
    private DateTime lastEventTime;
    private readonly IDocumentLoader2 documentLoader;
    private readonly ITraceSink savedEventSerializer;
    private readonly ITracepointRenamer m_renamer;
    private TraceFileViewState viewState;
    private readonly IndexRange context;

    public int DataBlockCount { get { return allSources.Count; } }
    public DateTime StartTime { get { return startTime; } }
    public int IndexScale { get { return pageSize; } }

    ///<summary> Synchronized access to the internal tracepoint list. </summary>
    object TraceNavigator.ITraceSource.SyncRoot
    {
        get { return SyncLock; }
    }

    public bool HasData { get { return true; } }

    public long TotalBytes
    {
        get { return totalBytes; }
        private set { totalBytes = value; }
    }

    public DateTime LastEventTime
    {
        get { return lastEventTime; }
        private set { lastEventTime = value; }
    }

    public IAddressResolver Header { get { return documentLoader; } }

    /// <summary>
    /// Shared lock for the event table, the data stream, the briefs and the tracepoint groups.
    /// PhysicalTracepoint.Write takes it before calling AppendEvent, which takes it again; Monitor
    /// locks are reentrant, so the same thread can enter twice.
    /// </summary>
    protected readonly object SyncLock = new object();

    private CompactArray<EventRecord> allEvents = new CompactArray<EventRecord>(1024, 4, 3);
    private List<SourceFileRecord> allSources = new List<SourceFileRecord>();
    /// <summary>
    /// Maps a document path to its 1-based position in allSources, so a stored value i refers to
    /// allSources[i - 1].
    /// </summary>
    private Dictionary<DocumentPath, int> allSourceIndices = new Dictionary<DocumentPath, int>();
    private List<PhysicalTracepoint> allBriefs = new List<PhysicalTracepoint>();
    Dictionary<PersistentTracepointLocation, TracepointGroup> tracepoints = new Dictionary<PersistentTracepointLocation, TracepointGroup>();

    public TraceFileRecorder(string path, IDocumentResolver symbolResolver, IndexRange context, int defaultPageSize, ITraceSink savedEventSerializer, TraceDataViewState initialViewState, ITracepointRenamer renamer, IDocumentLoader2 documentLoader)
    {
        Name = path;
        SymbolResolver = symbolResolver;
        this.pageSize = defaultPageSize;
        this.savedEventSerializer = savedEventSerializer;
        this.documentLoader = documentLoader;
        m_renamer = renamer;
        page_store = new TypedArchive<ColorIndex>(path, "trace", BuildPhase.Writing, new byte[1]);
        pageSize = defaultPageSize;
        startTime = DateTime.Now;
        this.context = context;
        // The header holds, in order, the format version, the context start and end, the page size
        // and the start time as a UTC file time. Each value is written as its BitConverter bytes.
        using (var outstr = page_store.CreateArea(null, ColorIndex.Color1, ArchiveFormat.EntryType.Area, 0, ArchiveFormat.EntryFlags.None, null, null)) // write header
        {
            StreamHelper.WriteBytes(outstr, BitConverter.GetBytes(FormatVersion));
            StreamHelper.WriteBytes(outstr, BitConverter.GetBytes(context.StartIndex));
            StreamHelper.WriteBytes(outstr, BitConverter.GetBytes(context.EndIndex));
            StreamHelper.WriteBytes(outstr, BitConverter.GetBytes(defaultPageSize));
            StreamHelper.WriteBytes(outstr, BitConverter.GetBytes(StartTime.ToFileTimeUtc()));
        }
        // Raw event packets are appended to this area. Its Position is also used as the next
        // event's Offset.
        tracesDataStream = page_store.CreateArea("tracedata", ColorIndex.Color2, ArchiveFormat.EntryType.Area, 0, ArchiveFormat.EntryFlags.None, null, null);
        // This leading byte puts the first appended event's Offset past the start of the area;
        // HasOffset treats an Offset of 0 as no offset.
        tracesDataStream.WriteByte(0);
        this.savedEventSerializer = savedEventSerializer;
        // When a serializer is given, it receives this recorder, a factory that builds events by
        // index, and any parts of the initial view state. A null initialViewState passes nulls.
        if (savedEventSerializer != null)
        {
            savedEventSerializer.WriteTrace(this, createEvent, initialViewState?.DataViews, initialViewState?.SearchIndexes, initialViewState?.IndexedFieldTable, null);
        }
    }

    public int Count { get { lock (SyncLock) return allEvents.Length; } }

    public ITracepointRenamer TracepointRenamer2 { get { return m_renamer; } }

    public ISizedItem Resolve(EventFilterFactory filter, ITraceEvent first = null, ITraceEvent last = null)
    {
        return TraceNavigator.CreateNavigation(this, filter, first, last);
    }

    public TraceFileViewState SaveViewState(TraceViewingPreferences prefs, RecordedEventAnnotationCollection annotations = null)
    {
        // The view state is written only if one already exists, the serializer is read-only, or
        // preferences or annotations are passed. Otherwise nothing is written, and the result
        // stays null when no state was ever created.
        if (viewState != null || savedEventSerializer?.IsReadOnly == true || prefs != null || annotations != null)
        {
            if (viewState == null)
                viewState = new TraceFileViewState();
            if (prefs != null)
                viewState.Preferences = prefs;
            if (annotations != null)
                viewState.AdvancedEventAnnotationSets = new List<RecordedEventAnnotationCollection> { annotations };
            // The view state goes to the tail area of color Color10, the same area Close adds
            // after the contents.
            using (var s = OpenViewStream())
                TraceFileWriter.Save(s, viewState, savedEventSerializer);
        }

        return viewState;
    }

    public event Action<TraceFileRecorder> Changed;

    public TraceEventDescription GetEventDescription(int eventIndex, bool createMissing)
    {
        TraceEventDescription result = null;
        // Returns an existing description when there is one. If there is none and createMissing is
        // false, the result is null and no view state is created.
        if (viewState != null && viewState.EventDescriptionDictionary.TryGetValue(eventIndex, out result))
            return result;
        if (createMissing)
        {
            if (viewState == null)
                viewState = new TraceFileViewState();
            viewState.EventDescriptionDictionary[eventIndex] = result = new TraceEventDescription { EventIndex = eventIndex };
        }
        return result;
    }

    public TraceEventData GetEventState(int index)
    {
        lock (SyncLock)
        {
            // Returns a default value when the index is out of range, when the event was stored
            // without extra info (BriefLength 0), or when no extra info was ever buffered.
            if (!allEvents.TryGet(index, out var rec) || rec.BriefLength == 0 || varTimesBuffer == null)
                return default;
            var buf = varTimesBuffer.GetBuffer();
            // BriefLength stores the buffer position plus one, so zero can mean "none". Example:
            // info written at position 0 is stored as 1 and read back from offset 0. The reader
            // covers the rest of the buffer, and TraceEventData.Read decides how much of it to
            // consume.
            int offset = rec.BriefLength - 1;
            int size = (int)varTimesBuffer.Length - offset;
            var r = new ByteReader(buf, offset, size);
            return TraceEventData.Read(ref r);
        }
    }

    #region Trace data processing

    public byte[] ReadData(long position, int size)
    {
        lock (SyncLock)
        {
            if (tracesDataStream == null)
                return null;
            byte[] buf = new byte[size];
            try
            {
                // Seeks to the requested position for a random read. A short read throws instead
                // of returning a partly filled buffer.
                tracesDataStream.Position = position;
                if (tracesDataStream.Read(buf, 0, size) != size)
                    throw new Exception("Incomplete trace data");
                return buf;
            }
            finally
            {
                // Always moves the stream back to its end, even after a throw. AppendEvent takes
                // Position as the next event's Offset, so a read left mid-stream would make the
                // next write land there.
                tracesDataStream.Position = tracesDataStream.Length;
            }
        }
    }

    public EventRecord ReadEventRecord(int index, out long size)
    {
        lock (SyncLock)
        {
            if (tracesDataStream == null)
            {
                size = 0;
                return default;
            }
            size = 0;
            // The size is the gap to the next record's Offset. For the last record, it is the
            // current stream end minus the Offset. Example: offsets 10 and 40 give the first
            // record a size of 30. An invalid index returns a default record with size 0.
            if (allEvents.TryGet(index, out var rec))
            {
                if (index + 1 >= allEvents.Length)
                    size = tracesDataStream.Position - rec.Offset;
                else
                    size = allEvents[index + 1].Offset - rec.Offset;
            }
            return rec;
        }
    }

    public int AppendEvent(int eventId, IEnumerable<ByteReader> packets, int parentIndex, int threadIndex, TraceEventData extraInfo, out long dataAdded)
    {
        lock (SyncLock)
        {
            int briefOffset = 0;
            // Extra info is written to varTimesBuffer, not to the trace data stream. briefOffset
            // stays 0 when there is none.
            if (extraInfo.HasContent)
            {
                if (varTimesBuffer == null)
                {
                    varTimesBuffer = new MemoryStream();
                    varTimesWriter = new PrimitiveWriter(varTimesBuffer, false);
                }
                // Plus one so that 0 stays free to mean "no extra info". GetEventState subtracts
                // the one again.
                briefOffset = (int)varTimesBuffer.Position + 1;
                extraInfo.Write(varTimesWriter);
            }

            // The record's Offset is the stream position before the packets are copied, which
            // makes it the start of this event's data. TimestampMs holds whole milliseconds since
            // StartTime.
            int index = allEvents.Add(new EventRecord
            {
                Offset = tracesDataStream.Position,
                ParentIndex = parentIndex,
                NextIndex = -1,
                EventId = eventId,
                ThreadIndex = threadIndex,
                TimestampMs = (int)(DateTime.Now - StartTime).TotalMilliseconds,
                BriefLength = briefOffset,
            });

            // dataAdded is the total byte count copied from every packet.
            dataAdded = 0;
            foreach (var packet in packets)
                dataAdded += packet.CopyRemainingTo(tracesDataStream);

            // Links the parent record forward to this one. A negative parentIndex means there is
            // no earlier record to link.
            if (parentIndex >= 0)
                allEvents[parentIndex].NextIndex = index;
            return index;
        }
    }

    #endregion

    #region File management
    public void Close()
    {
        // Disposes the data stream first. After this, ReadData and ReadEventRecord return null and
        // a default record.
        DisposeHelper.Dispose(ref tracesDataStream);
        if (varTimesBuffer != null)
        {
            // The buffered extra info is stored compressed as the "briefs" area before its buffer
            // is released.
            page_store.WriteCompressed("briefs", ColorIndex.Color12, varTimesBuffer.ToArray(), ArchiveFormat.EntryType.Area);
            DisposeHelper.Dispose(ref varTimesWriter);
            DisposeHelper.Dispose(ref varTimesBuffer);
        }

        // The contents are written before the Color10 area is added and the archive is completed,
        // so they come before the tail area that OpenViewStream returns.
        WriteContents(page_store);
        page_store.AddArea(null, ColorIndex.Color10, ArchiveFormat.EntryType.Area, 0, ArchiveFormat.EntryFlags.None);
        page_store.CompleteArchive();
    }

    public event Action<TypedArchive<ColorIndex>> Saved;

    /// <summary>
    /// Writes each table to its own colored area. The event table goes to Color3, source files
    /// compressed to Color6, briefs to Color4 and groups to Color5. Page indices go to Color8,
    /// string identifiers to Color7, and the loader data to Color11. Subclasses can override this
    /// to write more, and Saved is raised at the end.
    /// </summary>
    protected virtual void WriteContents(TypedArchive<ColorIndex> store)
    {
        using (var eventTable = store.OpenArea(null, ColorIndex.Color3))
        {
            // Writes the event count, then each record. Records with extra info are four bytes
            // longer, as EventRecord.Write shows.
            var br = new BinaryWriter(eventTable);
            br.Write(allEvents.Length);
            foreach (var rec in allEvents)
                rec.Write(br);
        }

        using (var ms = new MemoryStream())
        {
            var w = new PrimitiveWriter(ms, false);
            w.WriteInt32(allSources.Count);
            foreach (var src in allSources)
                src.Write(w);

            store.WriteCompressed(null, ColorIndex.Color6, ms.ToArray(), ArchiveFormat.EntryType.Area);
        }

        // Briefs and groups register their strings in this identifier table while they are
        // written. Its payload is stored only after both are done.
        var identifiers = new ProviderAdapters.ByteSourceAdapter();
        var indexBuffer = new MemoryStream();
        var bw = new BinaryWriter(indexBuffer);

        using (var funcs = store.OpenArea(null, ColorIndex.Color4))
        {
            var s = new PrimitiveWriter(funcs, false);
            lock (SyncLock)
            {
                s.WriteInt32(allBriefs.Count);
                foreach (var brief in allBriefs)
                    brief.WriteTo(s, identifiers);
            }
        }

        using (var funcs = store.OpenArea(null, ColorIndex.Color5))
        {
            var s2 = new PrimitiveWriter(funcs, false);
            lock (SyncLock)
            {
                // Each group's page indices are written to one shared buffer, and each group
                // records its starting offset in it. This loop must run before the WriteTo loop,
                // because WriteTo writes that offset through WriteBase.
                int curr_offset = 0;
                foreach (var tp in tracepoints.Values)
                    tp.WriteIndices(bw, ref curr_offset);

                // Writes the group count, then each group, in the dictionary's enumeration order.
                s2.WriteInt32(tracepoints.Count);
                foreach (var kvp in tracepoints)
                    kvp.Value.WriteTo(s2, identifiers);
            }
        }

        // Flushes the BinaryWriter so that every index written above is in indexBuffer before it
        // is copied into the Color8 area.
        bw.Flush();
        using (var os = store.OpenArea(null, ColorIndex.Color8))
            StreamHelper.WriteBytes(os, indexBuffer.ToArray());

        // Written last among the tables, once every brief and group has added its identifiers.
        using (var os = store.OpenArea(null, ColorIndex.Color7))
            StreamHelper.WriteBytes(os, identifiers.GetPayload());

        // The Color11 area is written only when a document loader was supplied.
        if (documentLoader != null)
        {
            using (var os = store.OpenArea(null, ColorIndex.Color11))
            {
                var s2 = new PrimitiveWriter(os, false);
                documentLoader.Load(s2);
            }
        }

        Saved?.Invoke(store);
    }
    #endregion

    public SourceFileRecord GetOrAddDocument(DocumentPath path, string traceName = null)
    {
        SourceFileRecord result = null;
        // An invalid path returns null and adds nothing.
        if (path.IsValid)
            if (allSourceIndices.TryGetValue(path, out var i))
                result = allSources[i - 1];
            else//.. insert new document path
            {
                // A new record gets allSources.Count + 1 as its 1-based index. When there is no
                // resolver, or it returns null, a default DocumentEntry is used.
                allSources.Add(result = new SourceFileRecord(path,
                    SymbolResolver?.Resolve(path, traceName, true) ?? default(DocumentEntry),
                    allSources.Count + 1));
                // After Add, Count equals the new record's 1-based index. Example: the first
                // document is stored as 1 and found again at allSources[0].
                allSourceIndices[path] = allSources.Count;
            }
        return result;
    }

    protected Stream OpenViewStream()
    {
        return page_store.OpenTailArea(ColorIndex.Color10);
    }

    public void Dispose()
    {
        page_store.Dispose();
    }

    public SourceFileRecord GetBlock(int sourceIndex)
    {
        return allSources.TryGet(sourceIndex);
    }

    public ITracepointGroup[] Frames
    {
        // Returns a snapshot array taken under the lock, so later groups do not appear in it.
        get { lock (SyncLock) return tracepoints.Values.ToArray(); }
    }

    public bool IsComplete { get { return false; } }

    public IndexRange Context { get { return context; } }

    public IStoredPhysicalTracepoint GetTracepoint(int index)
    {
        // A brief's index is its position in allBriefs. An out-of-range index goes to TryGet.
        return allBriefs.TryGet(index);
    }

    public IEvaluationRegistry AddTracepoint(PersistentTracepointLocation location, string fn_name, TracepointTypeIcon type, IBindableViewModel metadata = null)
    {
        lock (SyncLock)
        {
            // The lambda builds a group only for a location not yet in the dictionary.
            return tracepoints.GetOrInsert(location, l => new TracepointGroup(this, l, fn_name, type, metadata));
        }
    }

    private IStoredPhysicalTracepoint createPhysicalTracepoint(TracepointGroup group, SourceLocation3 location, IQueueWriter details, IStyleApplier schema, Postprocessor[] postprocessors)
    {
        // The source document is found or added before the lock is taken, from the location's file
        // name alone.
        var source = GetOrAddDocument(new DocumentPath(location.FileName, null, default(bool?)), null);
        lock (SyncLock)
        {
            // The new brief's index is allBriefs.Count, taken inside the lock, so it matches the
            // position it gets when it is added just below.
            var tp = new PhysicalTracepoint(this, group, allBriefs.Count, schema, source, location.Line, postprocessors);
            group.Attach(tp);
            allBriefs.Add(tp);
            return tp;
        }
    }

    private ITraceEvent createEvent(int index)
    {
        return TraceNavigator.CreateEventAt(this, index);
    }

    /// <summary>
    /// Builds one group's page index: for each page boundary, the group's MaxSerial at that moment.
    /// The list is written to a shared buffer at close and can be looked up by page number.
    /// </summary>
    protected class IndexBuilder
    {
        private int pendingRepeats;
        private readonly int scale;
        private List<int> indices = new List<int>();
        /// <summary>
        /// Stays -1 until WriteIndices assigns this builder's offset in the shared index buffer.
        /// </summary>
        private int baseOffset = -1;

        public IndexBuilder(int scale)
        {
            this.scale = scale;
        }

        public void WriteBase(PrimitiveWriter writer, IStringTableWriter identifiers)
        {
            writer.WriteInt32(baseOffset);
        }

        /// <summary>
        /// Negative serials (no hits yet) are skipped. A value equal to the last one is not added
        /// at once; it is counted in pendingRepeats and added only when a different value arrives.
        /// Example: adding 5, 5, 5, 8 gives [5] with 2 pending, then [5, 5, 5, 8]. A trailing run
        /// of repeats stays pending.
        /// </summary>
        public void AddIndex(int page_num, int minSerial, int maxSerial)
        {
            if (maxSerial < 0)
                return;
            if (indices.Count > 0 && indices.Last() == maxSerial)
            {
                pendingRepeats++;
                return;
            }
            if (pendingRepeats > 0)
            {
                int last = indices.Last();
                for (int i = 0; i < pendingRepeats; i++)
                    indices.Add(last);
                pendingRepeats = 0;
            }
            indices.Add(maxSerial);
        }

        /// <summary>
        /// Records where this builder's entries start in the shared buffer, writes them, and
        /// advances the running offset by their count.
        /// </summary>
        public void WriteIndices(BinaryWriter bw, ref int curr_offset)
        {
            baseOffset = curr_offset;
            foreach (var i in indices)
                bw.Write(i);
            curr_offset += indices.Count;
        }

        /// <summary>
        /// Returns -1 when there are no hits or no scale. Pages before the first hit's page give
        /// minSerial, and pages at or past maxSerial give maxSerial. Otherwise it reads the entry
        /// at page_num minus searchStart, clamped to the last entry. Example: with a scale of 100
        /// and minSerial 250, searchStart is 3. Page 2 gives 250, and with maxSerial 900, page 5
        /// reads indices[2].
        /// </summary>
        public int LookupIndex(int page_num, int minSerial, int maxSerial)
        {
            if (minSerial < 0 || scale <= 0)
                return -1;
            int searchStart = TraceNavigator.CeilingDivide(minSerial, scale);
            if (page_num < searchStart)
                return minSerial;
            if (page_num * scale >= maxSerial || indices.Count == 0)
                return maxSerial;
            int nx_ind = page_num - searchStart;
            if (nx_ind >= indices.Count)
                nx_ind = indices.Count - 1;
            return indices[nx_ind];
        }
    }

    /// <summary>
    /// A logical tracepoint identified by its persistent location. It gathers its physical
    /// tracepoints, tracks its first and last event index and its hit count, and keeps a page index
    /// that lets navigation estimate where its events lie.
    /// </summary>
    public class TracepointGroup : NotifyPropertyChangedImpl, ITracepointGroup, INotifyPropertyChanged, IEvaluationRegistry, TraceNavigator.ITracepointBounds
    {
        private int m_eventCount;
        private readonly TraceFileRecorder owningTraceFile;
        private readonly IndexBuilder perThreadStorage;
        private object tag;
        private IQueueWriter details;
        private readonly string methodName;
        private readonly PersistentTracepointLocation id;
        private readonly TracepointTypeIcon icon;
        private readonly IFrameInfo origin;
        private ILiveTracepoint liveTracepoint;
        private bool shouldHideEvents;

        //.. statistical fields.
        public int MinSerial { get { return m_firstEvent; } private set { m_firstEvent = value; } }
        public int MaxSerial { get { return m_lastEvent; } private set { m_lastEvent = value; } }
        public int EventCount
        {
            get { return m_eventCount; }
            private set { m_eventCount = value; }
        }
        public object Tag { get { return tag; } set { tag = value; } }
        private int m_firstEvent = -1, m_lastEvent = -1;
        List<PhysicalTracepoint> calls = new List<PhysicalTracepoint>();

        public TracepointGroup(TraceFileRecorder owningTraceFile, PersistentTracepointLocation location, string fn_name, TracepointTypeIcon type, IBindableViewModel metadata)
        {
            this.owningTraceFile = owningTraceFile;
            this.id = location;
            this.methodName = fn_name;
            this.icon = type;
            this.origin = metadata;
            if (metadata != null)
                metadata.Bind(this);
            perThreadStorage = new IndexBuilder(owningTraceFile.IndexScale);
        }

        /// <summary>
        /// Called for every hit of each of the group's physical tracepoints. MinSerial is set on
        /// the first hit only, and MaxSerial always follows the newest index.
        /// </summary>
        internal void RegisterHit(int new_end_index, long data_collected)
        {
            MaxSerial = new_end_index;
            if (MinSerial < 0)
                MinSerial = new_end_index;
            EventCount++;
        }

        public long DataCollected
        {
            get
            {
                lock (calls)
                    return calls.Sum(c => c.DataCollected);
            }
        }

        public IQueueWriter Details
        {
            get { return details; }
            protected set { details = value; }
        }

        public string Name { get { return methodName; } }

        public PersistentTracepointLocation Location
        {
            get { return id; }
        }

        public IEnumerable<IStoredPhysicalTracepoint> Tracepoints
        {
            get
            {
                lock (calls)
                    return calls.ToArray();
            }
        }

        public IStreamSession Origin { get { return owningTraceFile; } }

        public TracepointTypeIcon Icon2 { get { return icon; } }

        public IFrameInfo Owner { get { return origin; } }

        public ILiveTracepoint LiveTracepoint
        {
            get { return liveTracepoint; }
            private set { liveTracepoint = value; }
        }

        public void BindLiveTracepoint(ILiveTracepoint sig)
        {
            LiveTracepoint = sig;
        }

        public void Attach(PhysicalTracepoint fe)
        {
            lock (calls)
                calls.Add(fe);
        }

        public bool ShouldHideEvents
        {
            get
            {
                return shouldHideEvents;
            }
            set
            {
                shouldHideEvents = value;
                OnPropertyChanged("ShouldHideEvents");
            }
        }

        #region Serialization
        /// <summary>
        /// The flag bits say whether condition details and owner source information follow. A
        /// reader uses them to know which optional blocks are present.
        /// </summary>
        public void WriteTo(PrimitiveWriter bw, ProviderAdapters.ByteSourceAdapter known_pages)
        {
            TracepointFlags flags = TracepointFlags.None;
            if (Details != null)
                flags |= TracepointFlags.HasConditions;
            if (Owner != null)
                flags |= TracepointFlags.HasSourceLocation;
            bw.WriteInt32((int)flags);

            var location = Location;
            location.Serialize(bw, known_pages);
            bw.WriteInt32(known_pages.GetIdentifier(this.Name));
            bw.WriteByte((byte)this.Icon2);
            bw.WriteInt32(MinSerial);
            bw.WriteInt32(MaxSerial);
            bw.WriteInt32(EventCount);
            if ((flags & TracepointFlags.HasConditions) != 0)
                Details.Enqueue(bw, known_pages);

            if ((flags & TracepointFlags.HasSourceLocation) != 0)
            {
                var s = Owner.Location;
                bw.WriteVarString(s.File.FullPath);
                bw.WriteInt32(s.ZeroBasedLine);
                bw.WriteVarString(Owner.Module ?? Owner.Caption);
                bw.WriteVarString(Owner.Name);
                bw.WriteVarString(Owner.Path);
            }
            // Writes the group's offset into the shared page-index buffer, then each attached
            // brief's EventIndex.
            perThreadStorage.WriteBase(bw, known_pages);
            lock (calls)
            {
                bw.WriteInt32(calls.Count);
                foreach (var call in calls)
                    bw.WriteInt32(call.EventIndex);
            }
        }

        /// <summary>
        /// Called by PhysicalTracepoint.Write on every group each time a page boundary is reached.
        /// </summary>
        public void UpdateIndex(int page_num)
        {
            perThreadStorage.AddIndex(page_num, MinSerial, MaxSerial);
        }

        public int EstimateSerial(int page_num)
        {
            return perThreadStorage.LookupIndex(page_num, MinSerial, MaxSerial);
        }

        public void WriteIndices(BinaryWriter bw, ref int curr_offset)
        {
            perThreadStorage.WriteIndices(bw, ref curr_offset);
        }
        #endregion

        public IStoredPhysicalTracepoint CreatePhysicalTracepoint(SourceLocation3 location, IQueueWriter details, IStyleApplier schema, Postprocessor[] postprocessors)
        {
            // Every physical tracepoint that is created replaces the group's Details, so the last
            // one's details are the ones serialized.
            Details = details;
            return owningTraceFile.createPhysicalTracepoint(this, location, details, schema, postprocessors);
        }
    }

    /// <summary>
    /// One concrete code location of a group, with its own hit range, count and byte total. Its
    /// Write appends an event to the owning recorder.
    /// </summary>
    public class PhysicalTracepoint : TraceEventSource, IStoredPhysicalTracepoint, IBufferWriter
    {
        private readonly TraceFileRecorder mtraceFile;
        private readonly TracepointGroup xTracepointInfo;

        public ITracepointGroup LogicalTracepoint { get { return xTracepointInfo; } }

        public SourceLocation3 SourceLocation
        {
            get { return new SourceLocation3(sourceFile?.SourcePath.FullPath, sourceIndex); }
        }

        int firstTraceEventRecord = -1, lastTraceEventRecord = -1;

        public PhysicalTracepoint(TraceFileRecorder owner, TracepointGroup group, int index, IStyleApplier schema, SourceFileRecord source, int line, Postprocessor[] postprocessors)
            : base(index, schema, source, line)
        {
            mtraceFile = owner;
            xTracepointInfo = group;
            Postprocessors = postprocessors;
        }

        public int FirstHitIndex
        {
            get { return firstTraceEventRecord; }
            private set { firstTraceEventRecord = value; }
        }
        public int LastHitIndex
        {
            get { return lastTraceEventRecord; }
            private set { lastTraceEventRecord = value; }
        }

        /// <summary>
        /// Returns the base class field flags, which is the same value Write passes to AppendEvent
        /// as the event id.
        /// </summary>
        public int EventIndex { get { return flags; } }

        public void WriteTo(PrimitiveWriter bw, IStringTableWriter macros)
        {
            // Source indices are 1-based, so 0 is written when there is no source file.
            bw.WriteInt32(sourceFile?.Index ?? 0);
            bw.WriteInt32(sourceIndex);
            var tp = Schema;
            // A brief without a schema is written as a single 0 byte in place of its style data.
            if (tp != null)
                tp.ApplyStyle(bw, macros);
            else
                bw.WriteByte(0);
            bw.WriteInt32(FirstHitIndex);
            bw.WriteInt32(LastHitIndex);
            bw.WriteInt32(EventCount);
            bw.WriteInt64(DataCollected);
            bw.WriteInt32(Postprocessors?.Length ?? 0);
            foreach (var p in Postprocessors.EnsureNotNull())
                p.Serialize(bw, macros);
        }

        public int Write(ByteReader[] packed_events, TraceEventData extra_info = default)
        {
            lock (mtraceFile.SyncLock)
            {
                // The parent index passed is the group's current MaxSerial, which is the group's
                // previous event or -1 on its first hit. Each new event is therefore chained to
                // the earlier event of the same group.
                int index = mtraceFile.AppendEvent(flags, packed_events, xTracepointInfo.MaxSerial, LogicalTracepoint.EventCount, extra_info, out var data_added);
                collectLogInformation(index, data_added);
                // When a nonzero index is a multiple of IndexScale, every group records its state
                // for that page. Example: with a scale of 1024, event 2048 updates page 2.
                if (index != 0 && mtraceFile.IndexScale > 0)
                    if ((index % mtraceFile.IndexScale) == 0)
                    {
                        var page_num = index / mtraceFile.IndexScale;
                        foreach (var sig in mtraceFile.tracepoints.Values)
                            sig.UpdateIndex(page_num);
                    }
                return index;
            }
        }

        /// <summary>
        /// Updates this brief's hit range, count and bytes, then the recorder's byte total and last
        /// event time, and finally the group's statistics.
        /// </summary>
        private void collectLogInformation(int new_end_index, long pkt)
        {
            LastHitIndex = new_end_index;
            if (FirstHitIndex < 0)
                FirstHitIndex = new_end_index;
            EventCount++;
            DataCollected += pkt;
            mtraceFile.TotalBytes += pkt;
            mtraceFile.LastEventTime = DateTime.Now;
            xTracepointInfo.RegisterHit(new_end_index, pkt);
        }
    }

    public enum TracepointFlags
    {
        None = 0,
        HasConditions = 1,
        HasSourceLocation = 2,
    }
}

/// <summary>
/// One fixed-layout entry of the event table. Offset points into the trace data area, and NextIndex
/// and ParentIndex link events by index.
/// </summary>
public struct EventRecord
{
    public long Offset;
    public int EventId;
    public int TimestampMs;
    public int NextIndex;
    public int ParentIndex;
    public int ThreadIndex;
    public int BriefLength;
    public const int RecordSize = 32;

    public void Write(BinaryWriter bw)
    {
        // The top bit of Offset is set to mark records that carry a BriefLength. Offsets are
        // stream positions, so they stay below that bit. Example: Offset 100 with BriefLength 5 is
        // written as 100 with the top bit set, followed by 5.
        long marked_ts = Offset;
        if (BriefLength > 0)
            marked_ts |= long.MinValue;

        bw.Write(marked_ts);

        bw.Write(EventId);
        bw.Write(TimestampMs);
        bw.Write(NextIndex);
        bw.Write(ParentIndex);
        bw.Write(ThreadIndex);
        // The base record is 8 + 5 × 4 = 28 bytes. Marked records add a 4-byte BriefLength.
        if ((marked_ts & long.MinValue) != 0)
            bw.Write(BriefLength);
    }

    public void Read(ref BinaryCursor br, int version)
    {
        Offset = br.ReadInt64();
        EventId = br.ReadInt32();
        TimestampMs = br.ReadInt32();
        NextIndex = br.ReadInt32();
        ParentIndex = br.ReadInt32();
        ThreadIndex = br.ReadInt32();
        // The marker bit is read only for version 4 and later. Older records are read as 28 bytes,
        // with Offset unchanged.
        if (version >= 4)
        {
            bool hasExt = (Offset & long.MinValue) != 0;
            // Clears the marker bit so that Offset is a plain position again.
            Offset &= long.MaxValue;
            if (hasExt)
                BriefLength = br.ReadInt32();
        }
    }

    /// <summary>
    /// An Offset of 0 means no data position.
    /// </summary>
    public bool HasOffset { get { return Offset != 0; } }
}
