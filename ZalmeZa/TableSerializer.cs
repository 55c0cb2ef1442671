/*
 * Writes and reads tagged binary records in two shapes. A table is a tag byte, an Int32 entry
 * length, an Int32 byte count and the raw bytes. A blob is a tag byte, the ByteBitmask's Int32
 * length, an Int32 byte count and its compressed bytes. Readers reject a wrong tag first, and
 * TableReader can skip a table's payload and fetch it later from another byte source.
 */
using System;
using System.IO;
using System.Text;
using ZalmeZa.Parsing;
using MeldeTia.Collections;
using System.Collections.Generic;
using ZalmeZa.Documents;

public static class TableSerializer
{
    public static void WriteTable(BinaryWriter writer, byte[] raw, int entryLength)
    {
        writer.Write((byte)FormatTag.Table);
        writer.Write(entryLength);
        writer.Write(raw.Length);
        writer.Write(raw, 0, raw.Length);
    }

    public static void WriteBlob(BinaryWriter writer, ByteBitmask compressed)
    {
        writer.Write((byte)FormatTag.Blob);
        writer.Write(compressed.Length);
        var raw = compressed.GetBytes();
        writer.Write(raw.Length);
        writer.Write(raw);
    }

    public static void WriteIntTable(BinaryWriter writer, CompactArray<int> data)
    {
        // Each int takes four bytes in BitConverter's machine byte order, so three ints give a
        // 12-byte payload after the 9-byte header.
        byte[] raw = new byte[data.Length * 4];
        for (int i = 0; i < data.Length; i++)
        {
            BitConverter.GetBytes(data[i]).CopyTo(raw, i * 4);
        }
        WriteTable(writer, raw, 4);
    }

    public static IntArrayView ReadTable(BinaryReader reader)
    {
        int entryLength;

        var result = new IntArrayView(ReadTableBytes(reader, out entryLength));
        // The check runs after the bytes are read, so the stream is already past the table when
        // this throws.
        if (entryLength != 4)
            throw new Exception("Unexpected entry size: " + entryLength);
        return result;
    }

    public static TableReader OpenTableReader(BinaryReader reader)
    {
        return new TableReader(reader);
    }

    public static byte[] ReadTableBytes(BinaryReader reader, out int entryLength)
    {
        if (reader.ReadByte() != (byte)FormatTag.Table)
            throw new Exception("Unsupported format version");
        entryLength = reader.ReadInt32();
        int totalLength = reader.ReadInt32();
        // The byte count must be a whole number of entries: 12 bytes with entry length 4 passes,
        // but 10 does not.
        if (totalLength % entryLength != 0)
            throw new Exception(string.Format("Inconsistent table length: {0}/{1}", totalLength, entryLength));
        return reader.ReadBytes(totalLength);
    }

    public static ByteBitmask ReadBlob(BinaryReader reader)
    {
        if (reader.ReadByte() != (byte)FormatTag.Blob)
            throw new Exception("Unsupported format version");
        int count = reader.ReadInt32();
        int totalLength = reader.ReadInt32();
        var compressed = reader.ReadBytes(totalLength);
        return new ByteBitmask(count, compressed);
    }

    public class TableReader
    {
        int m_EntryLength;
        int m_TotalLength;
        long m_Offset;

        internal TableReader(BinaryReader reader)
        {
            if (reader.ReadByte() != (byte)FormatTag.Table)
                throw new Exception("Unsupported format version");
            m_EntryLength = reader.ReadInt32();
            m_TotalLength = reader.ReadInt32();
            if (m_TotalLength % m_EntryLength != 0)
                throw new Exception(string.Format("Inconsistent table length: {0}/{1}", m_TotalLength, m_EntryLength));
            // Remembers where the payload starts and moves the stream past it, so later records
            // can be read without loading this one.
            m_Offset = reader.BaseStream.Position;
            reader.BaseStream.Position += m_TotalLength;
        }

        public byte[] ReadFrom(IByteSource reader)
        {
            return reader.ReadBytes(m_Offset, m_TotalLength);
        }
    }

    private enum FormatTag
    {
        Table = 113,
        Blob = 114,
    }
}
