/*
 * Groups small editor contracts and compile-time constants under static holder classes. They cover
 * nested interfaces for outline hosts, annotated nodes and located handles, a NodeFlags bit set,
 * two internal value structs, preset SemanticOutlineNodeFlags combinations and string identifiers.
 * None of it holds state or runs logic.
 */
using ZalmeZa.Parsing.SemanticOutline;

public static class EditorContracts
{
    public interface INodeHost
    {
        IOutlineRoot Root { get; }
        IOutlineSnapshot Snapshot { get; }
        SerializedState SaveState(IDocumentReference document);
    }

    public interface IAnnotatedNode : IDocumentInfo
    {
        EditorContracts.NodeFlags Flags { get; }
    }

    /// <summary>
    /// Bits combine, so Expanded with Selected is 3. Test one state by masking, as in (flags &amp;
    /// Highlighted) != 0, because an equality test fails once other bits are also set.
    /// </summary>
    [System.Flags]
    public enum NodeFlags
    {
        None = 0,
        Expanded = 1,
        Selected = 2,
        Highlighted = 4,
    }
}

public static class HandleContracts
{
    public interface IHasHandle
    {
        CheckedNode Handle { get; }
    }

    public interface IDescribedLocation : IDocumentInfo
    {
        ICaretLocation Caret { get; }
        ZalmeZa.Editor.Coordinates.SourceCoordinates Coordinates { get; }
    }
}

/// <summary>
/// Point3 and NamedValue are mutable structs. Reading one from a property or a List&lt;T&gt; yields
/// a copy, so setting fields on that copy leaves the stored value unchanged.
/// </summary>
internal static class PointStructs
{
    public struct Point3
    {
        public int X;
        public int Y;
        public int Z;
    }

    public struct NamedValue
    {
        public string Name;
        public int Value;
    }
}

/// <summary>
/// Every preset includes CanAutoSelectFromRange. Scope is ScopeWithAnnotatedChildren without
/// ChildrenMayHaveAnnotations, and AtomicScope is Scope plus DoNotRecurse and ExportedAtomically.
/// </summary>
public static class OutlineFlagPresets
{
    public const SemanticOutlineNodeFlags InlineContainer = SemanticOutlineNodeFlags.CanAutoSelectFromRange | SemanticOutlineNodeFlags.InlineChildren | SemanticOutlineNodeFlags.ExportedAtomically | SemanticOutlineNodeFlags.MatchUsingChildrenIDs | SemanticOutlineNodeFlags.PassThroughForPersistentIDs;
    public const SemanticOutlineNodeFlags ScopeWithAnnotatedChildren = SemanticOutlineNodeFlags.CanAutoSelectFromRange | SemanticOutlineNodeFlags.SuggestEditingScope | SemanticOutlineNodeFlags.CreateNavigationAnnotation | SemanticOutlineNodeFlags.CreateAuxiliaryScopeAnnotation | SemanticOutlineNodeFlags.ChildrenMayHaveAnnotations;
    public const SemanticOutlineNodeFlags Scope = SemanticOutlineNodeFlags.CanAutoSelectFromRange | SemanticOutlineNodeFlags.SuggestEditingScope | SemanticOutlineNodeFlags.CreateNavigationAnnotation | SemanticOutlineNodeFlags.CreateAuxiliaryScopeAnnotation;
    public const SemanticOutlineNodeFlags AtomicScope = SemanticOutlineNodeFlags.CanAutoSelectFromRange | SemanticOutlineNodeFlags.DoNotRecurse | SemanticOutlineNodeFlags.SuggestEditingScope | SemanticOutlineNodeFlags.ExportedAtomically | SemanticOutlineNodeFlags.CreateNavigationAnnotation | SemanticOutlineNodeFlags.CreateAuxiliaryScopeAnnotation;
    public const SemanticOutlineNodeFlags Selectable = SemanticOutlineNodeFlags.CanAutoSelectFromRange;
    /// <summary>
    /// Has the same value as Selectable, so the two compare equal; AtomicLeaf adds only
    /// ExportedAtomically.
    /// </summary>
    public const SemanticOutlineNodeFlags Leaf = SemanticOutlineNodeFlags.CanAutoSelectFromRange;
    public const SemanticOutlineNodeFlags AtomicLeaf = SemanticOutlineNodeFlags.CanAutoSelectFromRange | SemanticOutlineNodeFlags.ExportedAtomically;
}

/// <summary>
/// These values, and LiveMemoryConstants.ProviderID, are const, so the compiler copies them into
/// every caller; a caller only sees a change once it is rebuilt.
/// </summary>
public static class ToolchainNames
{
    public const string Compiler = "GCC";
    public const string Linker = "GCCLD";
}

public static class LiveMemoryConstants
{
    public const string ProviderID = "LiveMemory";
}
