/*
 * Converts between byte offsets in a UTF-8 buffer and positions that count each encoded sequence
 * as one unit, skipping a leading byte order mark. Each conversion walks the buffer once, sequence
 * by sequence, while stepping through offsets that must be in ascending order. The sort methods
 * read several offsets per element through an accessor, sort and convert them, and write each
 * result back to its element and slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class Utf8Helper
{
    public const int BomLength = 3;

    /// <summary>Returns the length of the UTF-8 encoding byte sequence corresponding to the first byte. 1 for a single-byte sequence and for a continuation byte.</summary>
    public static int GetSequenceLength(byte firstByte)
    {
        // Counts the leading one bits: 0xE2 (1110 0010) gives 3 and a continuation byte 10xxxxxx
        // gives 1. Lead bytes with more than six leading ones are capped at 6.
        if (firstByte < 128)
            return 1;
        byte count = 1;
        byte bit = 0x40;
        while (count <= 6)
        {
            if ((firstByte & bit) == 0)
                return count;
            count++;
            bit >>= 1;
        }
        return 6;
    }

    public static int GetBomLength(byte[] file)
    {
        if (file.Length >= 3 && file[0] == 0xEF && file[1] == 0xBB && file[2] == 0xBF)
            return BomLength;
        return 0;
    }

    /// <summary>
    /// Turns byte offsets into sequence positions; edited holds the BOM plus the extra bytes of
    /// every sequence passed. Example: for bytes EF BB BF C3 A9 61, offsets 3 and 5 become 0 and 1.
    /// An offset inside a sequence maps to that sequence's position, and offsets past the end of
    /// the walk stay unchanged.
    /// </summary>
    public static void ShiftOffsets(byte[] file, int[] offsets)
    {
        if (file == null || offsets == null)
            return;
        int cur , edited;
        int index = 0;
        cur = edited = GetBomLength(file);

        while (cur < file.Length)
        {
            while (index < offsets.Length && offsets[index] <= cur)
                offsets[index++] -= edited;
            if (index >= offsets.Length)
                break;
            int wide = GetSequenceLength(file[cur]);
            int sz = wide < 1 ? 0 : (wide - 1);
            edited += sz;
            cur += sz;
            cur++;
        }
        while (index < offsets.Length && offsets[index] <= cur)
            offsets[index++] -= edited;
    }

    /// <summary>
    /// Records the element and slot each value came from, so the value can be written back after
    /// sorting.
    /// </summary>
    struct SortEntry
    {
        public int Value;
        public int ElementIndex;
        public int Slot;
    }

    private static void ShiftOffsets(byte[] file, SortEntry[] sortedOffsets)
    {
        if (file == null || sortedOffsets == null)
            return;
        int cur, edited;
        int index = 0;
        cur = edited = GetBomLength(file);

        while (cur < file.Length)
        {
            while (index < sortedOffsets.Length && sortedOffsets[index].Value <= cur)
                sortedOffsets[index++].Value -= edited;
            if (index >= sortedOffsets.Length)
                break;
            int wide = GetSequenceLength(file[cur]);
            int sz = wide < 1 ? 0 : (wide - 1);
            edited += sz;
            cur += sz;
            cur++;
        }
        while (index < sortedOffsets.Length && sortedOffsets[index].Value <= cur)
            sortedOffsets[index++].Value -= edited;
    }

    /// <summary>
    /// Count is the number of offset values each element holds; items are passed by ref so struct
    /// elements are updated in place.
    /// </summary>
    public interface ISortAccessor<T>
    {
        int Count { get; }
        int ReadValue(ref T item, int index);
        void WriteValue(ref T item, int index, int value);

    }

    public static void SortElements<T>(byte[] file, T[] offsets, ISortAccessor<T> accessor)
     {
        var records = new List<SortEntry>();
        records.Capacity = offsets.Length * 2;
        var c = accessor.Count;
        for (int i = 0; i < offsets.Length; i++)
        {
            for (int j = 0; j < c; j++)
            {
                records.Add(new SortEntry { Value = accessor.ReadValue(ref offsets[i], j), ElementIndex = i, Slot = j });
            }
        }
        // Sorted ascending because the conversion walk only moves forward through the offsets.
        records.Sort((a, b) => a.Value.CompareTo(b.Value));
        var sorted = records.ToArray();
        ShiftOffsets(file, sorted);
        foreach(var r in sorted)
        {
            accessor.WriteValue(ref  offsets[r.ElementIndex], r.Slot, r.Value);
        }
    }

    public static void SortElementsWithOffsets<T>(byte[] file, T[] offsets, ISortAccessor<T> accessor)
    {
        var records = new List<SortEntry>();
        records.Capacity = offsets.Length * 2;
        var c = accessor.Count;
        for (int i = 0; i < offsets.Length; i++)
        {
            for (int j = 0; j < c; j++)
            {
                records.Add(new SortEntry { Value = accessor.ReadValue(ref offsets[i], j), ElementIndex = i, Slot = j });
            }
        }
        // Same gathering and sorting as SortElements, but positions are turned into byte offsets;
        // rg lines up index by index with records.
        records.Sort((a, b) => a.Value.CompareTo(b.Value));
        var rg = records.Select(r => r.Value).ToArray();
        AdjustOffsets(file, rg);
        for (int i = 0; i < rg.Length; i++)
        {
            var r = records[i];
            accessor.WriteValue(ref offsets[r.ElementIndex], r.Slot, rg[i]);
        }
    }

    /// <summary>
    /// Inverse of ShiftOffsets: each position is compared with cur - edited, the position reached
    /// so far, and gains the bytes skipped before it. With EF BB BF C3 A9 61, positions 0 and 1
    /// become 3 and 5.
    /// </summary>
    public static void AdjustOffsets(byte[] file, int[] offsets)
    {
        if (file == null || offsets == null)
            return;
        int cur = 0;
        int edited = 0;
        int index = 0;

        if (file.Length >= 3 && file[0] == 0xEF && file[1] == 0xBB && file[2] == 0xBF)
        {
            cur = 3;
            edited = 3;
        }

        while (cur < file.Length)
        {
            while (index < offsets.Length && offsets[index] <= (cur - edited))
                offsets[index++] += edited;
            if (index >= offsets.Length)
                break;
            int wide = GetSequenceLength(file[cur]);
            int sz = wide < 1 ? 0 : (wide - 1);
            edited += sz;
            cur += sz;
            cur++;
        }
        while (index < offsets.Length && offsets[index] <= (cur - edited))
            offsets[index++] += edited;
    }

    /// <summary>
    /// Returns the byte offset where each line begins, starting just after any BOM; an empty buffer
    /// gives the single entry 0 and a null buffer gives none. Skipping continuation bytes cannot
    /// hide a newline, since those bytes are all 0x80 or above.
    /// </summary>
    public static int[] GetLineStartOffsets(byte[] file)
    {
        if (file == null)
            return new int[0];
        int cur = 0;
        if (file.Length >= 3 && file[0] == 0xEF && file[1] == 0xBB && file[2] == 0xBF)
            cur = 3;
        var lst = new List<int>();
        lst.Add(cur);
        for (; cur < file.Length; cur++)
        {
            if (file[cur] == '\n')
                lst.Add(cur + 1);
            int encoded = GetSequenceLength(file[cur]);
            int extra = encoded < 1 ? 0 : (encoded - 1);
            cur += extra;
        }
        return lst.ToArray();
    }
}
