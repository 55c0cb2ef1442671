/*
 * Wraps an IDisposable in a holder that disposes it on Dispose, unless TakeValue has already moved
 * it out.
 */
using System;
public class DisposableWrapper
{
    public class DisposableHolder<T1> : IDisposable where T1 : IDisposable
    {
        T1 heldValue;
        public T1 Value { get { return heldValue; } private set { heldValue = value; } }

        public DisposableHolder(T1 value)
        {
            Value = value;
        }
        public void Dispose() 
        {
            Value?.Dispose(); 
        }
        /// <summary>
        /// Clears the slot to default after reading it, so a later Dispose does nothing and the
        /// caller now owns the value.
        /// </summary>
        public T1 TakeValue()
        {
            var r = Value; Value = default(T1); 
            return r;
        }
    }

    /// <summary>
    /// Returns null for a null value, and a using statement accepts that.
    /// </summary>
    public static DisposableHolder<T1> Wrap<T1>(T1 value) where T1 : IDisposable
    {
        return value != null ? new DisposableHolder<T1>(value) : null;
    }
}
