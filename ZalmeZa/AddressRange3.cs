/*
 * Holds a nested range type made of two read-only unsigned 64-bit values, a start and an end.
 */
using System;

public class AddressRange3
{
    public class OffsetRange : AddressRange3
    {
        public readonly UInt64 Start;
        public readonly UInt64 End;

        public OffsetRange(ulong start, ulong end)
        {
            Start = start;
            End = end;
        }
    }
}
