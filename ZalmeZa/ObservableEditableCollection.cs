/*
 * Event argument types for array changes: an abstract base with a protected constructor whose
 * nested Pair carries two arrays, and a change record holding the items, a starting index and a
 * reset flag.
 */
using System;

public abstract class PairedArrayEventArgs<T> : EventArgs
{
    protected PairedArrayEventArgs()
    {
    }

    public class Pair : PairedArrayEventArgs<T>
    {
        public readonly T[] First;
        public readonly T[] Second;
        public Pair(T[] first, T[] second)
        {
            First = first;
            Second = second;
        }
    }        
}

public class ArrayChangedEventArgs<T> : EventArgs
{
    public readonly T[] Items;
    public readonly int Index;
    public readonly bool IsReset;

    public ArrayChangedEventArgs(T[] items, int index, SortOrder order)
    {
        Items = items;
        Index = index;
        IsReset = order == SortOrder.Ascending;
    }
}
