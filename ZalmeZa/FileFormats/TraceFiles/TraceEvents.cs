/*
 * Defines records stored in a trace file and how several of them are written and read.
 * SourceFileRecord and TraceEventData write their fields in a fixed order, and their Read methods
 * must consume them in that same order. Postprocessor and PersistentTracepointLocation write each
 * string as a string-table identifier and resolve it through an encoded text reader on the way
 * back. The other structs hold debugger snapshots, thread and frame positions, and byte ranges,
 * with member-wise equality, hashing and ToString.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.FileFormats.TraceFiles;

/// <summary>
/// Holds a source file's path, its content bytes and an optional second byte source, tagged with
/// its position index.
/// </summary>
public class SourceFileRecord
{
    public readonly DocumentPath SourcePath;
    public readonly byte[] Content;
    /// <summary>
    /// Stays null when built by the first constructor; Write then stores a zero length for it with
    /// no bytes.
    /// </summary>
    public readonly IRawBytesSource Source;
    public readonly int Index;

    public SourceFileRecord(DocumentPath sourcePath, byte[] content, int index)
    {
        Index = index;
        SourcePath = sourcePath;
        Content = content;
    }

    public SourceFileRecord(DocumentPath sourcePath, byte[] content, IRawBytesSource source, int index)
    {
        Index = index;
        SourcePath = sourcePath;
        Content = content;
        Source = source;
    }

    /// <summary>
    /// Uses the entry's own path when it is valid and falls back to origPath otherwise; the entry's
    /// metadata becomes Source.
    /// </summary>
    public SourceFileRecord(DocumentPath origPath, DocumentEntry entry, int index)
    {
        Index = index;
        SourcePath = entry.Path.IsValid ? entry.Path : origPath;
        Content = entry.Content;
        Source = entry.Metadata;
    }

    /// <summary>
    /// Reads, in order, a path string, an Int32 length with that many content bytes, and from
    /// version 4 on a second Int32 length with its block for Source. Write emits the same fields in
    /// the same order.
    /// </summary>
    public static SourceFileRecord Read(ref BinaryCursor r, int index, int version)
    {
        var origPath = r.ReadString();
        int length = r.ReadInt32();
        var data = r.ReadBytes(length).NullIfEmpty();

        IRawBytesSource source = null;
        // Files before version 4 carry no Source block, so reading one there would misalign every
        // read that follows on the cursor. Source is created only when the second block yields a
        // non-null array.
        if (version >= 4)
        {
            int sourceLength = r.ReadInt32();
            byte[] data2 = r.ReadBytes(sourceLength).NullIfEmpty();
            if (data2 != null)
                source = new ByteArrayContent(data2);
        }

        // Rebuilds the path from its string alone, passing null and an unset bool? for the other
        // two DocumentPath arguments.
        return new SourceFileRecord(new DocumentPath(origPath, null, default(bool?)), data, source, index);
    }

    /// <summary>
    /// Writes the path string, then the content length and bytes, then Source's bytes with their
    /// own length. A null Content or null Source bytes is written as length 0 with nothing after
    /// it.
    /// </summary>
    public void Write(PrimitiveWriter w)
    {
        w.WriteLengthPrefixedString(SourcePath.FullPath);
        w.WriteInt32(Content?.Length ?? 0);
        if (Content != null)
            w.WriteBytes(Content);

        // GetBytes is called once, and the result supplies both the length and the data, so the
        // two always agree.
        var stitched = Source?.GetBytes();
        w.WriteInt32(stitched != null? stitched.Length : 0);
        if (stitched != null)
            w.WriteBytes(stitched);
    }   
}

/// <summary>
/// Pairs a thread snapshot with a variables locator; equality and hashing cover both fields through
/// their default comparers.
/// </summary>
public struct DebugEventWithVariables : IEquatable<DebugEventWithVariables>
{
    TraceCodec.ThreadsReport _snapshot;
    IDocumentLocator _variables;

    public DebugEventWithVariables(TraceCodec.ThreadsReport snapshot, IDocumentLocator variables)
    {
        _snapshot = snapshot;
        _variables = variables;
    }

    public TraceCodec.ThreadsReport Snapshot
    {
        get { return this._snapshot; }
        set { this._snapshot = value; }
    }
    public IDocumentLocator Variables
    {
        get { return this._variables; }
        set { this._variables = value; }
    }

    public override string ToString()
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        builder.Append("DebugEventRecordWithVariables");
        builder.Append(" { ");
        // PrintMembers returns true, so a space always comes before the closing brace, as in "{
        // Snapshot = ..., Variables = ... }".
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("Snapshot = ");
        builder.Append(this.Snapshot.ToString());
        builder.Append(", Variables = ");
        builder.Append(this.Variables);
        return true;
    }

    public static bool IsNotEqual(DebugEventWithVariables left, DebugEventWithVariables right)
    {
        return !IsEqual(left, right);
    }

    public static bool IsEqual(DebugEventWithVariables left, DebugEventWithVariables right)
    {
        return left.Equals(right);
    }

    public override int GetHashCode()
    {
        // Combines the two field hashes as h1 * -1521134295 + h2; a null Variables contributes 0
        // through the default comparer.
        return EqualityComparer<TraceCodec.ThreadsReport>.Default.GetHashCode(this._snapshot) * -1521134295 + EqualityComparer<IDocumentLocator>.Default.GetHashCode(this._variables);
    }

    public override bool Equals(object obj)
    {
        // Only a boxed DebugEventWithVariables can compare equal; null or any other type gives
        // false.
        return obj is DebugEventWithVariables && Equals((DebugEventWithVariables)obj);
    }

    public bool Equals(DebugEventWithVariables other)
    {
        return EqualityComparer<TraceCodec.ThreadsReport>.Default.Equals(this._snapshot, other._snapshot) && EqualityComparer<IDocumentLocator>.Default.Equals(this._variables, other._variables);
    }

    public void Deconstruct(out TraceCodec.ThreadsReport snapshot, out IDocumentLocator variables)
    {
        snapshot = this.Snapshot;
        variables = this.Variables;
    }
}
/// <summary>
/// Bundles the recorded events with the current thread snapshot.
/// </summary>
public struct ExportedDebuggerState : IEquatable<ExportedDebuggerState>
{
    public ExportedDebuggerState(ISymbolSource[] recordedEvents, TraceCodec.ThreadsReport currentEvent)
    {
        this.RecordedEvents = recordedEvents;
        this.CurrentEvent = currentEvent;
    }

    public ISymbolSource[] RecordedEvents { get; set; }
    public TraceCodec.ThreadsReport CurrentEvent { get; set; }
    /// <summary>
    /// Is one past the Index of the last recorded event, or 0 when IsNullOrEmpty reports none. For
    /// example, events ending with Index 4 give 5. Only the last element is read, so the array's
    /// order decides the result.
    /// </summary>
    public int EffectiveGeneration => RecordedEvents.IsNullOrEmpty() ? 0 : RecordedEvents.Last().Index + 1;

    public override string ToString()
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        builder.Append("ExportedDebuggerState");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("RecordedEvents = ");
        // StringBuilder.Append(object) calls the array's ToString, which prints the array type
        // name rather than its elements.
        builder.Append(this.RecordedEvents);
        builder.Append(", CurrentEvent = ");
        builder.Append(this.CurrentEvent.ToString());
        builder.Append(", EffectiveGeneration = ");
        builder.Append(this.EffectiveGeneration.ToString());
        return true;
    }

    public static bool IsNotEqual(ExportedDebuggerState left, ExportedDebuggerState right)
    {
        return !IsEqual(left, right);
    }

    public static bool IsEqual(ExportedDebuggerState left, ExportedDebuggerState right)
    {
        return left.Equals(right);
    }

    public override int GetHashCode()
    {
        return EqualityComparer<ISymbolSource[]>.Default.GetHashCode(this.RecordedEvents) * -1521134295 + EqualityComparer<TraceCodec.ThreadsReport>.Default.GetHashCode(this.CurrentEvent);
    }

    public override bool Equals(object obj)
    {
        return obj is ExportedDebuggerState && Equals((ExportedDebuggerState)obj);
    }

    public bool Equals(ExportedDebuggerState other)
    {
        // The default comparer uses reference equality for arrays, so two states with separate
        // arrays holding the same events are unequal.
        return EqualityComparer<ISymbolSource[]>.Default.Equals(this.RecordedEvents, other.RecordedEvents) && EqualityComparer<TraceCodec.ThreadsReport>.Default.Equals(this.CurrentEvent, other.CurrentEvent);
    }

    public void Deconstruct(out ISymbolSource[] recordedEvents, out TraceCodec.ThreadsReport currentEvent)
    {
        recordedEvents = this.RecordedEvents;
        currentEvent = this.CurrentEvent;
    }
}
/// <summary>
/// Pairs a thread index with a frame index; equality and hashing cover both values.
/// </summary>
public struct ThreadAndFrame : IEquatable<ThreadAndFrame>
{
    public ThreadAndFrame(int threadIndex, int frameIndex)
    {
        this.ThreadIndex = threadIndex;
        this.FrameIndex = frameIndex;
    }

    public int ThreadIndex { get; set; }

    public int FrameIndex { get; set; }

    public override string ToString()
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        builder.Append("ThreadAndFrame");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("ThreadIndex = ");
        builder.Append(this.ThreadIndex.ToString());
        builder.Append(", FrameIndex = ");
        builder.Append(this.FrameIndex.ToString());
        return true;
    }

    public static bool IsNotEqual(ThreadAndFrame left, ThreadAndFrame right)
    {
        return !IsEqual(left, right);
    }

    public static bool IsEqual(ThreadAndFrame left, ThreadAndFrame right)
    {
        return left.Equals(right);
    }

    public override int GetHashCode()
    {
        return EqualityComparer<int>.Default.GetHashCode(this.ThreadIndex) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.FrameIndex);
    }

    public override bool Equals(object obj)
    {
        return obj is ThreadAndFrame && Equals((ThreadAndFrame)obj);
    }

    public bool Equals(ThreadAndFrame other)
    {
        return EqualityComparer<int>.Default.Equals(this.ThreadIndex, other.ThreadIndex) && EqualityComparer<int>.Default.Equals(this.FrameIndex, other.FrameIndex);
    }

    public void Deconstruct(out int threadIndex, out int frameIndex)
    {
        threadIndex = this.ThreadIndex;
        frameIndex = this.FrameIndex;
    }
}

/// <summary>
/// Displays as Name alone; Location and Frames are not part of the text.
/// </summary>
public struct ThreadFrameLabel
{
    public ThreadAndFrame Location;
    public string Name;
    public string[] Frames;
    public override string ToString()
    {
        return Name;
    }
}
public struct Postprocessor
{
    public int Kind;
    public int Order;
    public int Size;
    public string Text;

    /// <summary>
    /// Writes Kind, Order and Size as Int32 values, then Text as a string-table identifier.
    /// Deserialize reads four Int32 values in that same order and resolves the last one through the
    /// strings reader.
    /// </summary>
    public void Serialize(PrimitiveWriter w, IStringTableWriter lookup)
    {
        w.WriteInt32(Kind);
        w.WriteInt32(Order);
        w.WriteInt32(Size);
        w.WriteInt32(lookup.GetIdentifier(Text));
    }

    /// <summary>
    /// Object initializers evaluate in written order, so the four reads consume the stream in the
    /// order Serialize wrote them.
    /// </summary>
    public static Postprocessor Deserialize(ref BinaryCursor r, ProviderAdapters.EncodedTextReader strings)
    {
        return new Postprocessor()
        {
            Kind = r.ReadInt32(),
            Order = r.ReadInt32(),
            Size = r.ReadInt32(),
            Text = strings.ReadString(r.ReadInt32())
        };
    }
}

namespace ZalmeZa.FileFormats.TraceFiles
{
    /// <summary>
    /// Identifies a tracepoint by source, qualifier and location, serialized as three string-table
    /// identifiers in that order.
    /// </summary>
    public struct PersistentTracepointLocation
    {
        public string SourceID;
        public string Qualifier;
        public string LocationID;

        /// <summary>
        /// Qualifier is not required: ("a", null, "b") is valid, while an empty SourceID or
        /// LocationID makes the location invalid.
        /// </summary>
        public bool IsValid => !string.IsNullOrEmpty(SourceID) && !string.IsNullOrEmpty(LocationID);

        public PersistentTracepointLocation(string sourceID, string qualifier, string locationID)
        {
            SourceID = sourceID;
            Qualifier = qualifier;
            LocationID = locationID;
        }

        public static PersistentTracepointLocation Deserialize(ref BinaryCursor r, ProviderAdapters.EncodedTextReader strings)
        {
            string sourceID = strings.ReadString(r.ReadInt32());
            string qualifier = strings.ReadString(r.ReadInt32());
            string locationID = strings.ReadString(r.ReadInt32());
            return new PersistentTracepointLocation(sourceID, qualifier, locationID);
        }

        public override string ToString()
        {
            // Null parts become empty text, so ("a", null, "b") prints a::b.
            return SourceID + ":" + Qualifier + ":" + LocationID;
        }

        public void Serialize(PrimitiveWriter w, IStringTableWriter stringResolver)
        {
            w.WriteInt32(stringResolver.GetIdentifier(SourceID));
            w.WriteInt32(stringResolver.GetIdentifier(Qualifier));
            w.WriteInt32(stringResolver.GetIdentifier(LocationID));
        }

        /// <summary>
        /// Ignores Qualifier, so two locations that differ only there compare equal.
        /// </summary>
        public bool EqualsExceptModule(PersistentTracepointLocation other)
        {
            return SourceID == other.SourceID && LocationID == other.LocationID;
        }
    }
}

/// <summary>
/// Holds one event's icon, text, address, flags and optional sequence number, all encoded as
/// varints.
/// </summary>
public struct TraceEventData
{
    public TraceEventIcon Icon;
    public string Text;
    public ulong Address;
    public readonly TraceEventDataFlags Flags;
    public int Sequence;

    public TraceEventData(TraceEventIcon icon, string text, ulong address = 0, TraceEventDataFlags flags = TraceEventDataFlags.None)
    {
        // Sequence starts at 0, which Write treats as no sequence.
        this.Sequence = 0;
        Icon = icon;
        Text = text;
        Address = address;
        Flags = flags;
    }

    /// <summary>
    /// Address and Sequence are not counted here, so an event that has only an address has no
    /// content.
    /// </summary>
    public bool HasContent => !string.IsNullOrEmpty(Text) || Icon != default(TraceEventIcon) || Flags != default(TraceEventDataFlags);

    public void Write(PrimitiveWriter w)
    {
        // The HasSequence bit on disk follows Sequence, not the stored Flags. It is set only when
        // Sequence is positive, which tells Read whether a Sequence varint follows.
        var tagFlags = Flags;
        if(Sequence > 0)
            tagFlags|=TraceEventDataFlags.HasSequence;
        else tagFlags &= ~TraceEventDataFlags.HasSequence;

        // The field order must match Read: icon, text, address, flags, then the optional sequence.
        // A null Text is written as an empty string.
        w.WriteVarint((int)Icon, false);
        w.WriteVarString(Text ?? string.Empty);
        w.WriteVarint((long)Address, false);
        w.WriteVarint((int)tagFlags, false);
        if ((tagFlags & TraceEventDataFlags.HasSequence) != 0)
            w.WriteVarint(Sequence, false);
    }

    public static TraceEventData Read(ref ByteReader r)
    {
        var icon = (TraceEventIcon)(int)r.ReadVarint(false);
        var text = r.ReadVarString(null);
        ulong address = (ulong)r.ReadVarint(false);
        var flags = (TraceEventDataFlags)(int)r.ReadVarint(false);
        // The HasSequence bit read from the file stays in Flags, so HasContent is true for any event
        // that was written with a positive Sequence.
        TraceEventData ret = new TraceEventData(icon, text, address, flags);
        if ((flags & TraceEventDataFlags.HasSequence) != 0)
            ret.Sequence = (int)r.ReadVarint(false);
        return ret;
    }

}

/// <summary>
/// A window of Count bytes starting at Offset in a shared array; End is the exclusive end.
/// </summary>
public struct ByteSegment
{
    public readonly byte[] Array;
    public int Offset;
    public int Count;

    /// <summary>
    /// A null array, or a Count of zero or less, counts as no data.
    /// </summary>
    public bool HasData => Array != null && Count > 0;

    public ByteSegment(byte[] buffer, int offset, int count)
    {
        Array = buffer;
        Offset = offset;
        Count = count;
    }

    /// <summary>
    /// Sums all counts first so the output is allocated once, then copies each segment in sequence
    /// order. For example, segments of 3 and 2 bytes give a 5-byte array, and the second segment
    /// starts at index 3.
    /// </summary>
    public static byte[] Concatenate(IEnumerable<ByteSegment> ranges)
    {
        int totalLength = 0;

        // ToArray ensures both passes see the same segments, even when ranges is a lazy sequence.
        var arr = ranges.ToArray();
        foreach (var range in arr)
            totalLength += range.Count;

        int outIndex = 0;
        var outArr = new byte[totalLength];

        foreach (var range in arr)
        {
            // Array.Copy throws on a null Array or a range outside it, and a negative Count also
            // throws. A segment with null Array and Count 0 still reaches Array.Copy and throws
            // on the null.
            System.Array.Copy(range.Array, range.Offset, outArr, outIndex, range.Count);
            outIndex += range.Count;
        }

        return outArr;
    }

    /// <summary>
    /// Wraps the whole array as a single segment; a null array throws on arr.Length.
    /// </summary>
    public static ByteSegment[] FromArray(byte[] arr)
    {
        return new[] { new ByteSegment(arr, 0, arr.Length) };
    }

    public int End => Offset + Count;

    public override string ToString()
    {
        // Prints the offset and count, so Offset 16 with Count 4 gives [16..+4].
        return string.Format("[{0}..+{1}]", Offset, Count);
    }
}
