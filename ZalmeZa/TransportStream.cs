/*
 * Non-seekable Stream over an IStreamPair that forwards Read and Write to the transport, with read
 * and write ability fixed at construction. Length, Position, Seek and SetLength throw
 * NotSupportedException, and Flush does nothing. Disposing it also disposes the transport, but
 * only when it was built as the owner.
 */
using System;
using System.IO;
using System.Net.Sockets;

public class TransportStream : Stream 
{
    readonly bool canRead, canWrite;
    bool ownsTransport;
    public IStreamPair Transport;

    public TransportStream(IStreamPair transport, bool ownsTransport, bool canRead, bool canWrite)
    {
        Transport = transport; this.canRead = canRead; this.canWrite = canWrite; this.ownsTransport = ownsTransport;
    }

    public override bool CanRead { get { return canRead; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanWrite{ get { return canWrite; } }

    public override long Length
    {
        get { throw new NotSupportedException(); }
    }
    public override long Position
    {
        get
        {
            throw new NotSupportedException(); 
        }
        set
        {
            throw new NotSupportedException();
        }
    }
    public override void Flush()
    {
    }
    public override int Read(byte[] buf, int off, int req)
    {
        // Returns whatever count the transport reports; over SocketTransport, that is the full
        // request unless the peer closes.
        return Transport.Read(buf, off, req);
    }

    public override long Seek(long off, SeekOrigin seek)
    {
        throw new NotSupportedException();
    }
    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }
    public override void Write(byte[] buf, int off, int req)
    {
        Transport.Write(buf, off, req);
    }
    protected override void Dispose(bool d)
    {
        base.Dispose(d);
        if (this.ownsTransport) {
            Transport.Dispose();
        }
    }
}
