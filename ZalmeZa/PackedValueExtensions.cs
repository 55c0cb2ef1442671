/*
 * Reads and writes 64-bit integers as variable-length bytes: seven value bits per byte, lowest
 * group first, with the high bit marking that another byte follows. Unsigned 300 becomes 0xAC
 * 0x02.
 */
using System;
using MeldeTia.Collections;

public static class PackedValueExtensions
{
    public static long ReadPackedInt64(this byte[] buffer, ref int offset, bool isSigned)
    {
        long value = 0;
        int countOfShiftedBits = 0;
        while (true)
        {
            if (offset >= buffer.Length)
                throw new Exception("Reached the end of buffer while trying to read a packed value");

            byte b = buffer[offset++];
            value |= (long)(b & 0x7F) << countOfShiftedBits;

            if ((b & 0x80) == 0) break;
            countOfShiftedBits += 7;
        }
        // For signed values, bit 6 of the last byte is the sign and is copied into all higher
        // bits, so a single 0x7F reads as -1.
        if(isSigned && 0 != (value & (1L << (countOfShiftedBits + 6))))
            value |= ~((1L << (countOfShiftedBits + 6)) - 1);
        return value;
    }

    public static void WritePackedInt64(this CompactArray<byte> array, long value, bool isSigned)
    {
        while (true)
        {
            byte b = (byte)(value & 0x7F);
            bool hasMoreBits;
            if (isSigned)
            {
                value >>= 7;
                // Signed writing stops once the remainder is 0 with bit 6 clear, or -1 with bit 6
                // set, so 64 needs the two bytes 0xC0 0x00.
                hasMoreBits = ((value != 0 || 0 != (b & 0x40)) && (value != -1 || 0 == (b & 0x40)));
            }
            else
            {
                value = (long)((ulong)value >> 7);
                hasMoreBits = value != 0;
            }
            if (hasMoreBits)
                b |= 0x80;
            array.Add(b);
            if (!hasMoreBits)
                break;
        }
    }
}
