/*
 * Reads 32-bit fields from a byte array of fixed-size records; an offset must leave four bytes
 * inside the record, so with 12-byte records offsets 0 to 8 pass, and record 2 at offset 4 reads
 * from byte 28.
 */
using System;

public class RecordBuffer
{
    private readonly byte[] _Data;
    private int _VariableSize;

    public RecordBuffer(byte[] data, int variableSize)
    {
        _Data = data;
        _VariableSize = variableSize;
    }

    public int RecordCount => _Data.Length / _VariableSize;
    public int ByteLength => _Data.Length;

    public int ReadFieldInt32(int index, int offset)
    {
        if (offset < 0 || offset > _VariableSize - 4)
            throw new Exception("Invalid offset");
        return BitConverter.ToInt32(_Data, (index * _VariableSize) + offset);
    }

    public byte[] GetBuffer() => _Data;
}
