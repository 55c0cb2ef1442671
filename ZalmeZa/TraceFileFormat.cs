/*
 * Carries an exception with a writable Handled flag, and declares a parameterless trace format
 * exception.
 */
using System;

public class ExceptionEventArgs : EventArgs
{
    public Exception Error;
    public bool Handled;

    public ExceptionEventArgs(Exception error, bool handled)
    {
        Error = error;
        Handled = handled;
    }
}

public class TraceFormatException : Exception
{
    public TraceFormatException()
    {
    }
}
