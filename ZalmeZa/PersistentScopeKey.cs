/*
 * Identifies a persistent scope by file path and node reference, with value equality over both so
 * it can key dictionaries and sets. A key whose node is not valid stands for the whole file;
 * Parent climbs one step up the node path, and ToPersistentScope builds a fresh scope from the
 * key.
 */
using System.Text;
using ZalmeZa.Parsing.SemanticOutline;

public struct PersistentScopeKey : System.IEquatable<PersistentScopeKey>
{
    ZalmeZa.Documents.DocumentPath _FilePath;
    VisitableNodeReference _Node;
    public PersistentScopeKey(ZalmeZa.Documents.DocumentPath filePath, VisitableNodeReference node)
    {
        _FilePath = filePath;
        _Node = node;
    }

    public bool IsEntireFile => !_Node.IsValid;

    public bool IsValid => _FilePath.IsValid;

    public ZalmeZa.Documents.DocumentPath FilePath { get => _FilePath; set { _FilePath = value; } }
    public VisitableNodeReference Node { get => _Node; set { _Node = value; } }

    public PersistentScope ToPersistentScope(int addedAtStep, ReferencedNodeQuotingMode mode, PersistentScopeOrigin origin = null)
    {
        return new PersistentScope(FilePath, addedAtStep, Node, mode)
        {
            Origin = origin
        };
    }

    /// <summary>
    /// Drops the last node component, e.g. [A, B, C] gives [A, B]; a whole-file key, a null
    /// component array or a single component all give the default node for the same file.
    /// </summary>
    public PersistentScopeKey Parent()
    {
        if (IsEntireFile || Node.Components == null || Node.Components.Length <= 1)
            return new PersistentScopeKey(FilePath, default);
        var parts = new VisitableNodeReference.Component[Node.Components.Length - 1];
        for (int i = 0; i < parts.Length; i++)
            parts[i] = Node.Components[i];
        return new PersistentScopeKey(FilePath, new VisitableNodeReference { Components = parts });
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append("PersistentScopeKey");
        sb.Append(" { ");
        // DumpProperties always returns true, so a space always precedes the closing brace.
        if (DumpProperties(sb))
            sb.Append(' ');
        sb.Append('}');
        return sb.ToString();
    }

    bool DumpProperties(StringBuilder sb)
    {
        sb.Append("FilePath = ");
        sb.Append(_FilePath.ToString());
        sb.Append(", Node = ");
        sb.Append(_Node.ToString());
        sb.Append(", IsEntireFile = ");
        sb.Append(this.IsEntireFile.ToString());
        sb.Append(", IsValid = ");
        sb.Append(this.IsValid.ToString());
        return true;
    }

    public static bool operator !=(PersistentScopeKey left, PersistentScopeKey right)
    {
        return (left.Equals(right) == false);
    }

    public static bool operator ==(PersistentScopeKey left, PersistentScopeKey right)
    {
        return left.Equals(right);
    }

    public override int GetHashCode()
    {
        // Built from the same two fields as Equals, so equal keys hash alike; the file hash is
        // scaled before the node hash is added.
        return -1521134295 * System.Collections.Generic.EqualityComparer<ZalmeZa.Documents.DocumentPath>.Default.GetHashCode(_FilePath) + System.Collections.Generic.EqualityComparer<VisitableNodeReference>.Default.GetHashCode(_Node);
    }

    public override bool Equals(object obj)
    {
        // Null or any other type compares unequal.
        return (obj is PersistentScopeKey) && Equals((PersistentScopeKey)obj);
    }

    public bool Equals(PersistentScopeKey other)
    {
        return System.Collections.Generic.EqualityComparer<ZalmeZa.Documents.DocumentPath>.Default.Equals(_FilePath, other._FilePath) && System.Collections.Generic.EqualityComparer<VisitableNodeReference>.Default.Equals(_Node, other._Node);
    }

    /// <summary>
    /// Lets callers write var (path, node) = key.
    /// </summary>
    public void Deconstruct(out ZalmeZa.Documents.DocumentPath filePath, out VisitableNodeReference node)
    {
        filePath = FilePath;
        node = Node;
    }
}
