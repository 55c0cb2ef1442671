/*
 * Copies bytes from one stream to another through a reusable buffer and raises Progress with the
 * copied and total counts after each chunk is written. The static overload creates a new instance
 * and buffer for each call and subscribes the optional callback before copying.
 */
using System;
using System.IO;
using System.Security.Cryptography;

public class CopyProgress 
{
    public const int BufferSize = 262144;
    readonly byte[] buffer;
    public delegate void CopyProgressCallback(long copied, long total);
    public event CopyProgressCallback Progress;

    /// <summary>
    /// A buffer passed in sets the chunk size; without one, each instance allocates 262144 bytes.
    /// </summary>
    public CopyProgress(byte[] buf = null)
    {
        this.buffer = buf ?? new byte[BufferSize];
    }

    /// <summary>
    /// A negative maxLength means source.Length, which needs a source that supports Length. The
    /// copy ends at maxLength or when Read returns zero, and the return value is the number of
    /// bytes actually copied, which may be less than maxLength.
    /// </summary>
    public long CopyTo(Stream source, Stream destination, long maxLength = -1)
    {
        if (maxLength < 0)
            maxLength = source.Length;

        long l = 0;
        while (l < maxLength)
        {
            // The buffer length caps each chunk, so the int cast holds; with 600000 bytes left and
            // a 262144-byte buffer, this reads 262144.
            long toCopy = Math.Min(buffer.Length, maxLength - l);
            int read = source.Read(buffer, 0, (int)toCopy);
            if (read <= 0)
                break;
            destination.Write(buffer, 0, read);
            l += read;
            Progress?.Invoke(l, maxLength);
        }
        return l;
    }

    public static long CopyTo(Stream source, Stream destination, CopyProgressCallback cb = null, long maxLength = -1)
    {
        var streamCopy = new CopyProgress();
        if (cb != null)
            streamCopy.Progress += cb;
        return streamCopy.CopyTo(source, destination, maxLength);
    }
}
