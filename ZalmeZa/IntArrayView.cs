/*
 * Presents a byte array as 32-bit integers without copying: element i occupies bytes 4i to 4i+3
 * and is read and written with BitConverter in the machine's byte order. ToByteArray hands back
 * the same array, so changes made through either side are shared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

public class IntArrayView : IEnumerable<int>
{
    private readonly byte[] Buffer;
    public const int ElementSize = 4;
    public IntArrayView(byte[] buffer)
    {
        Buffer = buffer;
    }

    public IntArrayView(int itemCount) : this(new byte[itemCount * ElementSize])
    {
    }

    /// <summary>
    /// Count rounds down, so a 10-byte buffer shows 2 elements and ignores the last 2 bytes.
    /// </summary>
    public int Count => Buffer.Length / ElementSize;

    public int ByteLength => Buffer.Length;

    public int this[int index]
    {
        get => BitConverter.ToInt32(Buffer, index * ElementSize);
        set => BitConverter.GetBytes(value).CopyTo(Buffer, index * ElementSize);
    }

    public int this[uint index]
    {
        get => BitConverter.ToInt32(Buffer, (int)index * ElementSize);
        set => BitConverter.GetBytes(value).CopyTo(Buffer, (long)index * ElementSize);
    }
    public byte[] ToByteArray() => Buffer;

    public static IntArrayView Wrap(byte[] data) => data != null ? new IntArrayView(data) : null;

    public int? ElementOrNull(int index)
    {
        if (index < 0 || index >= Count)
            return null;
        return this[index];
    }

    public IEnumerator<int> GetEnumerator()
    {
        for (int i = 0; i < Count; i++)
            yield return this[i];
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
