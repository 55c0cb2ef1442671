/*
 * Declares an exception naming a file with unsaved edits, and a version struct holding a label,
 * stamps and flags.
 */
using System;

public class UnsavedChangesException : Exception
{
    public readonly string FileName;
    public UnsavedChangesException(string filename)
        : base(filename + " has unsaved changes and cannot be automatically edited. Please save it and reload your project.")
    {
        FileName = filename;
    }
}
public struct FileVersion
{

    public string Label;
    /// <summary>
    /// NoStamp is one below ulong.MaxValue. IsUnset holds only for that exact value, so a default
    /// struct with Stamp 0 counts as set.
    /// </summary>
    public const ulong NoStamp = 18446744073709551615L - 1;
    public bool IsUnset { get { return Stamp == NoStamp; } }
    public ulong Stamp;
    public ulong FirstStamp;
    public ulong LastStamp;
    public ulong Flags;
    public override string ToString()
    {
        return Label;
    }
}
