/*
 * Adapts an IBlockWriter as a write-only Stream: each Write passes its buffer range straight to
 * WriteBlock, while reading, seeking, Length and Position throw NotSupportedException.
 */
using System;
using System.IO;

public class SinkStream : Stream
{
    private IBlockWriter _AFW;
    private readonly bool _DisposeStream;

    public SinkStream(IBlockWriter afw, bool autoDisposeStream)
    {
        _AFW = afw;
        _DisposeStream = autoDisposeStream;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The block writer is disposed only when the constructor was told to, after the base
        // stream cleanup.
        if (_DisposeStream)
            DisposeHelper.Dispose(ref _AFW);
    }

    public override bool CanRead => false;

    public override bool CanSeek => false;

    public override bool CanWrite => true;

    public override long Length =>
        throw new NotSupportedException();

    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    /// <summary>
    /// Nothing is buffered here, so there is nothing to flush.
    /// </summary>
    public override void Flush()
    {
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException();
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
	    throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        _AFW.WriteBlock(buffer, offset, count);
    }
}
