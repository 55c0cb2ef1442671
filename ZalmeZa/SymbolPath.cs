/*
 * A growable stack of IndexedName entries describing a symbol's nesting, where Depth counts the
 * live entries. Push adds entries, Clear resets Depth but keeps the array, and Clone and Parent
 * build independent copies. The path converts to and from document paths, with the first entry as
 * the target ID and the rest as folders and file. It also converts to display strings and to
 * canonical IDs made of serialized entries joined by '/'.
 */
using System;
using System.Text;
using Microsoft.Win32;
using Dravidor;
using ZalmeZa.Documents;
using ZalmeZa.Parsing;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.SymbolIndexes;

public struct SymbolPath
{
    /// <summary>
    /// Copying this struct copies only the array reference, so two copies share entries until one
    /// is cloned.
    /// </summary>
    IndexedName[] Names;
    public int Depth;
    public string Name => Depth == 0 ? null : Names[Depth - 1].Text;
    public IndexableNameSubtype Subtype => Depth == 0 ? IndexableNameSubtype.None : Names[Depth - 1].Subtype;

    public bool HasName => Names != null && Depth > 0 && Depth <= Names.Length && Names[Depth - 1].Text != null;

    /// <summary>
    /// True for a function nested directly in a class of the same name, such as class Foo followed
    /// by function Foo.
    /// </summary>
    public bool IsConstructor => Names != null && Depth >= 2 && Subtype == IndexableNameSubtype.Function &&
        Names[Depth - 1].Text == Names[Depth - 2].Text && Names[Depth - 2].Subtype == IndexableNameSubtype.Class;
    
    public SymbolPath Clone()
    {            
        SymbolPath other = new SymbolPath { Depth = Depth, Names = new IndexedName[Depth] };
        for (int i = 0; i < other.Names.Length; i++)
            other.Names[i] = Names[i];
        return other;
    }

    public void Push(string value, IndexableNameSubtype subtype, string arguments = null)
    {
        if (Names == null)
            Array.Resize(ref Names, 4);
        // Growth is max(length+1, length*4/3): 4 becomes 5, 5 becomes 6, and 6 becomes 8.
        if (Depth >= Names.Length)
            Array.Resize(ref Names, Math.Max(Names.Length + 1, Names.Length * 4 / 3));
        Names[Depth++] = new IndexedName { Text = value, Subtype = subtype, Suffix = arguments };
    }

    public string Format(FileAccessFlags2 flags)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < Depth; i++)
        {
            if (i > 0)
                sb.Append('/');
            Names[i].AppendTo(sb, flags);            
        }
        return sb.ToString();
    }

    /// <summary>
    /// The first entry is the target ID and the rest form the path, so entries proj, lib and a.c
    /// give path lib/a.c in target proj. Fewer than two entries yield a default path.
    /// </summary>
    public DocumentPath ToDocumentPath()
    {
        if (Depth < 2)
            return default(DocumentPath);
        
        StringBuilder sb = new StringBuilder();

        for (int i = 1; i < Depth; i++)
        {
            if (i > 1)
                sb.Append("/");
            sb.Append(Names[i].Text);
        }
        return new DocumentPath(sb.ToString(), Names[0].Text);
    }

    public static bool TryFromDocumentPath(DocumentPath path, ref SymbolPath nameRef)
    {
        if (!path.IsValid)
            return false;

        
        // Clearing reuses the caller's array, and the target ID becomes the first entry.
        nameRef.Clear();
        nameRef.Push(path.TargetID, IndexableNameSubtype.None);

        int i = 0;
        int cur = 0;
        // Leading slashes and backslashes are skipped before splitting.
        for (; i < path.FullPath.Length; i++)
        {
            if (path.FullPath[i] == '/' || path.FullPath[i] == '\\')
                continue;
            break;
        }

        for (cur = i; i < path.FullPath.Length; )
        {
            int next = path.FullPath.IndexOfAny(new char[]{'\\','/'}, i);
            if(next < 0)
                next = path.FullPath.Length;
            string value = path.FullPath.Substring(cur, next - cur);
            if(!path.IsCaseSensitive)
                value = value.ToLower();
            // Empty segments from doubled separators are dropped: /src//a.c yields src and a.c.
            if (cur != next)
                nameRef.Push(value, IndexableNameSubtype.None);
            i = cur = next + 1;
        }

        return true;
    }


    /// <summary>
    /// Only Depth resets; old entries stay in the array until later pushes overwrite them.
    /// </summary>
    public void Clear()
    {
        Depth = 0;
    }


    public override string ToString()
    {
        return Format(FileAccessFlags2.None);
    }

    public string Join(string separator, ExpansionFlags flags)
    {
        if (Depth == 0)
            return null;
        StringBuilder sb = new StringBuilder();
        int first = 0;
        // Without Expanded, only the last entry is written. Each entry adds its suffix after its
        // text, so A and B with suffix (int), joined by '.', give A.B(int).
        if ((flags & ExpansionFlags.Expanded) == 0)
            first = Depth - 1;

        for (int i = first; i < Depth; i++)
        {
            if (sb.Length > 0)
                sb.Append(separator);
            sb.Append(Names[i].Text);
            sb.Append(Names[i].Suffix);
        }
        return sb.ToString();
    }

    public static bool AreEqual(SymbolPath name1, SymbolPath name2)
    {
        if (name1.Depth != name2.Depth)
            return false;
		for (int i = 0; i < name1.Depth; i++)
            if (!name1.Names[i].SameAs(name2.Names[i]))
				return false;
        return true;
    }


    /// <summary>
    /// Compares the entries at one index of both paths; a missing entry or one with null text gives
    /// false.
    /// </summary>
    public bool IsSameAt(SymbolPath superName, int superNameOffset)
    {
        var desiredChild = MeldeTia.Tools.DataExtensions.TryGet(superName.Names, superNameOffset);
        if (desiredChild.Text == null)
            return false;

        var desiredParent = MeldeTia.Tools.DataExtensions.TryGet(Names, superNameOffset);
        if (desiredParent.Text == null)
            return false;

        return desiredParent.SameAs(desiredChild);
    }

    public IndexedName this[int idx]
    {
        get
        {
            if (idx < 0 || idx >= Depth)
                throw new IndexOutOfRangeException();
            return Names[idx];
        }
    }

    public CanonicalSymbolID ToSymbolId()
    {
        var names = Names;
        // Names is copied to a local because a lambda inside a struct cannot use instance fields.
        return new CanonicalSymbolID { Value = string.Join("/", Enumerable.Range(0, Depth).Select(x => names[x].Serialize()).ToArray()) };
    }

    public static SymbolPath FromSymbolId(CanonicalSymbolID canonicalID)
    {
        var items = canonicalID.Value.Split('/');
        // Entries that fail to parse become default entries, and Depth counts every item separated
        // by '/'.
        return new SymbolPath { Names = MeldeTia.Tools.DataExtensions.ArraySelect(items, IndexedName.Parse), Depth = items.Length };
    }

    public SymbolPath Parent()
    {
        if (Depth <= 1)
            return new SymbolPath();
        var other = new SymbolPath
        {
            Depth = Depth - 1,
            Names = new IndexedName[Depth - 1],
        };
        for (int i = 0; i < other.Names.Length; i++)
            other.Names[i] = Names[i];
        return other;
    }

    public bool EndsWithNames(string[] namePattern)
    {
        int ipattern = namePattern.Length - 1;
        // Walks both from the end until either runs out; a/b/c matches {b, c} but not {x, c}.
        for (int i = Depth - 1; i >= 0 && ipattern >= 0; i--)
        {
            if (Names[i].Text != namePattern[ipattern--])
                return false;
        }

        return true;
    }
}
