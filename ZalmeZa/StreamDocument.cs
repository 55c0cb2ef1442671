/*
 * Presents a seekable stream as rows of cell.Area bytes, split into records of cell.Height bytes,
 * for the hex view. GetPosition turns a scroll request into a StreamPosition, the nested node that
 * reads its row from the shared stream on demand and steps by whole rows. Records can be
 * overwritten when editing is allowed, and bytes can be appended at the end. Both kinds of write
 * raise DataChanged with false. If an edit tag was given, the offsets of overwritten records are
 * remembered so GetChildren can attach that tag. Every read and write sets the shared stream's
 * Position before using it.
 */
using System.Collections.Generic;
using System;

public class StreamDocument : IRecordWriter, IIndexSource, IDisposable
{
    private readonly System.IO.Stream _Stream;
    private readonly bool _AllowEdit;
    private readonly IPresentable _EditTag;
    /// <summary>
    /// Stays null unless an edit tag is supplied, and the null-conditional calls below rely on
    /// that.
    /// </summary>
    private readonly HashSet<long> _ModifiedRows;

    public event EventHandler<StateChangedEventArgs> DataChanged; 


    public StreamDocument(System.IO.Stream stream, bool allowEditing = false,
        IPresentable editTag = null)
    {
        _Stream = stream;
        _AllowEdit = allowEditing;
        _EditTag = editTag;
        if (editTag != null)
            _ModifiedRows = new HashSet<long>();
    }

    public int DisplayWidth => 10;

    public INode2 GetPosition(ScrollTarget rq)
    {
        if (rq == null)
            throw new ArgumentNullException(nameof(rq));
        // An existing position keeps its logical index, and its byte offset is recomputed with the
        // request cell's Align.
        if (rq.Layout is StreamPosition addressFilter)
        {
            var w = rq.Cell;
            long newOffset = w.Align(addressFilter.LogicalIndex);

            return new StreamPosition(this, newOffset, addressFilter.LogicalIndex, rq.Cell);
        }

        double? offset = rq.Offset;
        if (offset.HasValue)
        {
            // The fraction is clamped to the range 0 to 1 and scaled by the stream length. For
            // example, 0.5 of 1000 bytes asks for 500, which is then aligned by the cell.
            double fraction = offset.GetValueOrDefault();
            if (fraction < 0)
                fraction = 0;
            if (fraction > 1)
                fraction = 1;
            long requestedOffset = (long) (fraction*_Stream.Length);
            if (requestedOffset > _Stream.Length)
                requestedOffset = _Stream.Length;
            var w = rq.Cell;
            long newOffset = w.Align(requestedOffset);

            return new StreamPosition(this, newOffset, requestedOffset, rq.Cell);
        }

        // A request with neither a position nor an offset starts at byte 0.
        return new StreamPosition(this, 0, 0, rq.Cell);
    }

    public void Dispose()
    {
        _Stream.Dispose();
    }

    public double GetRowCount(GridCell cell)
    {
        // The width is treated as at least 1 to avoid dividing by zero; 1000 bytes with an Area of
        // 16 give 62.5, rounded up to 63 rows.
        int width = cell.Area;
        if (width <= 1)
            width = 1;
        return Math.Ceiling(_Stream.Length / (double) width);
    }

    public void WriteRecord(INode2 start, int row, string text, bool hex)
    {
        if(!_AllowEdit)
            return;
        // The call returns quietly when editing is off, but throws when the start node is not a
        // StreamPosition.
        var startAllocation = (start as StreamPosition) ?? throw new Exception("Invalid starting position");

        // The record offset is the row start plus row times the record size, so row 2 of a row
        // starting at 64 with Height 4 writes at 72.
        long start2 = startAllocation.ByteOffset + (long) row*startAllocation.Kind.Height;
        int length = startAllocation.Kind.Height;
        if (hex)
        {
            //The hex text is read as a little-endian value: its last two digits form the first byte.
            if (text.Length != length * 2)
                throw new ArgumentException($"Hex string length must be {length*2} characters.");
            byte[] bytes = new byte[length];
            for (int i = 0; i < length; i++)
            {
                // With a record size of 2, the text "1A2B" gives byte 0 the value 0x2B and byte 1
                // the value 0x1A.
                string c = text.Substring(((length - i - 1) * 2), 2);
                bytes[i] = Convert.ToByte(c, 16);
            }
            _Stream.Position = start2;
            _Stream.Write(bytes, 0, bytes.Length);
        }
        else
        {
            if(text.Length!=length)
                throw new ArgumentException($"Text length must be {length} characters.");
            if (length > 1)
                throw new NotImplementedException("Text-mode editing is only supported for 1-byte words.");
            _Stream.Position = start2;
            // Only the low eight bits of the character are written.
            _Stream.WriteByte((byte)text[0]);
        }
        _ModifiedRows?.Add(start2);
        DataChanged?.Invoke(this, new StateChangedEventArgs(false));
    }

    public void WriteBytes(byte[] arr)
    {
        // The array is appended after the last byte, and this happens whether or not editing was
        // allowed.
        _Stream.Position = _Stream.Length;
        _Stream.Write(arr, 0, arr.Length);
        DataChanged?.Invoke(this, new StateChangedEventArgs(false));
    }

    private class StreamPosition : INode2
    {
        private readonly StreamDocument m_Owner;
        public readonly long ByteOffset;
        public readonly long LogicalIndex;
        private readonly GridCell r_Cell;

        public StreamPosition(StreamDocument owner, long newOffset, long newAddress, GridCell newView)
        {
            m_Owner = owner;
            ByteOffset = newOffset;
            LogicalIndex = newAddress;
            r_Cell = newView;
        }

        public string Label => string.Format("0x{0:X8}", ByteOffset);

        public GridCell Kind => r_Cell;

        public double Size
        {
            get
            {
                // This is the inverse of the fraction used in GetPosition: a logical index of 500
                // in 1000 bytes gives 0.5, and an empty stream gives 0.
                long length = m_Owner._Stream.Length;
                if (length > 0)
                    return LogicalIndex/(double) length;
                return 0;
            }
        }

        public HexDumpLine[] GetChildren()
        {
            m_Owner._Stream.Position = ByteOffset;
            int length = r_Cell.Area;
            byte[] row = new byte[length];
            // Near the end of the stream the read can return fewer bytes than Area, and the record
            // count is rounded up from that. With Height 4 and 10 bytes read, there are 3 records.
            int numItems = m_Owner._Stream.Read(row, 0, length);
            int count = (numItems + r_Cell.Height - 1)/r_Cell.Height;
            HexDumpLine[] results = new HexDumpLine[count];
            for (int i = 0; i < count; i++)
            {
                long item = ByteOffset + (long)i * r_Cell.Height;
                IPresentable st = null;
                if (m_Owner._ModifiedRows?.Contains(item)??false)
                    st = m_Owner._EditTag;
                results[i] = new HexDumpLine(row, i * r_Cell.Height, r_Cell.Height, st);
            }
            return results;
        }

        public INode2 GetChildAt(int rowDelta)
        {
            int rowLength = r_Cell.Area;
            long start = ByteOffset + (long)rowDelta * rowLength;
            // A start equal to the stream length is still accepted, so a position just past the
            // last byte can be created.
            if (start < 0 || start > m_Owner._Stream.Length)
                return null;
            return new StreamPosition(m_Owner, start, LogicalIndex + (long) rowDelta*rowLength, r_Cell);
        }

        public int? IndexOf(INode2 other)
        {
            if (other is StreamPosition fileOther)
            {
                // The row difference truncates toward zero and is clamped to the int range;
                // offsets 64 and 32 with an Area of 16 give 2.
                long row = (ByteOffset - fileOther.ByteOffset)/ r_Cell.Area;
                if(row > int.MaxValue)
                    return int.MaxValue;
                if(row<int.MinValue)
                    return int.MinValue;
                return (int) row;
            }
            return null;
        }
    }
}
