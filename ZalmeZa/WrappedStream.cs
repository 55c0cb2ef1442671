/*
 * Pass-through Stream over another stream that it may own. When no stream is held, most members
 * fall back to defaults: readable and writable, length and position 0, and writes that do nothing.
 * It reports CanSeek as false and throws on Seek, but Position still forwards to the inner stream.
 * HashingStream and DisposeCallbackStream build on it.
 */
using System;
using System.IO;
using System.Security.Cryptography;

public class WrappedStream: Stream
{
    Stream baseStream;
    bool ownsStream;

    public WrappedStream(Stream underlyingStream, bool own)
    {
        baseStream = underlyingStream;
        ownsStream = own;
    }

    public override bool CanRead { get { return baseStream?.CanRead ?? true; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanWrite{ get { return baseStream?.CanWrite ?? true; } }
    public override long Length{ get { return baseStream?.Length ?? 0; } }
    public override long Position { get { return baseStream?.Position ?? 0; } set {if (baseStream != null) baseStream.Position = value; } }

    public override void Flush()
    {
        baseStream?.Flush();
    }
    public override int Read(byte[] buffer, int offset, int count)
    {
        // Read has no null check, unlike the other members, so it needs a held stream.
        return baseStream.Read(buffer, offset, count);
    }
    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException();
    }
    public override void SetLength(long value)
    {
        baseStream?.SetLength(value);
    }
    public override void Write(byte[] buffer, int offset, int count)
    {
        baseStream?.Write(buffer, offset, count);
    }
    /// <summary>
    /// An owned inner stream is disposed through DisposeHelper.Dispose, which nulls baseStream
    /// first and swallows exceptions. Afterwards the forwarding members use their fallbacks and
    /// Read throws; an inner stream that is not owned stays open.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (ownsStream)
            DisposeHelper.Dispose(ref baseStream);
    }
}
