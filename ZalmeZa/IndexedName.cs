/*
 * One named segment of a symbol path: a subtype, a name and an optional suffix. Serialize and
 * Parse use the form subtype|text|suffix, while AppendTo renders the segment for display under
 * access flags.
 */
using System;
using System.Linq;
using System.Text;
using MeldeTia.Tools;
using ZalmeZa.SymbolIndexes;

public struct IndexedName
{
    public IndexableNameSubtype Subtype;
    public string Text;

    public override string ToString()
    {
        return Text ?? "(null)";
    }

    /// <summary>
    /// With Read set, the subtype number and '@' come before the text; with Write set, a non-null
    /// suffix follows it.
    /// </summary>
    public void AppendTo(StringBuilder sb, FileAccessFlags2 flags)
    {
        if ((flags & FileAccessFlags2.Read) == 0)
            sb.Append(Text);
        else
        {
            sb.Append((int)Subtype);
            sb.Append("@");
            sb.Append(Text);
        }
        if ((flags & FileAccessFlags2.Write) != 0 && Suffix != null)
            sb.Append(Suffix);
    }

    public bool SameAs(IndexedName other) => Text == other.Text && Subtype == other.Subtype && Suffix == other.Suffix;
    public string Serialize() => string.Format("{0}|{1}|{2}", (int)Subtype, Text, Suffix);


    public string Suffix;
    /// <summary>
    /// Returns a default entry for empty input, a field count other than three, or a subtype that
    /// does not parse as a byte.
    /// </summary>
    public static IndexedName Parse(string s)
    {
        if (string.IsNullOrEmpty(s))
            return default(IndexedName);
        var items = s.Split('|');
        if (items.Length != 3)
            return default(IndexedName);
        byte t;
        if (!byte.TryParse(items[0], out t))
            return default(IndexedName);
        return new IndexedName() { Subtype = (IndexableNameSubtype)t, Text = items[1].NullIfEmpty(), Suffix = items[2].NullIfEmpty() };
    }
}
