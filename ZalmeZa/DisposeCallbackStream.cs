/*
 * Stream wrapper that passes the wrapped stream to a callback when it is disposed, before the base
 * wrapper applies its ownership-based disposal.
 */
using System.IO;

public class DisposeCallbackStream: WrappedStream
{
    public delegate void StreamDisposeCallback(Stream underlyingStream);
    readonly StreamDisposeCallback callback;
    readonly Stream stream;

    public DisposeCallbackStream(Stream underlyingStream, bool own, StreamDisposeCallback callback) : base(underlyingStream, own)
    {
        stream = underlyingStream;
        this.callback = callback;
    }
    /// <summary>
    /// The callback runs only when d is true, and it runs before base.Dispose, so the stream is
    /// still open even when this wrapper owns it.
    /// </summary>
    protected override void Dispose(bool d)
    {
        if (d)
            callback?.Invoke(stream);
        base.Dispose(d);
    }
}
