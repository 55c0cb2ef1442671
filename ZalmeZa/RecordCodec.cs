/*
 * Decodes one record from a segment of machine words whose arguments are described by two-bit tags
 * packed into descriptor words, read from the segment's end backwards. ParseArgs turns the tags
 * into argument offsets and lengths in stream order. DecodeRecord reads either a file name, line
 * and id or an address and id from the leading arguments. BuildPayload re-frames the remaining
 * arguments with length prefixes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public static class RecordCodec
{
    private const int TagEnd = 0;
    private const int TagSingle = 1;
    private const int TagDouble = 2;
    private const int TagVariable = 3;

    /// <summary>
    /// Any wordSize other than 4 reads 8 bytes; BitConverter uses machine byte order.
    /// </summary>
    private static ulong ReadWord(byte[] data, int offset, int wordSize)
    {
        if (wordSize == 4)
            return BitConverter.ToUInt32(data, offset);
        return BitConverter.ToUInt64(data, offset);
    }

    private static List<RawArg> ParseArgs(ByteSegment segment, int wordSize)
    {
        var result = new List<RawArg>();
        int count = segment.Count;
        int start = segment.Offset;
        byte[] data = segment.Array;
        if (count == 0)
            return result;

        // Two bits per tag: 16 tags per 4-byte word, 32 per 8-byte word.
        int tagsPerWord = wordSize * 8 / 2;
        int descriptorOffset = start + count - wordSize;
        int limit = descriptorOffset;

        while (descriptorOffset >= start)
        {
            ulong descriptor = ReadWord(data, descriptorOffset, wordSize);
            int nextDescriptor = -1;
            var group = new List<RawArg>();
            // Word index just below the current descriptor, counted from start; for example,
            // 8-byte words in a 24-byte segment start at index 1.
            int index = (limit - start) / wordSize - 1;

            for (int i = 0; i < tagsPerWord; i++)
            {
                // Tags are taken low bits first; descriptor 5 gives tags 1, 1, then 0, so from
                // index 1 it records words 1 and 0 and stops.
                int tag = (int)(descriptor & 3UL);
                descriptor >>= 2;
                if (tag == TagEnd)
                    break;

                if (tag == TagSingle)
                {
                    // A tag needing words below start ends the group instead of reading outside
                    // the segment.
                    if (index < 0)
                        break;
                    group.Add(new RawArg(start + index * wordSize, wordSize, false));
                    index--;
                }
                else if (tag == TagDouble)
                {
                    if (index - 1 < 0)
                        break;
                    group.Add(new RawArg(start + (index - 1) * wordSize, wordSize * 2, false));
                    index -= 2;
                }
                else if (tag == TagVariable)
                {
                    if (index < 0)
                        break;
                    ulong header = ReadWord(data, start + index * wordSize, wordSize);
                    int shift = wordSize == 4 ? 2 : 3;
                    // The header's top 2 bits (4-byte words) or 3 bits (8-byte words) hold leading
                    // padding and the rest the padded length; for example, 0x40000008 with 4-byte
                    // words gives padding 1 and length 7 over 2 words.
                    int padding = (int)(header >> (wordSize * 8 - shift));
                    int paddedLength = (int)((long)header & ((1L << (wordSize * 8 - shift)) - 1L));
                    int length = paddedLength - padding;
                    int words = (paddedLength + wordSize - 1) / wordSize;
                    if (index - words < 0)
                        break;
                    group.Add(new RawArg(start + (index - words) * wordSize + padding, length, true));
                    index -= 1 + words;
                }
            }

            // Words still below the group hold the next, earlier descriptor, which also becomes
            // the new limit.
            if (index >= 0)
            {
                nextDescriptor = start + index * wordSize;
                limit = nextDescriptor;
            }

            // Groups are collected highest word first, so reversing and prepending keeps ascending
            // offset order.
            group.Reverse();
            result.InsertRange(0, group);
            if (nextDescriptor < 0)
                break;
            descriptorOffset = nextDescriptor;
        }

        return result;
    }

    /// <summary>
    /// Fewer than two arguments give default(DecodedRecord); a variable-size first argument with at
    /// least two more means file name, line and id, and otherwise the layout is address and id.
    /// </summary>
    public static DecodedRecord DecodeRecord(ByteSegment segment, int wordSize, string source)
    {
        List<RawArg> args = ParseArgs(segment, wordSize);
        if (args.Count < 2)
            return default(DecodedRecord);

        if (args.Count >= 3 && args[0].IsVariableSize)
        {
            string fileName = Encoding.UTF8.GetString(segment.Array, args[0].Offset, args[0].Length);
            int line = (int)args[1].ReadUInt64(segment);
            ulong id = args[2].ReadUInt64(segment);
            byte[] payload = BuildPayload(segment, args, 3);
            // ulong.MaxValue in Address marks the file-and-line form, as in RecordStreamReader.
            return new DecodedRecord(new GigatraceLocation(fileName, line, ulong.MaxValue), id, payload, source);
        }

        ulong address = args[0].ReadUInt64(segment);
        ulong recordId = args[1].ReadUInt64(segment);
        byte[] rest = BuildPayload(segment, args, 2);
        return new DecodedRecord(new GigatraceLocation(null, 0, address), recordId, rest, source);
    }

    /// <summary>
    /// Lengths under 240 get a one-byte prefix and longer ones get the byte 240 followed by a
    /// 4-byte Int32; for example, a 300-byte argument is written as 240, four length bytes, then
    /// 300 data bytes.
    /// </summary>
    private static byte[] BuildPayload(ByteSegment segment, List<RawArg> args, int firstIndex)
    {
        using (var stream = new MemoryStream())
        {
            using (var writer = new BinaryWriter(stream))
            {
                for (int i = firstIndex; i < args.Count; i++)
                {
                    RawArg arg = args[i];
                    if (arg.Length < RecordStreamReader.LargeLengthMarker)
                    {
                        writer.Write((byte)arg.Length);
                    }
                    else
                    {
                        writer.Write(RecordStreamReader.LargeLengthMarker);
                        writer.Write(arg.Length);
                    }
                    writer.Write(segment.Array, arg.Offset, arg.Length);
                }
            }
            return stream.ToArray();
        }
    }

    private record struct RawArg(int Offset, int Length, bool IsVariableSize)
    {
        public ulong ReadUInt64(ByteSegment segment)
        {
            // Four-byte values are zero-extended; any other length throws
            // InvalidOperationException.
            if (Length == 8)
                return BitConverter.ToUInt64(segment.Array, Offset);
            if (Length == 4)
                return BitConverter.ToUInt32(segment.Array, Offset);
            throw new InvalidOperationException(string.Format("Cannot read UInt64 from RawArg with length {0}", Length));
        }
    }
}
