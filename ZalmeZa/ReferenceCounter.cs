/*
 * Counts live holders with atomic increments and decrements: each Acquire returns a handle that
 * adds one, and disposing the handle subtracts one.
 */
using MeldeTia;
using System;
using System.Threading;

public class ReferenceCounter
{
    int _RefCount;

    public override string ToString()
    {
        return _RefCount.ToString();
    }

    /// <summary>Increments the reference count until the returned handle is disposed.</summary>
    public CountHandle Acquire() => new CountHandle(this);

    public bool IsHeld => _RefCount != 0;

    public class CountHandle : IDisposable
    {
        ReferenceCounter _Owner;
        public readonly bool IsFirstHolder;

        public CountHandle(ReferenceCounter counter)
        {
            _Owner = counter;
            // True only for the handle that raised the count from 0 to 1.
            IsFirstHolder = Interlocked.Increment(ref _Owner._RefCount) == 1;
        }

        public void Dispose()
        {
            Interlocked.Decrement(ref _Owner._RefCount);
        }
    }
}
