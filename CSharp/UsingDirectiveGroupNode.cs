/*
 * Wraps a non-empty array of using-directive nodes into one synthetic, collapsible outline node.
 * Its range runs from the first child's start to the last child's end. The group reports a fixed
 * name and no filterable kind, and it never produces an indexable name.
 */
using System;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.SymbolIndexes;
using ZalmeZa.Tools;

internal class UsingDirectiveGroupNode : UsingScopeNode, ISemanticOutlineNode
{
	readonly ISemanticOutlineNode[] _Children;
	const string GroupName = "(using directives)";

	public UsingDirectiveGroupNode(ReconstructedOutline outline, ISemanticOutlineNode parent, ISemanticOutlineNode[] children)
		: base(outline, parent)
	{
		_Children = children;
		// EntireRange and PrimaryLocation read ChildNodes[0], so an empty array is rejected here
		// instead of failing later.
		if (children.Length < 1)
			throw new Exception("Using directive group must contain at least 1 node");
	}

	public Enum Icon => GeneralizedSymbolType.Include;

	public SemanticOutlineNodeFlags Flags => SemanticOutlineNodeFlags.IndexOutsideOfVisitableTree | SemanticOutlineNodeFlags.Collapsible | SemanticOutlineNodeFlags.Synthetic;

	public SourceRange EntireRange => new SourceRange(ChildNodes[0].EntireRange.InclusiveStart, ChildNodes[ChildNodes.Length - 1].EntireRange.ExclusiveEnd);

	public SourceCoordinates PrimaryLocation => ChildNodes[0].EntireRange.InclusiveStart;

	public IndexableNameSubtype FilterableKind => IndexableNameSubtype.None;

	public ISemanticOutlineNode[] ChildNodes => _Children;

	public LocalVisitableNodeName Name => new LocalVisitableNodeName(null, GroupName);

	public ExportSnippet BuildQuote(ColorScheme flags)
	{
		// The quote covers the whole group span and carries null text.
		return new ExportSnippet(EntireRange, null);
	}

	public override string ToString()
	{
		return GroupName;
	}

	public bool ComputeIndexableName(ref SymbolPath qsr)
	{
		return false;
	}
}
