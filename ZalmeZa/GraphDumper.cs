/*
 * Records watched debugger values over time, saves and reloads those histories in a binary replay
 * format, and builds the graph watch objects that show them. ReplaySession keeps one
 * ReplayVariable per expression name, created on first subscription. Each variable appends
 * timestamped samples and serialized values, then reports changes to its VariableSeries through
 * the session throttle, whose callback is FlushAll. WatchValueFactory picks a watch kind for a
 * debugger node: StaticArrayWatch plots a node's children by index, and HistoricalScalarWatch
 * subscribes to a session variable and feeds it values. Replay data is read lazily: the session
 * reads only the header index, and each variable seeks to its own block when it is created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Collections;
using MeldeTia.Tools;

/// <summary>
/// Owns the replay stream, the per-name variables and the active clock used to timestamp samples.
/// </summary>
public class ReplaySession : IDisposable
{
    private TaskDispatcher m_Dispatcher;
    private readonly IEditableValue<ZalmeZa.Debugging.DebuggerGraphPreferences> m_GraphPreferences;
    private readonly IEditableValue<ZalmeZa.Debugging.LiveWatchPreferences> m_LiveWatchPreferences;
    /// <summary>
    /// Start of the current suspension, or null when not suspended; m_SuspendedTime holds the sum
    /// of finished suspensions, and GetActiveElapsed subtracts both.
    /// </summary>
    private DateTime? m_SuspendedSince;
    private TimeSpan m_SuspendedTime;
    private readonly Throttle m_UpdateThrottle;
    /// <summary>
    /// m_SuspendRequested is what the caller asked for; m_Suspended is the effective state after
    /// the preference check in UpdateSuspension.
    /// </summary>
    private bool m_SuspendRequested;
    private bool m_Suspended;
    private Stream m_ReplayStream;
    /// <summary>
    /// Stream position just after the header index; every SavedVariableInfo.Offset is relative to
    /// it.
    /// </summary>
    private long m_DataStart;
    /// <summary>
    /// Written first in every saved file; readers reject any other value.
    /// </summary>
    const int dataVersion = 1;

    /// <summary>
    /// Lists the expression names in a replay header without loading the data. Returns an empty
    /// array for a null stream, a version mismatch or any read error, and leaves the stream
    /// wherever reading stopped.
    /// </summary>
    public static string[] ReadExpressionNames(Stream stream)
    {
        if (stream == null)
            return new string[0];
        try
        {
            var reader = new BinaryStreamReader(stream, false);
            if (reader.ReadInt32() != dataVersion)
                return new string[0];
            int count = reader.ReadInt32();
            string[] names = new string[count];
            for (int i = 0; i < count; i++)
                names[i] = SavedVariableInfo.Read(reader).Name;
            return names;
        }
        catch
        {
            return new string[0];
        }
    }

    /// <summary>
    /// One variable per expression name, filled lazily by SubscribeToVariable; Save writes exactly
    /// these.
    /// </summary>
    readonly Dictionary<string, ReplayVariable> m_Variables = new Dictionary<string, ReplayVariable>();
    /// <summary>
    /// Session clock origin; sample timestamps are measured from here, minus suspended time.
    /// </summary>
    readonly DateTime m_StartTime = DateTime.UtcNow;
    /// <summary>
    /// Index of the loaded replay file by name; empty when there is no stream or the header could
    /// not be read.
    /// </summary>
    readonly Dictionary<string, SavedVariableInfo> m_SavedVariables = new Dictionary<string, SavedVariableInfo>();

    public ReplaySession(TaskDispatcher dispatcher, IEditableValue<ZalmeZa.Debugging.DebuggerGraphPreferences> graphPreferences, IEditableValue<ZalmeZa.Debugging.LiveWatchPreferences> liveWatchPreferences, Stream replayStream)
    {
        m_Dispatcher = dispatcher;
        m_GraphPreferences = graphPreferences;
        m_LiveWatchPreferences = liveWatchPreferences;
        m_ReplayStream = replayStream;
        // The throttle is built with FlushAll as its callback, which is how variable changes reach
        // series listeners. The initial interval is used as given, while later changes are clamped
        // in OnGraphPreferencesChanged.
        m_UpdateThrottle = new Throttle(dispatcher, graphPreferences.Value.GraphUpdateInterval, 1, FlushAll);
        m_GraphPreferences.ValueChanged += OnGraphPreferencesChanged;
        m_LiveWatchPreferences.ValueChanged += OnLiveWatchPreferencesChanged;
        // Only the header is read here: version, entry count and one SavedVariableInfo per
        // variable. A version mismatch or read error is caught, leaving the session with whatever
        // entries were read before it.
        if (m_ReplayStream != null)
        {
            try
            {
                var reader = new BinaryStreamReader(m_ReplayStream, false);
                if (reader.ReadInt32() != dataVersion)
                    throw new Exception("Mismatching format version");
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    var info = SavedVariableInfo.Read(reader);
                    m_SavedVariables[info.Name] = info;
                }
                // Recorded only after the whole index is read, because the data blocks follow it
                // immediately.
                m_DataStart = m_ReplayStream.Position;
            }
            catch (Exception)
            {
            }
        }
    }

    void OnLiveWatchPreferencesChanged(IObservableValue<ZalmeZa.Debugging.LiveWatchPreferences> sender, ValueChangedEventArgs<ZalmeZa.Debugging.LiveWatchPreferences> e)
    {
        UpdateSuspension();
    }

    void OnGraphPreferencesChanged(IObservableValue<ZalmeZa.Debugging.DebuggerGraphPreferences> sender, ValueChangedEventArgs<ZalmeZa.Debugging.DebuggerGraphPreferences> e)
    {
        // Floor of 100 on preference changes: a new interval of 20 becomes 100, and 250 stays 250.
        m_UpdateThrottle.Index = Math.Max(100, e.Value.GraphUpdateInterval);
    }

    void FlushAll()
    {
        foreach (var variable in m_Variables.Values)
            variable.Flush();
    }

    /// <summary>
    /// Gets or creates the variable for name, returns its series through the out parameter and
    /// hands back a new subscription. Several watches on the same name share one variable and one
    /// history.
    /// </summary>
    public IEventSubscription SubscribeToVariable(string name, out IRowSource series)
    {
        var variable = m_Variables.GetOrInsert(name, CreateVariable);
        series = variable.Series;
        return variable.Subscribe();
    }

    /// <summary>
    /// Unhooks both preference events and releases each variable's downsampler; the variables
    /// themselves stay in the dictionary.
    /// </summary>
    public void Dispose()
    {
        DisposeHelper.Dispose(ref m_ReplayStream);
        m_GraphPreferences.ValueChanged -= OnGraphPreferencesChanged;
        m_LiveWatchPreferences.ValueChanged -= OnLiveWatchPreferencesChanged;
        foreach (var variable in m_Variables.Values)
            variable.Dispose();
    }

    /// <summary>
    /// Suspension takes effect only while the live-watch preference SuspendDuringBreakpoints is on.
    /// The request is stored so that a later preference change can apply it or lift it.
    /// </summary>
    public void SetSuspended(bool suspended)
    {
        m_SuspendRequested = suspended;
        UpdateSuspension();
    }

    private void UpdateSuspension()
    {
        bool suspended = m_SuspendRequested && m_LiveWatchPreferences.Value.SuspendDuringBreakpoints;
        SetSuspendedState(suspended);
    }

    /// <summary>
    /// Moves between running and suspended, opening or closing a suspension interval. A call with
    /// the current state returns early, so an open interval is never restarted.
    /// </summary>
    void SetSuspendedState(bool suspended)
    {
        if (suspended == m_Suspended)
            return;
        m_Suspended = suspended;
        if (m_Suspended)
        {
            if (!m_SuspendedSince.HasValue)
                m_SuspendedSince = DateTime.UtcNow;
        }
        else
        {
            if (m_SuspendedSince.HasValue)
            {
                // Example: suspended at 10.0 s and resumed at 12.5 s adds 2.5 s to the total.
                m_SuspendedTime += DateTime.UtcNow - m_SuspendedSince.Value;
                m_SuspendedSince = null;
            }
        }
    }

    /// <summary>
    /// Wall time since session start minus all suspended time, including a suspension still in
    /// progress. Example: started 20 s ago, with 3 s of finished suspensions and suspended for the
    /// last 4 s, gives 13 s, so this clock stands still while suspended.
    /// </summary>
    public TimeSpan GetActiveElapsed()
    {
        var now = DateTime.UtcNow;
        var elapsed = now - m_StartTime;
        if (m_SuspendedSince.HasValue)
        {
            var currentSuspension = now - m_SuspendedSince.Value;
            return elapsed - (m_SuspendedTime + currentSuspension);
        }
        return elapsed - m_SuspendedTime;
    }

    /// <summary>
    /// True once any variable exists, even if it holds no samples.
    /// </summary>
    public bool HasData => m_Variables.Count > 0;

    /// <summary>
    /// Writes the replay format: version, variable count, an index of name/offset/length entries,
    /// then each variable's block in the same order. Offsets are running sums of GetSerializedSize,
    /// so blocks of 100 and 60 bytes get offsets 0 and 100, relative to the end of the index. The
    /// stream must support Position.
    /// </summary>
    public void Save(Stream stream)
    {
        if (stream == null)
            return;
        var variables = m_Variables.Values.ToArray();
        var writer = new PrimitiveWriter(stream, false);
        writer.WriteInt32(dataVersion);
        writer.WriteInt32(variables.Length);
        var infos = new SavedVariableInfo[variables.Length];
        long offset = 0;
        for (int i = 0; i < variables.Length; i++)
        {
            infos[i] = new SavedVariableInfo(variables[i].Name, offset, variables[i].GetSerializedSize());
            infos[i].Write(writer);
            offset += infos[i].Length;
        }
        // Each block is measured after it is written. If its length differs from the index entry,
        // for example because samples were added between the two passes, this throws, since the
        // index would point to the wrong bytes.
        for (int i = 0; i < variables.Length; i++)
        {
            long start = stream.Position;
            variables[i].WriteTo(writer);
            long written = stream.Position - start;
            if (written != infos[i].Length)
                throw new InvalidOperationException($"Data length mismatch for variable '{variables[i].Name}': expected {infos[i].Length}, got {written}");
        }
    }

    /// <summary>
    /// Returns a node for a saved expression, matched by its user-facing text, or null when the
    /// loaded file has no such name. The node is IDisplayable, so WatchValueFactory graphs it as a
    /// historical scalar and subscribes under the saved name, which loads the stored block.
    /// </summary>
    public IDebugNode CreateReplayExpression(ZalmeZa.Debugging.WatchExpressionRequest request)
    {
        SavedVariableInfo info = default;
        if (m_SavedVariables?.TryGetValue(request.UserFriendlyExpression, out info) == true)
            return new ReplayWatchExpression(request, info);
        return null;
    }

    ReplayVariable CreateVariable(string name)
    {
        return new ReplayVariable(this, name);
    }

    /// <summary>
    /// Index entry for one variable: Offset is relative to m_DataStart and Length is the whole
    /// block size. Both are written as unsigned variable-length integers and read back as LEB128.
    /// </summary>
    private struct SavedVariableInfo
    {
        public readonly string Name;
        public readonly long Offset;
        public readonly long Length;

        public SavedVariableInfo(string name, long offset, long length)
        {
            Name = name;
            Offset = offset;
            Length = length;
        }

        public void Write(PrimitiveWriter writer)
        {
            writer.WriteVarString(Name);
            writer.WriteVarint(Offset, false);
            writer.WriteVarint(Length, false);
        }

        public static SavedVariableInfo Read(BinaryStreamReader reader)
        {
            string name = reader.ReadLeb128PrefixedString();
            long offset = (long)reader.ReadULeb128();
            long length = (long)reader.ReadULeb128();
            return new SavedVariableInfo(name, offset, length);
        }
    }

    /// <summary>
    /// Debug node standing for a saved expression, built on ExpressionErrorResult with the text
    /// "replay"; its Title supplies the variable name to subscribe to.
    /// </summary>
    private class ReplayWatchExpression : ExpressionErrorResult, IDisplayable
    {
        public readonly SavedVariableInfo Saved;
        readonly ZalmeZa.Debugging.WatchExpressionRequest m_WatchRequest;

        public ReplayWatchExpression(ZalmeZa.Debugging.WatchExpressionRequest request, SavedVariableInfo saved)
            : base(request.UserFriendlyExpression, "replay", null, TraceEventFlags.None)
        {
            m_WatchRequest = request;
            Saved = saved;
        }

        public ZalmeZa.Debugging.WatchExpressionRequest Request => m_WatchRequest;
        public string Title => Saved.Name;
    }

    /// <summary>
    /// One sample: Value is the scaled-millisecond timestamp, and Offset is the byte position in
    /// the variable's data buffer where its serialized ScalarValue starts. RecordSize is 8 bytes
    /// for the double plus 4 for the uint.
    /// </summary>
    private struct Sample
    {
        public double Value;
        public uint Offset;
        public const int RecordSize = 12;

        public Sample(double value, uint offset)
        {
            Value = value;
            Offset = offset;
        }

        public void Write(PrimitiveWriter writer)
        {
            writer.WriteDouble(Value);
            writer.WriteUInt32(Offset);
        }

        public static Sample Read(BinaryStreamReader reader)
        {
            double value = reader.ReadDouble();
            uint offset = reader.ReadUInt32();
            return new Sample(value, offset);
        }
    }

    /// <summary>
    /// History of one expression: fixed-size samples in m_Samples, with variable-length serialized
    /// values stored back to back in m_Data. m_Data also serves as the lock for all of this state,
    /// including the subscription set.
    /// </summary>
    private class ReplayVariable : IDisposable
    {
        readonly ReplaySession m_Session;
        public readonly string Name;
        public readonly VariableSeries Series;
        private int m_SampleCount;
        private ScalarValue m_LastValue;
        /// <summary>
        /// True once the newest sample repeats the value before it; the next equal value then moves
        /// that sample's timestamp instead of adding a sample.
        /// </summary>
        private bool m_LastValueRepeated;

        public int SampleCount
        {
            get { return m_SampleCount; }
            private set { m_SampleCount = value; }
        }

        readonly CompactArray<byte> m_Data = new CompactArray<byte>(1024, 4, 3);
        readonly CompactArray<Sample> m_Samples = new CompactArray<Sample>(1024, 4, 3);
        DoubleRangeBounds m_Bounds = new DoubleRangeBounds(double.NaN, double.NaN, double.NaN, double.NaN);
        /// <summary>
        /// Lowest sample index changed since the last Flush, or -1 when nothing is pending.
        /// </summary>
        int m_FirstChangedSample = -1;
        readonly HashSet<SeriesSubscription> m_Subscriptions = new HashSet<SeriesSubscription>();

        /// <summary>
        /// Loads a saved block when the session has a stream and an index entry with this name.
        /// Block layout: four bounds doubles (32 bytes), an Int32 sample count (4 bytes), the
        /// samples at 12 bytes each, then the value bytes.
        /// </summary>
        public ReplayVariable(ReplaySession session, string name)
        {
            m_Session = session;
            Name = name;
            Series = new VariableSeries(this);
            SavedVariableInfo info;
            if (m_Session.m_ReplayStream != null && m_Session.m_SavedVariables.TryGetValue(name, out info))
            {
                try
                {
                    // Locking the shared stream keeps one variable's seek and reads from
                    // interleaving with another's.
                    lock (m_Session.m_ReplayStream)
                    {
                        m_Session.m_ReplayStream.Position = m_Session.m_DataStart + info.Offset;
                        var reader = new BinaryStreamReader(m_Session.m_ReplayStream, false);
                        double minX = reader.ReadDouble();
                        double maxX = reader.ReadDouble();
                        double minY = reader.ReadDouble();
                        double maxY = reader.ReadDouble();
                        m_Bounds = new DoubleRangeBounds(minX, maxX, minY, maxY);
                        int count = reader.ReadInt32();
                        for (int i = 0; i < count; i++)
                            m_Samples.Add(Sample.Read(reader));
                        // The value byte count is whatever remains of the block. Example: Length
                        // 92 with 3 samples gives 92 - 32 - 4 - 36 = 20 bytes.
                        int dataLength = (int)(info.Length - 32 - 4 - count * (long)Sample.RecordSize);
                        if (dataLength > 0)
                            m_Data.AddRange(reader.ReadBytes(dataLength));
                        SampleCount = m_Samples.Length;
                        // Marks the whole loaded history as changed, so the first Flush reports it
                        // from index 0.
                        m_FirstChangedSample = 0;
                    }
                }
                catch (Exception)
                {
                    // A failed or partial read leaves the variable empty rather than half-loaded.
                    m_Samples.ClearPreservingInternalBuffer();
                    m_Data.ClearPreservingInternalBuffer();
                    SampleCount = 0;
                    m_Bounds = new DoubleRangeBounds(double.NaN, double.NaN, double.NaN, double.NaN);
                }
            }
        }

        public IEventSubscription Subscribe()
        {
            return new SeriesSubscription(this);
        }

        /// <summary>
        /// Takes and resets the pending change index under the lock, then raises RowChanged outside
        /// the lock with that index and the first changed sample's timestamp, so handlers run
        /// without holding m_Data.
        /// </summary>
        public void Flush()
        {
            double? firstValue = null;
            int firstChanged;
            lock (m_Data)
            {
                firstChanged = m_FirstChangedSample;
                if (firstChanged == -1)
                    return;
                m_FirstChangedSample = -1;
                Sample sample;
                if (m_Samples.TryGet(firstChanged, out sample))
                    firstValue = sample.Value;
            }
            Series.RaiseUpdated(firstValue, firstChanged);
        }

        public DoubleRangeBounds GetBounds()
        {
            lock (m_Data)
            {
                return m_Bounds;
            }
        }

        public override string ToString()
        {
            return Name;
        }

        public void Dispose()
        {
            Series.ReleaseDownsampler();
        }

        /// <summary>
        /// Must match what WriteTo produces: 36 header bytes, 12 bytes per sample, plus the value
        /// bytes; Save uses it for offsets. Example: 3 samples and 20 value bytes give 92.
        /// </summary>
        public long GetSerializedSize()
        {
            lock (m_Data)
            {
                return 36 + m_Samples.Length * (long)Sample.RecordSize + m_Data.Length;
            }
        }

        public void WriteTo(PrimitiveWriter writer)
        {
            lock (m_Data)
            {
                writer.WriteDouble(m_Bounds.XRange.Min);
                writer.WriteDouble(m_Bounds.XRange.Max);
                writer.WriteDouble(m_Bounds.YRange.Min);
                writer.WriteDouble(m_Bounds.YRange.Max);
                writer.WriteInt32(m_Samples.Length);
                for (int i = 0; i < m_Samples.Length; i++)
                    m_Samples[i].Write(writer);
                // Only the used length of the underlying buffer is written, so spare capacity is
                // never saved.
                writer.WriteBytes(m_Data.GetUnderlyingBuffer(), 0, m_Data.Length);
            }
        }

        /// <summary>
        /// Drops the whole history; an empty variable returns early without signalling. Setting the
        /// change index to 0 makes the next Flush tell listeners to redraw from the start.
        /// </summary>
        void ClearData()
        {
            lock (m_Data)
            {
                if (m_Samples.Length == 0)
                    return;
                m_Samples.ClearPreservingInternalBuffer();
                m_LastValue = null;
                m_LastValueRepeated = false;
                m_Data.ClearPreservingInternalBuffer();
                m_Bounds = new DoubleRangeBounds(double.NaN, double.NaN, double.NaN, double.NaN);
                SampleCount = 0;
                m_FirstChangedSample = 0;
            }
            m_Session.m_UpdateThrottle.Toggle(false);
        }

        /// <summary>
        /// Appends a value at the current active time. Timestamps never go backwards: a time
        /// earlier than the last sample is raised to it. A run of equal values keeps only two
        /// samples, at its first and its latest time; for example, 5 at t=1,2,3,4 stores samples at
        /// 1 and 4. With onlyIfNotEmpty set, an empty history is left untouched.
        /// </summary>
        private void AddValue(ScalarValue value, bool onlyIfNotEmpty)
        {
            if (value == null)
                return;
            // Computed before taking the lock; for example, 2.5 s of active time becomes
            // 2,500,000.
            double timestamp = WatchValueFactory.HistoricalScalarTimeline.ToScaledMilliseconds(m_Session.GetActiveElapsed());
            double numericValue = value.GetDoubleValue();
            lock (m_Data)
            {
                if (onlyIfNotEmpty && m_Samples.Length == 0)
                    return;
                if (m_Samples.Length > 0 && timestamp < m_Samples[m_Samples.Length - 1].Value)
                    timestamp = m_Samples[m_Samples.Length - 1].Value;

                if (m_LastValue != null && m_LastValue.Equals(value))
                {
                    if (m_LastValueRepeated && m_Samples.Length > 0)
                    {
                        int last = m_Samples.Length - 1;
                        var previous = m_Samples[last];
                        // Keeps the previous offset, which already points to the serialized bytes
                        // of this same value.
                        m_Samples[last] = new Sample(Math.Max(previous.Value, timestamp), previous.Offset);
                        m_Bounds = DoubleRangeBounds.Union(m_Bounds, new DoubleRangeBounds(timestamp, timestamp, numericValue, numericValue));
                        if (m_FirstChangedSample == -1 || last < m_FirstChangedSample)
                            m_FirstChangedSample = last;
                        m_Session.m_UpdateThrottle.Toggle(false);
                        return;
                    }
                    m_LastValueRepeated = true;
                }
                else
                    m_LastValueRepeated = false;

                m_LastValue = value;
                // The new sample's offset is the current end of m_Data, where value.WriteTo is
                // about to append; ReadSample relies on this to find the value's byte range.
                var offset = (uint)m_Data.Length;
                var index = m_Samples.Length;
                m_Samples.Add(new Sample(timestamp, offset));
                value.WriteTo(m_Data);
                var bounds = new DoubleRangeBounds(timestamp, timestamp, numericValue, numericValue);
                // While the running bounds are still NaN, the first bounds that are not NaN
                // replace them rather than being unioned.
                if (!bounds.IsNaN)
                {
                    if (m_Bounds.IsNaN)
                        m_Bounds = bounds;
                    else
                        m_Bounds = DoubleRangeBounds.Union(m_Bounds, bounds);
                }
                if (m_FirstChangedSample == -1 || index < m_FirstChangedSample)
                    m_FirstChangedSample = index;
                SampleCount = m_Samples.Length;
            }
            m_Session.m_UpdateThrottle.Toggle(false);
        }

        /// <summary>
        /// Read-only view of a variable for the graph: rows are samples, GetHeight gives a sample's
        /// timestamp, GetOffset its decoded numeric value, and GetRow the running bounds.
        /// </summary>
        public class VariableSeries : IHasName, IRowSource, IRowSourceEx, IScaler
        {
            private readonly ReplayVariable m_Variable;
            private CachedPointProvider m_Downsampler;

            public VariableSeries(ReplayVariable variable)
            {
                m_Variable = variable;
            }

            public int RowCount => m_Variable.SampleCount;
            public string Name => m_Variable.Name;

            public event EventHandler<ChangeEventArgs> RowChanged;

            internal void RaiseUpdated(double? firstValue, int firstIndex)
            {
                RowChanged?.Invoke(this, new ChangeEventArgs(firstValue, firstIndex));
            }

            public DoubleRangeBounds GetRow()
            {
                return m_Variable.GetBounds();
            }

            /// <summary>
            /// Decodes one sample's value from m_Data. Its bytes run from its own offset to the
            /// next sample's offset, or to the end of m_Data for the last sample; offsets 0, 9, 18
            /// with 27 bytes give sample 1 the range 9 to 18. Returns null outside 0..Length-1.
            /// </summary>
            private ScalarValue ReadSample(int index)
            {
                lock (m_Variable.m_Data)
                {
                    if (index < 0 || index >= m_Variable.m_Samples.Length)
                        return null;
                    int start = (int)m_Variable.m_Samples[index].Offset;
                    int end = index + 1 < m_Variable.m_Samples.Length ? (int)m_Variable.m_Samples[index + 1].Offset : m_Variable.m_Data.Length;
                    var buffer = m_Variable.m_Data.GetUnderlyingBuffer();
                    int length = end - start;
                    var reader = new ByteReader(buffer, start, length);
                    return ScalarValue.ReadScalar(ref reader);
                }
            }

            public double GetHeight(int index)
            {
                lock (m_Variable.m_Data)
                {
                    if (index < 0 || index >= m_Variable.m_Samples.Length)
                        return double.NaN;
                    return m_Variable.m_Samples[index].Value;
                }
            }

            public double GetOffset(int index)
            {
                // NaN for an out-of-range index.
                return ReadSample(index)?.GetDoubleValue() ?? double.NaN;
            }

            public ScalarValue GetRowValue(int index)
            {
                return ReadSample(index);
            }

            /// <summary>
            /// Below 5000 samples no downsampler is used. A cached one is kept while its bin width
            /// lies between window/6 and window; otherwise it is disposed and a new one is built
            /// from window / 2. Example: window 600 reuses bin widths from 100 to 600.
            /// </summary>
            public ISampleSource GetDownsampler(double window)
            {
                if (m_Variable.SampleCount < 5000)
                    return null;
                var downsampler = m_Downsampler;
                if (downsampler != null && downsampler.binWidth <= window && downsampler.binWidth >= window / 6)
                    return m_Downsampler;
                DisposeHelper.Dispose(ref m_Downsampler);
                return m_Downsampler = new CachedPointProvider(this, window / 2, false);
            }

            internal void ReleaseDownsampler()
            {
                DisposeHelper.Dispose(ref m_Downsampler);
            }
        }

        /// <summary>
        /// Handle returned to a watch: Attach feeds values, Detach clears the variable's history,
        /// and Dispose removes the handle from the subscriber set.
        /// </summary>
        private class SeriesSubscription : IEventSubscription, IDisposable
        {
            readonly ReplayVariable m_Variable;

            public SeriesSubscription(ReplayVariable variable)
            {
                m_Variable = variable;
                lock (m_Variable.m_Data)
                {
                    // When the first subscriber arrives on a variable that already has samples, a
                    // NaN sample is appended, separating the earlier history from the new values.
                    if (m_Variable.m_Subscriptions.Count == 0)
                        m_Variable.AddValue(ScalarValue.FromDouble(double.NaN), true);
                    m_Variable.m_Subscriptions.Add(this);
                }
            }

            public void Attach(ScalarValue value)
            {
                m_Variable.AddValue(value, false);
            }

            public void Detach()
            {
                // Clears the shared history for every subscriber of this variable, not only this
                // one.
                m_Variable.ClearData();
            }

            public void Dispose()
            {
                lock (m_Variable.m_Data)
                {
                    m_Variable.m_Subscriptions.Remove(this);
                }
            }
        }
    }
}

/// <summary>
/// Classifies debugger nodes into graph watch kinds and builds the matching watch objects; the
/// timeline classes convert between graph x values and time.
/// </summary>
public static class WatchValueFactory
{
    /// <summary>
    /// Replay nodes (IDisplayable) are always historical scalars, and values flagged Custom are
    /// static arrays. Otherwise, a value that yields a scalar is a historical scalar, and anything
    /// else returns null, meaning no graph.
    /// </summary>
    public static string GetWatchKind(IDebugNode node, bool flag)
    {
        IValueFormatter value = node?.Value;
        string kind = null;
        if (node is IDisplayable)
            kind = WatchKinds.HistoricalScalarKind;
        else if (value != null && (value.Flags & TraceEventFlags.Custom) != 0)
            kind = WatchKinds.StaticArrayKind;
        else
        {
            var scalar = value as IScalarValue;
            string error;
            if (scalar != null && scalar.GetScalarValue(out error) != null)
                kind = WatchKinds.HistoricalScalarKind;
        }
        return kind;
    }

    /// <summary>
    /// A null kind is worked out from the node; an unrecognised kind returns null.
    /// </summary>
    public static IApplyHandle CreateWatch(IDebugNode node, TaskDispatcher dispatcher, string kind, ReplaySession session, bool flag)
    {
        if (kind == null)
            kind = GetWatchKind(node, flag);
        switch (kind)
        {
            case WatchKinds.StaticArrayKind:
                return new StaticArrayWatch(node, dispatcher);
            case WatchKinds.HistoricalScalarKind:
                return new HistoricalScalarWatch(node, session);
            default:
                return null;
        }
    }

    public class StaticArrayTimeline : IDelayPolicy
    {
        public string Name => WatchKinds.StaticArrayKind;
        public bool IsEnabled => false;

        public TimeSpan? GetDelay(double value)
        {
            return null;
        }

        public static readonly StaticArrayTimeline Instance = new StaticArrayTimeline();
    }

    /// <summary>
    /// Maps time to graph x values in milliseconds multiplied by 1000, the same units as the
    /// timestamps ReplayVariable stores.
    /// </summary>
    public class HistoricalScalarTimeline : IDelayPolicy
    {
        private const double Scale = 1000;

        public string Name => WatchKinds.HistoricalScalarKind;
        public bool IsEnabled => true;

        public static double ToScaledMilliseconds(TimeSpan time)
        {
            return time.TotalMilliseconds * Scale;
        }

        /// <summary>
        /// Inverse of ToScaledMilliseconds: 2,500,000 gives 2.5 s.
        /// </summary>
        public static TimeSpan GetDelay(double value)
        {
            return TimeSpan.FromMilliseconds(value / Scale);
        }

        TimeSpan? IDelayPolicy.GetDelay(double value)
        {
            return GetDelay(value);
        }

        public static readonly HistoricalScalarTimeline Instance = new HistoricalScalarTimeline();
    }

    /// <summary>
    /// Plots an array node's children as points at x = child index and y = child value. Points are
    /// recomputed through a throttle when children load or change at a breakpoint or step.
    /// </summary>
    private class StaticArrayWatch : IApplyHandle, IDocumentSession, IDisposable
    {
        private readonly IDebugNode m_Node;
        private SeriesData m_Series;
        private Throttle m_UpdateThrottle;
        private StatusMessage m_Status;
        private bool m_ChildrenLoaded;
        private bool m_IsShown;
        private HashSet<IDebugNode> m_HookedChildren = new HashSet<IDebugNode>();

        public StaticArrayWatch(IDebugNode node, TaskDispatcher dispatcher)
        {
            m_Node = node;
            m_Series = new SeriesData(node.Name);
            m_UpdateThrottle = new Throttle(dispatcher, 500, 3, UpdatePoints);
            var children = m_Node.Children;
            if (children != null)
                children.SelectionChanged += OnChildrenChanged;
            // Requests the Write field only while shown (see Apply), and hooks whatever children
            // already exist.
            UpdateRequestedFields();
            HookChildren();
        }

        /// <summary>
        /// Null settings means hidden; Dispose relies on this to drop the Write request.
        /// </summary>
        public void Apply(GrapherSettings settings)
        {
            m_IsShown = settings != null;
            UpdateRequestedFields();
        }

        private void UpdateRequestedFields()
        {
            if (m_IsShown)
                m_Node.RequestedFields |= FeatureFlags.Write;
            else
                m_Node.RequestedFields &= ~FeatureFlags.Write;
        }

        /// <summary>
        /// Any non-reset event marks the children as loaded and sets the x window to 0..count-1: 10
        /// children give 0 to 9, and no children give 0 to 0.
        /// </summary>
        private void OnChildrenChanged(object sender, ProcessItems e)
        {
            if (!e.IsReset)
            {
                m_ChildrenLoaded = true;
                m_Series.SetWindow(0, Math.Max(1, m_Node.Children?.Items?.Length ?? 0) - 1);
            }
            HookChildren();
        }

        /// <summary>
        /// Every child gets the Read field requested, but the HashSet makes sure each child is
        /// subscribed only once across repeated calls.
        /// </summary>
        private void HookChildren()
        {
            var items = m_Node.Children?.Items;
            if (items == null)
                return;
            foreach (var child in items)
            {
                child.RequestedFields |= FeatureFlags.Read;
                if (m_HookedChildren.Add(child))
                    child.Changed += OnChildChanged;
            }
            m_UpdateThrottle.Toggle(false);
        }

        /// <summary>
        /// Only breakpoint or step changes trigger a redraw.
        /// </summary>
        private void OnChildChanged(object sender, DebugStopEventArgs e)
        {
            if (e.IsBreakpointOrStep)
                m_UpdateThrottle.Toggle(false);
        }

        /// <summary>
        /// The index advances for every child, so a child without a usable number leaves a gap at
        /// its x position instead of shifting later points. Children with no value, or with the
        /// Thread or Register flags, count as missing for the progress text.
        /// </summary>
        private void UpdatePoints()
        {
            var points = new List<SimpleGraphPoint>();
            var items = m_Node.Children?.Items;
            string statusText = null;
            if (items != null)
            {
                int index = 0;
                int missing = 0;
                foreach (var child in items)
                {
                    if (child.Value == null || (child.Value.Flags & (TraceEventFlags.Thread | TraceEventFlags.Register)) != 0)
                        missing++;
                    var scalar = child.Value as IScalarValue;
                    if (scalar != null)
                    {
                        string error;
                        double? value = scalar.GetScalarValue(out error)?.GetDoubleValue();
                        if (value.HasValue && !double.IsNaN(value.Value))
                            points.Add(new SimpleGraphPoint(index, value.Value));
                    }
                    index++;
                }
                // Example: 10 children with 3 missing shows "7/10 points loaded...".
                if (!m_ChildrenLoaded)
                    statusText = "Loading children...";
                else if (missing != 0)
                    statusText = $"{items.Length - missing}/{items.Length} points loaded...";
            }

            m_Series.Clear();
            m_Series.AddPoints(points);
            // Status priority: a node value flagged Return is shown as an error, then any loading
            // text, then an error when children exist but gave no points; otherwise the status is
            // cleared.
            IValueFormatter nodeValue = m_Node.Value;
            if (nodeValue != null && (nodeValue.Flags & TraceEventFlags.Return) != 0)
                m_Status = new StatusMessage(MeldeTia.StatusReportType.Error, nodeValue.Format(default(ZalmeZa.Debugging.PortableValueFormattingOptions)), null);
            else if (statusText != null)
                m_Status = new StatusMessage(statusText, -1d);
            else if (points.Count == 0 && (m_Node.Children?.Items?.Length ?? 0) > 0)
                m_Status = new StatusMessage(MeldeTia.StatusReportType.Error, "Could not find any data points", null);
            else
                m_Status = null;
            StateChanged?.Invoke(this, new GrapherChangedEventArgs());
        }

        public IRowSource Document => m_Series;
        public StatusMessage Context => m_Status;
        public event EventHandler<GrapherChangedEventArgs> StateChanged;

        /// <summary>
        /// Apply(null) clears the Write request before the selection and child handlers are
        /// removed.
        /// </summary>
        public void Dispose()
        {
            Apply(null);
            var children = m_Node.Children;
            if (children != null)
                children.SelectionChanged -= OnChildrenChanged;
            foreach (var child in m_HookedChildren)
                child.Changed -= OnChildChanged;
            m_HookedChildren.Clear();
        }

        /// <summary>
        /// Matches only the exact node instance this watch was built for.
        /// </summary>
        public bool Matches(IDebugNode node, IValueFormatter value)
        {
            if (ReferenceEquals(node, m_Node))
                return true;
            return false;
        }

        public void Refresh()
        {
        }

        public bool IsReadOnly => false;
        public IDelayPolicy Status2 => StaticArrayTimeline.Instance;
    }

    /// <summary>
    /// Graphs one scalar over time through a ReplaySession variable. The variable name comes from
    /// the node: a replay title first, then text from a text source, then the node's full name. If
    /// none of these applies, the watch has no series and no subscription.
    /// </summary>
    private class HistoricalScalarWatch : IApplyHandle, IDocumentSession, IDisposable, IMatcher
    {
        private IDebugNode m_Node;
        private ReplaySession m_Session;
        private IRowSource m_Series;
        private IEventSubscription m_Subscription;
        private IDisposable m_WatchHandle;
        private readonly StatusMessage m_Status;

        public HistoricalScalarWatch(IDebugNode node, ReplaySession session)
        {
            m_Node = node;
            m_Session = session;
            IValueFormatter value = node.Value;
            var displayable = node as IDisplayable;
            if (displayable != null)
            {
                m_Subscription = session.SubscribeToVariable(displayable.Title, out m_Series);
                Matches(m_Node, value);
                return;
            }
            var textSource = node as ITextSource;
            if (textSource != null)
            {
                string text = textSource.ReadText();
                if (text != null)
                {
                    m_Subscription = session.SubscribeToVariable(text, out m_Series);
                    // For text sources, values arrive through OnValueUpdated via this watch handle
                    // rather than through Matches.
                    m_WatchHandle = textSource.Watch(this);
                    Matches(m_Node, value);
                    return;
                }
            }
            string fullName = node?.FullName;
            if (fullName != null)
            {
                m_Subscription = session.SubscribeToVariable(fullName, out m_Series);
                Matches(m_Node, value);
                StateChanged?.Invoke(this, new GrapherChangedEventArgs());
            }
        }

        public IRowSource Document => m_Series;
        public StatusMessage Context => m_Status;
        public event EventHandler<GrapherChangedEventArgs> StateChanged;

        public void Dispose()
        {
            DisposeHelper.Dispose(ref m_WatchHandle);
            DisposeHelper.Dispose(ref m_Subscription);
        }

        public bool IsReadOnly => (m_Node as IStatusFlags)?.IsReadOnly ?? false;

        /// <summary>
        /// When a text-source watch handle exists, this returns without attaching, since those
        /// values come through OnValueUpdated. Otherwise it appends the node's current scalar
        /// value, if there is one, to the history. It always returns true.
        /// </summary>
        public bool Matches(IDebugNode node, IValueFormatter value)
        {
            if (m_WatchHandle != null)
                return true;
            var scalar = value as IScalarValue;
            if (scalar != null)
            {
                string error;
                var scalarValue = scalar.GetScalarValue(out error);
                if (scalarValue != null)
                    m_Subscription?.Attach(scalarValue);
            }
            return true;
        }

        /// <summary>
        /// Clears the recorded history of the shared variable for all of its subscribers.
        /// </summary>
        public void Refresh()
        {
            m_Subscription?.Detach();
        }

        public void Apply(GrapherSettings settings)
        {
        }

        public bool OnValueUpdated(ITextSource source, PlottableValueRecord record)
        {
            m_Subscription?.Attach(record.Value);
            return true;
        }

        public IDelayPolicy Status2 => HistoricalScalarTimeline.Instance;
    }

    /// <summary>
    /// Strings used both as switch labels in CreateWatch and as the timeline names.
    /// </summary>
    public static class WatchKinds
    {
        public const string StaticArrayKind = "StaticArray";
        public const string HistoricalScalarKind = "HistoricalScalar";
    }
}
