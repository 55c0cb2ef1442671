/*
 * Pairs a file name with a line and formats both for display, showing the line one higher than
 * stored.
 */
using System;

public struct SourceLocation3
{
    public readonly string FileName;
    public readonly int Line;

    public bool HasFileName => FileName != null;

    public SourceLocation3(string fileName, int line)
    {
        FileName = fileName;
        Line = line;
    }

    public override string ToString()
    {
        if (FileName == null)
            return "(unknown)";
        var lastSlash = FileName.LastIndexOfAny(new[] { '\\', '/' });
        if (lastSlash == -1)
            return string.Format("{0}:{1}", FileName, Line + 1);

        return string.Format("{0}:{1}", FileName.Substring(lastSlash + 1), Line + 1);
    }
}
