/*
 * Parses a byte stream of framed records, fed in arbitrary chunks, into DecodedRecord batches that
 * go to the event sink along with the location resolver. Each entry starts with a header byte that
 * is a fixed-size code, a short length, or 240 followed by an Int32 length; a record is a run of
 * entries ending in a Terminator. Bytes of an unfinished record are kept in _pending and joined
 * with the next Feed, and Reset drops them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public class RecordStreamReader : IBlockWriter2
{
    public const byte LargeLengthMarker = 240;

    private readonly IEventSink _sink;
    private readonly ILocationResolver _resolver;
    private readonly string _source;
    private int _pendingBytes;
    /// <summary>
    /// Holds a trailing partial record between Feed calls; only the first _pendingBytes bytes are
    /// valid.
    /// </summary>
    private byte[] _pending = new byte[1024];

    public RecordStreamReader(TaskDispatcher dispatcher, ILocationResolver resolver, IEventSink sink, string source)
    {
        _resolver = resolver;
        _sink = sink;
        _source = source;
    }

    /// <summary>
    /// Decodes every complete record in the pending bytes plus this chunk, dispatches them as one
    /// batch, and keeps the incomplete tail.
    /// </summary>
    public void Feed(int channel, byte[] data, int offset, int count)
    {
        if (count == 0)
            return;

        byte[] buffer;
        int position, end;
        if (_pendingBytes > 0)
        {
            int required = _pendingBytes + count;
            if (_pending.Length < required)
                Array.Resize(ref _pending, Math.Max(required, _pending.Length * 2));
            Buffer.BlockCopy(data, offset, _pending, _pendingBytes, count);
            _pendingBytes += count;
            buffer = _pending;
            position = 0;
            end = _pendingBytes;
        }
        else
        {
            buffer = data;
            position = offset;
            end = offset + count;
        }

        var records = new List<DecodedRecord>();
        try
        {
            while (true)
            {
                int start = position;
                DecodedRecord? record = TryReadRecord(buffer, ref position, end);
                if (!record.HasValue)
                {
                    // No advance means the record is incomplete, so stop and keep the tail; an
                    // advance with no record means a complete but unrecognised record, which is
                    // skipped.
                    if (position == start)
                        break;
                    continue;
                }
                records.Add(record.Value);
            }
        }
        catch (Exception ex)
        {
            // A negative length throws; the message goes to the sink, the rest of this buffer is
            // discarded, and records already decoded are still dispatched.
            _sink.Notify(ex.Message);
            position = end;
        }

        if (records.Count > 0)
            _sink.Dispatch(records.ToArray(), _resolver);

        int remaining = end - position;
        if (remaining > 0)
        {
            if (_pending.Length < remaining)
                Array.Resize(ref _pending, Math.Max(remaining, _pending.Length * 2));
            Buffer.BlockCopy(buffer, position, _pending, 0, remaining);
            _pendingBytes = remaining;
            return;
        }

        _pendingBytes = 0;
    }

    /// <summary>
    /// Body size for fixed-size codes; -1 means the code byte is itself a length or the
    /// large-length marker.
    /// </summary>
    private int GetFixedSize(WireCode type)
    {
        switch (type)
        {
            case WireCode.Reserved1:
                return 4;
            case WireCode.Reserved2:
                return 8;
            case WireCode.Reserved3:
                return 4;
            case WireCode.Reserved4:
                return 8;
            case WireCode.Terminator:
                return 0;
            default:
                return -1;
        }
    }

    /// <summary>
    /// On success, moves position past the header only and returns the code with the body size in
    /// bodyLength; returns null without moving position when the header or body is not fully in
    /// range.
    /// </summary>
    private WireCode? TryReadHeader(byte[] data, ref int position, int end, out int bodyLength)
    {
        bodyLength = 0;
        if (position >= end)
            return null;

        byte code = data[position];
        WireCode type = (WireCode)code;
        int fixedSize = GetFixedSize(type);
        if (fixedSize != -1)
        {
            if (position + 1 + fixedSize > end)
                return null;
            position = position + 1;
            bodyLength = fixedSize;
            return type;
        }

        int length, headerSize;
        if (code == LargeLengthMarker)
        {
            if (position + 5 > end)
                return null;
            length = BitConverter.ToInt32(data, position + 1);
            headerSize = 5;
        }
        else
        {
            length = code;
            headerSize = 1;
        }

        if (length < 0)
            throw new InvalidDataException(string.Format("Invalid record length {0}", length));

        // Comparing by subtraction keeps a large Int32 length from overflowing position plus
        // length.
        if (length > end - position - headerSize)
            return null;

        position = position + headerSize;
        bodyLength = length;
        return type;
    }

    /// <summary>
    /// Returns null with position unchanged until the record's Terminator is in range; after that,
    /// position moves past the whole record even if its layout is rejected.
    /// </summary>
    public DecodedRecord? TryReadRecord(byte[] data, ref int position, int end)
    {
        int cursor = position;
        int terminatorOffset;
        var artifacts = new List<Artifact>();

        while (true)
        {
            int length;
            WireCode? type = TryReadHeader(data, ref cursor, end, out length);
            if (!type.HasValue)
                return null;

            var body = new ByteSegment(data, cursor, length);
            cursor += length;
            if (type.Value == WireCode.Terminator)
            {
                // Terminator has no body, so this is its code byte.
                terminatorOffset = cursor - 1;
                break;
            }
            artifacts.Add(new Artifact(type.Value, body));
        }

        position = cursor;
        if (artifacts.Count < 2)
            return null;

        ulong id = 0;
        string fileName = null;
        int line = 0;
        ulong address = ulong.MaxValue;
        int payloadStart = -1;

        // File form: a first entry whose header byte is under 241 (a short length or the 240
        // marker), then a 4-byte Reserved1 line and an 8-byte Reserved2 id.
        if (artifacts.Count >= 3 &&
            (byte)artifacts[0].Type < 241 &&
            artifacts[1].Type == WireCode.Reserved1 &&
            artifacts[2].Type == WireCode.Reserved2)
        {
            fileName = Encoding.UTF8.GetString(artifacts[0].Body.Array, artifacts[0].Body.Offset, artifacts[0].Body.Count);
            line = BitConverter.ToInt32(artifacts[1].Body.Array, artifacts[1].Body.Offset);
            id = BitConverter.ToUInt64(artifacts[2].Body.Array, artifacts[2].Body.Offset);
            payloadStart = artifacts[2].Body.End;
        }
        else if ((artifacts[0].Type == WireCode.Reserved3 || artifacts[0].Type == WireCode.Reserved4) &&
            artifacts[1].Type == WireCode.Reserved2)
        {
            // Address form: a 4-byte Reserved3 or 8-byte Reserved4 address, then a Reserved2 id.
            if (artifacts[0].Type == WireCode.Reserved3)
                address = BitConverter.ToUInt32(artifacts[0].Body.Array, artifacts[0].Body.Offset);
            else
                address = BitConverter.ToUInt64(artifacts[0].Body.Array, artifacts[0].Body.Offset);
            id = BitConverter.ToUInt64(artifacts[1].Body.Array, artifacts[1].Body.Offset);
            payloadStart = artifacts[1].Body.End;
        }
        else
        {
            return null;
        }

        byte[] payload = null;
        // The payload is the raw bytes of any entries between the id and the Terminator, headers
        // included.
        if (payloadStart > 0 && payloadStart <= terminatorOffset)
            payload = MeldeTia.Tools.DataExtensions.Slice(data, payloadStart, terminatorOffset - payloadStart);

        // The address form is chosen whenever an address was read; otherwise file and line are
        // used.
        GigatraceLocation location = address != ulong.MaxValue
            ? new GigatraceLocation(null, 0, address)
            : new GigatraceLocation(fileName, line, ulong.MaxValue);
        return new DecodedRecord(location, id, payload, _source);
    }

    /// <summary>
    /// Drops any buffered partial record, so the next Feed parses its chunk from its first byte.
    /// </summary>
    public void Reset()
    {
        _pendingBytes = 0;
    }
}
