/*
 * A trace hook whose calls the compiler drops unless GIGATRACE is defined.
 */
using System.Diagnostics;

public static class TraceLog
{
    [Conditional("GIGATRACE")]
    public static void WriteTrace(string file, int line, params object[] args)
    {
    }
}
