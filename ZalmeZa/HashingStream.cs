/*
 * Stream wrapper that passes every byte read or written through a HashAlgorithm, building a hash
 * of the data as it streams; Finalize completes the computation and returns the digest.
 */
using System.IO;
using System.Security.Cryptography;

public class HashingStream: WrappedStream
{
    public HashingStream (HashAlgorithm hashAlgorithm, Stream underlyingStream, bool ownsUnderlyingStream) : base(underlyingStream, ownsUnderlyingStream)
    {
        this.hashAlgorithm = hashAlgorithm;
    }

    HashAlgorithm hashAlgorithm;

    /// <summary>
    /// Completes the transform with an empty final block, so call it once after all the data has
    /// passed.
    /// </summary>
    public byte[] Finalize()
    {
        this.hashAlgorithm.TransformFinalBlock(new byte[0], 0, 0);
        return hashAlgorithm.Hash;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        // Hashes only the c bytes actually read, so a short read adds no stale buffer contents.
        int c = base.Read(buffer, offset, count);
        hashAlgorithm.TransformBlock(buffer, offset, c, null, 0);
        return c;
    }
    public override void Write(byte[] buffer, int offset, int count)
    {
        hashAlgorithm.TransformBlock(buffer, offset, count, null, 0);
        base.Write(buffer, offset, count);
    }
}
