/*
 * Presents a byte array as 64-bit integers: element i is bytes 8i to 8i+7 of the public buffer,
 * accessed with BitConverter in machine byte order, and Count rounds down to whole elements.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public class LongArrayView : IEnumerable<long>
{
    public readonly byte[] buffer;
    public const int ElementSize = 8;
    public LongArrayView(byte[] buffer)
    {
        this.buffer = buffer;
    }

    public LongArrayView(int itemCount) : this(new byte[itemCount * ElementSize])
    {
    }

    public int ByteLength => buffer.Length;

    public int Count => buffer.Length / ElementSize;

    public long this[int index]
    {
        get => BitConverter.ToInt64(buffer, index * ElementSize);
        // Each write allocates an 8-byte array and copies it into place at index * 8.
        set => BitConverter.GetBytes(value).CopyTo(buffer, index * ElementSize);
    }

    public long this[uint index]
    {
        get => BitConverter.ToInt64(buffer, (int)index * ElementSize);
        set => BitConverter.GetBytes(value).CopyTo(buffer, index * ElementSize);
    }

    public IEnumerator<long> GetEnumerator()
    {
        for (int i = 0; i < Count; i++)
            yield return this[i];
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
