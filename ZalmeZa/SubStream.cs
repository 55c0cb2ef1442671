/*
 * Exposes a byte window of a parent stream, starting at a fixed offset and either of fixed length
 * or, with a negative length, running to the parent's end. Reads are shortened and writes rejected
 * at the window edge using a position counter kept in step by Read, Write and the Position setter,
 * while the Position getter is derived from the parent.
 */
using System;
using System.IO;

public class SubStream : AreaStreamBase
{
    private Stream _Parent;
    private readonly long _Offset;
    private readonly long _Length;
    private readonly bool _DisposeParent;
    private long _Position;

    public SubStream(Stream parent, long offset, long length, string name, bool disposeParent)
    {
        _Parent = parent;
        _Offset = offset;
        _Length = length;
        _DisposeParent = disposeParent;
        // A fixed window must fit inside the parent; offset 900 with length 200 in a 1000-byte
        // parent throws.
        if (_Length >= 0 && _Offset + _Length > parent.Length)
            throw new Exception(string.Format("The {0} area extends beyond the end of outer stream ({1}+{2} > {3})", name, _Offset, _Length, parent.Length));
        _Parent.Position = offset;
    }

    public override bool CanRead => _Parent.CanRead;

    public override bool CanWrite => _Parent.CanWrite;

    public override long Length => _Length < 0 ? _Parent.Length - _Offset : _Length;

    public override long Position
    {
        get => _Parent.Position - _Offset;
        set => _Parent.Position = _Offset + (_Position = value);
    }

    public override void Flush()
    {
        _Parent.Flush();
    }

    /// <summary>
    /// A negative limit means no bound. Example: limit 100, position 90, count 20 returns 10;
    /// position 101 throws.
    /// </summary>
    public static int ClampLength(int count, long position, long limit)
    {
        if (count < 0)
            throw new ArgumentException("Length cannot be negative");
        if (limit < 0)
            return count;
        if (position > limit)
            throw new ArgumentException(string.Format("Existing position ({0}) is outside the archive bounds (0..{1})", position, limit));
        if (position + count > limit)
            return (int)(limit - position);
        return count;
    }

    private int ClampLength(int count)
    {
        return ClampLength(count, _Position, _Length);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int done = _Parent.Read(buffer, offset, ClampLength(count));
        if (done >= 0)
            _Position += done;
        return done;
    }

    /// <summary>
    /// Only open-ended windows can change size; the parent's length becomes value plus the window
    /// offset.
    /// </summary>
    public override void SetLength(long value)
    {
        if (_Length >= 0)
            throw new NotSupportedException("Cannot truncate streams with fixed length");
        _Parent.SetLength(value + _Offset);
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        // A write that would cross the window edge throws before any byte reaches the parent.
        if (ClampLength(count) != count)
            throw new Exception(string.Format("Cannot write {0} bytes at offset {1}", count, _Position));
        _Parent.Write(buffer, offset, count);
        _Position += count;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing && _DisposeParent)
            _Parent.Dispose();
    }
}
