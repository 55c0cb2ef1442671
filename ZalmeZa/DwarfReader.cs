/*
 * Reads fixed-width integers, LEB128 values, target-sized pointers and raw bytes from a bounded
 * window of a stream, with a flag that controls byte reversal. The constructor moves the stream to
 * the window start and fixes the end position that AtEnd compares against. With UnknownLength it
 * first reads a ULEB128 length prefix, and the window then begins right after that prefix. Every
 * read advances the underlying stream, so the reader and any other holder of that stream share one
 * position. CreateSubReader wraps a byte array with the same pointer size, byte order and 64-bit
 * flag.
 */
using System;
using System.IO;

public class DwarfReader {
    private System.IO.Stream stream;
    private long endPosition;
    private int pointerSize;
    private bool reverseByteOrder;
    public readonly bool Is64Bit;
    private byte[] scratchBuffer;
    /// <summary>
    /// Length sentinel that tells the constructor to take the window length from a ULEB128 prefix
    /// at the offset.
    /// </summary>
    public const long UnknownLength = -2L;
    public long Position {
        get {
            return stream.Position;
        }
        set {
            stream.Position = value;
        }
    }
    public DwarfReader(System.IO.Stream source, long offset, long length, int ptrSize, bool reverse, bool is64Bit) {
        source.Position = offset;
        stream = source;
        pointerSize = ptrSize;
        reverseByteOrder = reverse;
        Is64Bit = is64Bit;
        // With a prefix, the window starts after the prefix: if the prefix is one byte at offset
        // 100 with value 20, the window is 101 to 121.
        if (length == -2L) {
            endPosition = long.MaxValue;
            length = (long)ReadUnsignedLeb128();
            offset = source.Position;
        }
        // Clamped to the stream length, so a declared length that runs past the stream never puts
        // AtEnd past the real end.
        endPosition = System.Math.Min(offset + length, source.Length);
    }
    public DwarfReader(byte[] data, int ptrSize, bool reverse, bool is64Bit) : this(new System.IO.MemoryStream(data), 0L, data.Length, ptrSize, reverse, is64Bit) {
    }
    /// <summary>
    /// The returned array is the shared 8-byte scratch buffer, so the next read overwrites it and
    /// callers must decode it right away. Requests over 8 bytes throw, and short reads throw
    /// IOException.
    /// </summary>
    private byte[] ReadRaw(int count) {
        if (count > 8) {
            throw new System.Exception("Read request too large: " + count.ToString());
        }
        byte[] buffer = scratchBuffer ?? (scratchBuffer = new byte[8]);
        if (stream.Read(buffer, 0, count) != count) {
            throw new System.IO.IOException(string.Format("End of section reached while trying to read {0} bytes", count));
        }
        EndianHelper.ReverseIfNeeded(reverseByteOrder, buffer, 0, count);
        return buffer;
    }
    public ulong ReadUlong() {
        return System.BitConverter.ToUInt64(ReadRaw(8), 0);
    }
    public uint ReadUint() {
        return System.BitConverter.ToUInt32(ReadRaw(4), 0);
    }
    public ushort ReadUshort() {
        return System.BitConverter.ToUInt16(ReadRaw(2), 0);
    }
    public long ReadLong() {
        return System.BitConverter.ToInt64(ReadRaw(8), 0);
    }
    public int ReadInt() {
        return System.BitConverter.ToInt32(ReadRaw(4), 0);
    }
    public short ReadShort() {
        return System.BitConverter.ToInt16(ReadRaw(2), 0);
    }
    public long ReadSignedLeb128() {
        return BinaryStreamReader.ReadSLeb128(stream);
    }
    public ulong ReadUnsignedLeb128() {
        return BinaryStreamReader.ReadULeb128(stream);
    }
    /// <summary>
    /// Pointer width is fixed at construction; only 2, 4 and 8 are accepted.
    /// </summary>
    public ulong ReadPointer() {
        ulong value;
        switch (pointerSize) {
        case 2:
            value = ReadUshort();
            break;
        case 4:
            value = ReadUint();
            break;
        case 8:
            value = ReadUlong();
            break;
        default:
            throw new System.NotSupportedException("Invalid pointer size: " + pointerSize.ToString());
        }
        return value;
    }
    public bool AtEnd {
        get {
            return stream.Position >= endPosition;
        }
    }
    internal void Skip(int count) {
        stream.Position += count;
    }
    internal void SkipUnsignedLeb128() {
        ReadUnsignedLeb128();
    }
    /// <summary>
    /// When the stream is exhausted, ReadByte gives -1, and the cast turns that into 255.
    /// </summary>
    public byte ReadOpcode() {
        return (byte)stream.ReadByte();
    }
    /// <summary>
    /// Unlike ReadRaw, this allocates a fresh array that the caller owns.
    /// </summary>
    public byte[] ReadExactBytes(int count) {
        byte[] result = new byte[count];
        if (stream.Read(result, 0, count) != count) {
            throw new System.IO.IOException(string.Format("Reached the end of buffer while trying to read {0} bytes", count));
        }
        return result;
    }
    public DwarfReader CreateSubReader(byte[] data) {
        return new DwarfReader(data, pointerSize, reverseByteOrder, Is64Bit);
    }
}
