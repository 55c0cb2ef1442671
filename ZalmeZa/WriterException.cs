/*
 * An Exception subclass whose only constructor takes a message and passes it to the base.
 */
using System;

public class WriterException : Exception
{
    public WriterException(string message) : base(message)
    {
    }
}
