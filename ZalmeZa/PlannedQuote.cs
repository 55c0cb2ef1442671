using ZalmeZa.Parsing.SemanticOutline;

/// <summary>
/// A node chosen for output with its detail level; Children is null unless the node was expanded at
/// Expanded detail.
/// </summary>
public struct PlannedQuote
{
    public readonly RootedSemanticOutlineNode Node;
    public readonly QuoteDetail Detail;
    public readonly PlannedQuote[] Children;

    public PlannedQuote(RootedSemanticOutlineNode node, QuoteDetail detail, PlannedQuote[] children)
    {
        Node = node;
        Detail = detail;
        Children = children;
    }

    public override string ToString() => Node?.ToString();
}
