/*
 * Holds one archive entry's path and link target; NormalizedTarget drops leading slashes and
 * backslashes and turns every '/' into '\'.
 */
using System;

public class ArchiveEntry
{
    public string linkTarget;
    public string path;
    public bool usesRoot;
    public DateTime modifiedTime;

    public string NormalizedTarget
    {
        get { return linkTarget.TrimStart('/', '\\').Replace('/', '\\'); }
    }

    public override string ToString()
    {
        return string.Format("{0} => {1}", path, linkTarget);
    }
}
