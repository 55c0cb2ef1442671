using MeldeTia;
using System;
using System.Collections.Generic;
using System.Linq;

public static class VirtualPathExtensions
{
    /// <summary>
    /// Returns the complete path to this element, starting with the names of its parents and ending with its own name
    /// </summary>
    public static string GetFullPath(this IVirtualPathElement el, char sep = '/')
    {
        // A parent with no name yields null or empty, so no leading separator is added for an
        // unnamed root.
        var pp = el.Parent?.GetFullPath(sep);
        if (!string.IsNullOrEmpty(pp))
            return $"{pp}{sep}{el.NameOnly}";
        else
            return el.NameOnly;
    }

    public static string[] GetPathSegments(this IVirtualPathElement el)
    {
        var l = new List<string>();
        // Unnamed elements, such as an unnamed root folder, contribute no segment.
        for (var p = el; p != null; p = p.Parent)
        {
            if (p.NameOnly != null)
                l.Add(p.NameOnly);
        }
        l.Reverse();
        return l.ToArray();
    }
}
