/*
 * Lets a caller step through the events recorded in an ITraceSource, either over every event or
 * over only the events of selected tracepoints. CreateNavigation picks the cursor from the filter:
 * an Empty filter gives SequentialEventCursor, and an ArrayBacked filter gives FilteredEventCursor
 * built from its ITracepointBounds items. Both cursors lock the source's SyncRoot, or a private
 * object when it is null. Each hit is wrapped in a TraceEvent, which reads its tracepoint, payload
 * and description from the source when asked. The filtered cursor follows each tracepoint's chain
 * through the ParentIndex and NextIndex links of its records, and can return a fallback event that
 * lies between the current position and the next match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.FileFormats.TraceFiles;

public static class TraceNavigator
{
    /// <summary>
    /// Rounds the division up. For example, 10 events in chunks of 4 gives (10 + 3) / 4 = 3. An
    /// eventsPerChunk of zero throws DivideByZeroException.
    /// </summary>
    public static int CeilingDivide(int eventCount, int eventsPerChunk)
    {
        int chunks = ((eventCount + eventsPerChunk - 1) / eventsPerChunk);
        // An eventCount of 0 still reports one chunk.
        if (chunks == 0)
            chunks = 1;
        return chunks;
    }

    /// <summary>
    /// Returns null when the record read for index has no data offset. The dataOffset value is
    /// narrowed to int and passed as the event's size argument.
    /// </summary>
    public static ITraceEvent CreateEventAt(ITraceSource session, int index)
    {
        var entry = session.ReadEventRecord(index, out var dataOffset);
        if (!entry.HasOffset)
            return null;
        return new TraceEvent(session, index, entry, (int)dataOffset);
    }

    /// <summary>
    /// Start and fallback reach the cursors as serial numbers, with -1 meaning none.
    /// </summary>
    public static ISizedItem CreateNavigation(ITraceSource session, EventFilterFactory navigation, ITraceEvent source, ITraceEvent fallback)
    {
        // Only TraceEvent carries a Source, so a non-null source of any other ITraceEvent type
        // also fails this check and throws.
        if(source!=null)
            if ((source as TraceEvent)?.Source != session)
                throw new Exception("Cannot navigate to event from a different source");

        // A fallback from another session, or of another ITraceEvent type, is dropped rather than
        // rejected.
        if ((fallback as TraceEvent)?.Source != session)
            fallback = null;

        // Empty means no tracepoint filter, so every recorded event is visited in order.
        if (navigation is EventFilterFactory.Empty)
            return new SequentialEventCursor(session, source?.SerialNumber ?? -1);

        // Items that are not ITracepointBounds are ignored, and the call throws if none remain.
        var arrayBacked = navigation as EventFilterFactory.ArrayBacked;
        if(arrayBacked != null)
        {
            var found = arrayBacked.Items.EnsureNotNull().
                    OfType<ITracepointBounds>().ToArray();
            if(found.IsNullOrEmpty())
                throw new Exception("No tracepoints selected");
            return new FilteredEventCursor(session, found, source?.SerialNumber??-1, fallback?.SerialNumber ?? -1);
        }
        
        // Any other filter kind is rejected.
        throw new Exception("Invalid trace step request");
    }

    /// <summary>
    /// One recorded event. It keeps the record, serial number and size, and queries the source on
    /// each access to the tracepoint, payload and description. It caches only the TraceEventData.
    /// </summary>
    private class TraceEvent : NotifyPropertyChangedImpl, ITraceEvent, IGUIAwareTraceEvent
    {
        public readonly ITraceSource Source;
        private EventRecord _record;
        private readonly int _size;
        private readonly int _serialNumber;
        /// <summary>
        /// Set only for the fallback event that FilteredEventCursor returns between filtered
        /// matches.
        /// </summary>
        private readonly bool _isInjected;
        /// <summary>
        /// Stays null until EventInfo is first read, and is then kept for the life of this
        /// instance.
        /// </summary>
        private TraceEventData? _eventInfo;
        private readonly EventNavigationState _presenterState = new EventNavigationState();

        public TraceEvent(ITraceSource source, int index, EventRecord record, int size, bool isInjected = false)
        {
            Source = source;
            _record = record;
            _size = size;
            _serialNumber = index;
            _isInjected = isInjected;
        }

        public IStoredPhysicalTracepoint Tracepoint => Source.GetTracepoint(_record.EventId);
        /// <summary>
        /// Reads from the source on every access, so callers that need the bytes repeatedly should
        /// keep the array.
        /// </summary>
        public byte[] Data => Source.ReadData(_record.Offset, _size);
        public int SerialNumber => _serialNumber;
        public int LocalSerialNumber => _record.ThreadIndex;
        public int DataSize => _size;
        public TimeSpan ProcessingTimestamp => TimeSpan.FromMilliseconds(_record.TimestampMs);
        public bool IsInjected => _isInjected;

        /// <summary>
        /// The getter passes create false so that reading does not add a description entry. The
        /// setter passes true so that an entry exists before it is written.
        /// </summary>
        public bool IsFavorite
        {
            get => Source.GetEventDescription(SerialNumber, false)?.IsFavorite ?? false;
            set
            {
                Source.GetEventDescription(SerialNumber, true).IsFavorite = value;
                OnPropertyChanged(nameof(IsFavorite));
            }
        }

        /// <summary>
        /// Tries, in order: the user's description, the formatted event text, the renamer's
        /// override for the logical tracepoint's location, the last segment of the owner's name,
        /// and the logical tracepoint's name. It returns null when there is no logical tracepoint.
        /// </summary>
        public string UserFriendlyName
        {
            get
            {
                string description = Source.GetEventDescription(SerialNumber, false)?.Description;
                if (description != null)
                    return description;

                string text = FormatEventText();
                if (text != null)
                    return text;

                string name = Tracepoint?.LogicalTracepoint == null ? null : Source.TracepointRenamer2?.GetTracepointNameOverride(Tracepoint.LogicalTracepoint.Location);
                if (name != null)
                    return name;

                var group = Tracepoint?.LogicalTracepoint;
                if (group == null)
                    return null;

                string ownerName = group.Owner?.Name;
                // Splitting here passes true, unlike FormatEventText. A null split result yields
                // null instead of falling through to group.Name.
                if (ownerName != null)
                    return TracepointSchema.SplitSegments(ownerName, true)?.LastOrDefault();

                return group.Name;
            }
            set
            {
                Source.GetEventDescription(SerialNumber, true).Description = value.NullIfEmpty();
                OnPropertyChanged(nameof(UserFriendlyName));
            }
        }

        /// <summary>
        /// Returns null when the event state has no text, so UserFriendlyName moves on to the next
        /// source.
        /// </summary>
        string FormatEventText()
        {
            string text = EventInfo.Text;
            if (string.IsNullOrEmpty(text))
                return null;

            string ownerName = Tracepoint?.LogicalTracepoint?.Owner?.Name;
            // With the StandaloneText flag set, the text stands alone; otherwise it is prefixed with
            // the owner's last name segment.
            if (ownerName != null && (EventInfo.Flags & TraceEventDataFlags.StandaloneText) == 0)
                text = TracepointSchema.SplitSegments(ownerName, false).LastOrDefault() + ": " + text;

            return text;
        }

        public EventNavigationState PresenterState => _presenterState;
        public TraceEventIcon Icon => EventInfo.Icon;
        public ulong TargetTimestamp => EventInfo.Address;

        public TraceEventData EventInfo
        {
            get
            {
                // Loaded once, so later changes to the source's event state are not seen by this
                // instance.
                if (!_eventInfo.HasValue)
                    _eventInfo = Source.GetEventState(SerialNumber);
                return _eventInfo.Value;
            }
        }

        public int DisplayOrder => EventInfo.Sequence;

        public override string ToString()
        {
            return $"#{SerialNumber}";
        }

        /// <summary>
        /// _isInjected is not compared, so an injected fallback event equals an ordinary event
        /// built from the same record, size and serial.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is TraceEvent other)
                return SerialNumber == other.SerialNumber &&
                       Source == other.Source &&
                       _record.Equals(other._record) &&
                       _size == other._size &&
                       ProcessingTimestamp.Equals(other.ProcessingTimestamp);
            return false;
        }

        /// <summary>
        /// Combines the same fields that Equals compares, which keeps equal events in the same hash
        /// bucket.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 912928627;
            unchecked
            {
                hashCode = hashCode * -1521134295 + EqualityComparer<ITraceSource>.Default.GetHashCode(Source);
                hashCode = hashCode * -1521134295 + _record.GetHashCode();
                hashCode = hashCode * -1521134295 + _size.GetHashCode();
                hashCode = hashCode * -1521134295 + SerialNumber.GetHashCode();
                hashCode = hashCode * -1521134295 + ProcessingTimestamp.GetHashCode();
            }
            return hashCode;
        }
    }

    /// <summary>
    /// Steps one serial index at a time across all events. A _currentIndex of -1 means no position
    /// has been set yet.
    /// </summary>
    private class SequentialEventCursor : ISizedItem, ITraceCursor
    {
        private readonly ITraceSource _source;
        private readonly object _syncRoot;
        private int _currentIndex;

        public SequentialEventCursor(ITraceSource source, int startIndex)
        {
            _source = source;
            _syncRoot = source.SyncRoot ?? new object();
            _currentIndex = startIndex;
        }

        public int Size
        {
            get
            {
                lock (_syncRoot)
                {
                    return _source.Count;
                }
            }
        }

        public ITraceEvent Current { get; private set; }

        public ITraceEvent Find(PowerState direction)
        {
            lock (_syncRoot)
            {
                int curIndex;
                // From no position, MoveNext starts at index 0, and any other direction starts at
                // the last event, Count - 1.
                if (_currentIndex < 0)
                    curIndex = direction == PowerState.MoveNext ? 0 : _source.Count - 1;
                else
                    curIndex = _currentIndex + (direction == PowerState.MoveNext ? 1 : -1);

                var rec = _source.ReadEventRecord(curIndex, out var dataOffset);
                // On a miss, only Current is cleared and _currentIndex keeps the last valid index.
                // For example, at index 9, if index 10 has no offset then MoveNext returns null,
                // and a following MovePrev reads index 8.
                if (!rec.HasOffset)
                    return Current = null;

                _currentIndex = curIndex;
                return Current = new TraceEvent(_source, _currentIndex, rec, (int)dataOffset);
            }
        }
    }

    /// <summary>
    /// Holds one TracepointCursor per selected tracepoint. On each Find, every cursor offers its
    /// closest serial beyond the current one in the requested direction, and the nearest offer
    /// wins.
    /// </summary>
    private class FilteredEventCursor : ISizedItem, ITraceCursor
    {
        private readonly ITraceSource _source;
        private object _syncRoot;
        private TracepointCursor[] _cursors;
        private readonly int _fallbackIndex;

        public ITraceEvent Current { get; private set; }

        private int _currentIndex = -1;

        public FilteredEventCursor(ITraceSource source, ITracepointBounds[] bounds, int startIndex, int fallbackIndex = -1)
        {
            _source = source;
            _syncRoot = source.SyncRoot ?? new object();
            _cursors = bounds.ArraySelect(b => new TracepointCursor(b));
            _fallbackIndex = fallbackIndex;

            // Seeks every tracepoint cursor toward startIndex. A tracepoint that lands exactly on
            // startIndex supplies Current. _currentIndex is set to startIndex even when no
            // tracepoint matched.
            if (startIndex >= 0)
            {
                for (int i = 0; i < _cursors.Length; i++)
                {
                    int position = _cursors[i].Seek(source, startIndex);
                    if (position == startIndex)
                    {
                        var record = _cursors[i].LoadEvent(source, SegmentPoint.Current, position, out long offset);
                        if (record.HasOffset)
                            Current = new TraceEvent(source, startIndex, record, (int)offset);
                    }
                }

                _currentIndex = startIndex;
            }
        }

        public int Size
        {
            get
            {
                lock (_syncRoot)
                {
                    if (_cursors.IsNullOrEmpty())
                        return _source.Count;
                    // The sum of the selected tracepoints' event counts, not the number of events
                    // in the source.
                    return _cursors.Sum(c => c.Bounds.EventCount);
                }
            }
        }

        public ITraceEvent Find(PowerState direction)
        {
            lock (_syncRoot)
            {
                int curIndex = _currentIndex;
                // With no position, MoveNext searches from -1 so that any serial of 0 or more
                // qualifies. MovePrev searches from Count so that every stored serial lies below
                // it.
                if (curIndex < 0 && direction == PowerState.MovePrev)
                    curIndex = _source.Count;

                int bestCursor = -1;
                SegmentPoint bestPoint = SegmentPoint.Current;
                int bestEvent = -1;
                for (int i = 0; i < _cursors.Length; i++)
                {
                    if (_cursors[i].Advance(_source, curIndex, direction, ref bestPoint, ref bestEvent))
                        bestCursor = i;
                }

                // When no tracepoint has a candidate, the fallback is still tried over the whole
                // remaining range: up to Count going forward, or down to -1 going back.
                if (bestCursor < 0)
                {
                    if (ShouldUseFallback(curIndex, direction == PowerState.MoveNext ? _source.Count : -1))
                    {
                        var rec = _source.ReadEventRecord(_fallbackIndex, out var dataOffset);
                        if (rec.HasOffset)
                        {
                            _currentIndex = _fallbackIndex;
                            return Current = new TraceEvent(_source, _fallbackIndex, rec, (int)dataOffset, true);
                        }
                    }
                    return Current = null;
                }

                // The fallback wins over the best match only when it lies strictly between the
                // two. For example, with current 5, best match 12 and fallback 8, event 8 is
                // returned and the next MoveNext searches above 8.
                if (ShouldUseFallback(curIndex, bestEvent))
                {
                    var rec = _source.ReadEventRecord(_fallbackIndex, out var dataOffset);
                    if (rec.HasOffset)
                    {
                        _currentIndex = _fallbackIndex;
                        return Current = new TraceEvent(_source, _fallbackIndex, rec, (int)dataOffset, true);
                    }
                }

                var evt = _cursors[bestCursor].LoadEvent(_source, bestPoint, bestEvent, out long offset);
                if (!evt.HasOffset)
                    return Current = null;

                _currentIndex = bestEvent;
                return Current = new TraceEvent(_source, bestEvent, evt, (int)offset);
            }
        }

        /// <summary>
        /// True only when a fallback exists and lies strictly between the two positions, in either
        /// order. Equal positions give false.
        /// </summary>
        private bool ShouldUseFallback(int currPosition, int newPosition)
        {
            if (_fallbackIndex < 0)
                return false;

            if (currPosition < newPosition)
                return _fallbackIndex > currPosition && _fallbackIndex < newPosition;

            return _fallbackIndex < currPosition && _fallbackIndex > newPosition;
        }

        /// <summary>
        /// Tracks one tracepoint's chain. _position is its current serial, and _record's
        /// ParentIndex and NextIndex are used as the neighbouring serials. A NextIndex of -1 marks
        /// that no record is loaded. Being a struct, it is changed in place through _cursors[i], so
        /// the array elements keep their state between calls.
        /// </summary>
        private struct TracepointCursor
        {
            public readonly ITracepointBounds Bounds;
            private int _position;
            private EventRecord _record;
            private long _offset;

            public TracepointCursor(ITracepointBounds bounds)
            {
                Bounds = bounds;
                _position = -1;
                _record = new EventRecord { NextIndex = -1 };
                _offset = 0;
            }

            /// <summary>
            /// Clamps serial to the range MinSerial to MaxSerial. In between, it starts at
            /// EstimateSerial(serial / IndexScale), or at MinSerial when the scale is 0, and
            /// follows NextIndex links. It stops at serial itself or at the last record whose next
            /// link passes it. For example, with serial 50 and a chain 40, 47, 55, it stops at 47.
            /// A clamped result does not load _record.
            /// </summary>
            public int Seek(ITraceSource source, int serial)
            {
                if (Bounds.EventCount != 0)
                {
                    if (serial >= Bounds.MaxSerial)
                        _position = Bounds.MaxSerial;
                    else if (serial <= Bounds.MinSerial)
                        _position = Bounds.MinSerial;
                    else
                    {
                        int scale = source.IndexScale;
                        int index = scale == 0 ? Bounds.MinSerial : Bounds.EstimateSerial(serial / scale);
                        // A record without an offset ends the walk and leaves _position as it was.
                        while (true)
                        {
                            var record = source.ReadEventRecord(index, out _offset);
                            if (!record.HasOffset)
                                break;
                            if (index == serial || record.NextIndex > serial)
                            {
                                _record = record;
                                _position = index;
                                break;
                            }
                            index = record.NextIndex;
                        }
                    }
                }
                return _position;
            }

            public override string ToString()
            {
                return $"{_record.ParentIndex} <= {_position} => {_record.NextIndex}";
            }

            public bool Advance(ITraceSource source, int from, PowerState direction, ref SegmentPoint bestPoint, ref int bestEvent)
            {
                // With no record loaded and no position, a synthetic record offers MaxSerial as
                // the previous candidate and MinSerial as the next, so a first search from either
                // end reaches the tracepoint's extremes. Otherwise the record at _position is
                // read.
                if (_record.NextIndex < 0)
                {
                    if (_position < 0)
                        _record = new EventRecord { ParentIndex = Bounds.MaxSerial, NextIndex = Bounds.MinSerial };
                    else
                    {
                        var record = source.ReadEventRecord(_position, out _offset);
                        if (!record.HasOffset)
                            return false;
                        _record = record;
                    }
                }

                // The non-short-circuit | evaluates all three candidates, so bestEvent ends at the
                // closest of them. The result is true if any candidate improved it.
                return Consider(_record.ParentIndex, from, direction, SegmentPoint.Start, ref bestPoint, ref bestEvent)
                     | Consider(_position, from, direction, SegmentPoint.Current, ref bestPoint, ref bestEvent)
                     | Consider(_record.NextIndex, from, direction, SegmentPoint.End, ref bestPoint, ref bestEvent);
            }

            /// <summary>
            /// Negative candidates are ignored. MoveNext keeps the smallest candidate above from,
            /// and the other direction keeps the largest candidate below from. For example, from 10
            /// moving next, the candidates 7, 12 and 15 leave 12.
            /// </summary>
            private bool Consider(int candidate, int from, PowerState direction, SegmentPoint point, ref SegmentPoint bestPoint, ref int bestEvent)
            {
                if (direction == PowerState.MoveNext)
                {
                    if (candidate >= 0 && candidate > from && (candidate < bestEvent || bestEvent < 0))
                    {
                        bestEvent = candidate;
                        bestPoint = point;
                        return true;
                    }
                }
                else if (candidate >= 0 && candidate < from)
                {
                    if (candidate > bestEvent || bestEvent < 0)
                    {
                        bestEvent = candidate;
                        bestPoint = point;
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Reuses the cached record and offset when the winner is this cursor's own loaded
            /// position. Otherwise it reads serial and moves the cursor there, so the next Advance
            /// works from the new neighbours. A miss returns a default record and leaves the cursor
            /// unchanged.
            /// </summary>
            public EventRecord LoadEvent(ITraceSource source, SegmentPoint point, int serial, out long fileOffset)
            {
                if (point != SegmentPoint.Current || !_record.HasOffset)
                {
                    var evt = source.ReadEventRecord(serial, out fileOffset);
                    if (!evt.HasOffset)
                        return default(EventRecord);
                    _record = evt;
                    _offset = fileOffset;
                    _position = serial;
                }
                else
                    fileOffset = _offset;

                return _record;
            }
        }

        /// <summary>
        /// Marks which of a cursor's three candidates won: its previous link, its own position, or
        /// its next link.
        /// </summary>
        private enum SegmentPoint
        {
            Start = 0,
            Current = 1,
            End = 2,
        }
    }

    public interface ITraceSource
    {
        int Count { get; }
        int DataBlockCount { get; }
        EventRecord ReadEventRecord(int index, out long dataOffset);
        byte[] ReadData(long offset, int size);
        SourceFileRecord GetBlock(int index);
        IStoredPhysicalTracepoint GetTracepoint(int id);
        /// <summary>
        /// The divisor that Seek applies to a serial before calling EstimateSerial. A value of 0
        /// skips the estimate.
        /// </summary>
        int IndexScale { get; }
        object SyncRoot { get; }
        TraceEventDescription GetEventDescription(int index, bool create);
        TraceEventData GetEventState(int index);
        ITracepointRenamer TracepointRenamer2 { get; }
        bool HasData { get; }
    }

    /// <summary>
    /// The serial range and event count of one selected tracepoint, used to clamp seeks and to size
    /// the filtered cursor.
    /// </summary>
    public interface ITracepointBounds
    {
        int MinSerial { get; }
        int MaxSerial { get; }
        int EventCount { get; }
        int EstimateSerial(int chunkIndex);
    }
}

namespace ZalmeZa.FileFormats.TraceFiles
{
    /// <summary>
    /// Per-event data that the user can edit, written through TraceEvent's IsFavorite and
    /// UserFriendlyName setters.
    /// </summary>
    public class TraceEventDescription
    {
        public int EventIndex;
        public string Description;
        public bool IsFavorite;
    }
}
