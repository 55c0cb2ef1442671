/*
 * Maps a source coordinate to the outline node to select. ResolveSelection starts from the nearest
 * ancestor of startFrom whose range contains the coordinate, or from the top-level nodes, and
 * descends one level per pass through TryScopeAroundCoordinate until it reaches a node without
 * recursable children or finds nothing deeper. When the result is null or still has children, the
 * following sibling becomes a boundary with a top highlight, or else the preceding one with a
 * bottom highlight. SelectionTarget then converts this into a SelectionSpan.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;

public static class NodeSelector
{
	public struct SelectionTarget
	{
		public PresentableSemanticOutlineNode Primary;
		public PresentableSemanticOutlineNode Boundary;
		public SemanticTreeNodeHighlight Highlight;
		PresentableSemanticOutlineNode MatchingChild => Boundary ?? Primary;
		/// <summary>
		/// With a boundary set, the span gets no start node and ends at the boundary; without one
		/// it starts and ends at Primary.
		/// </summary>
		PresentableSemanticOutlineNode TopLevelNode => Boundary != null ? null : Primary;
		public SelectionSpan ToSpan()
		{
			// The first node in Primary's parent chain flagged CanAutoSelectFromRange becomes
			// ParentNode, unless it is the span's start node.
			var firstScope = Primary?.WalkParentChain(true).OfType<PresentableSemanticOutlineNode>()
				.FirstOrDefault(n => (n.InnerNode.Flags & SemanticOutlineNodeFlags.CanAutoSelectFromRange) != 0);
			return new SelectionSpan(TopLevelNode, MatchingChild)
			{
				Anchor = Boundary,
				Highlight = Highlight,
				Origin = Primary,
				ParentNode = ReferenceEquals(firstScope, TopLevelNode) ? null : firstScope
			};
		}
	}

	public struct SelectionSpan
	{
		public readonly PresentableSemanticOutlineNode Start;
		public readonly PresentableSemanticOutlineNode End;
		public PresentableSemanticOutlineNode ParentNode;
		public PresentableSemanticOutlineNode Anchor;
		public SemanticTreeNodeHighlight Highlight;
		public PresentableSemanticOutlineNode Origin;

		public SelectionSpan(PresentableSemanticOutlineNode start, PresentableSemanticOutlineNode end = null)
		{
			Start = start;
			// A single-argument span covers exactly one node.
			End = end ?? start;
			Origin = null;
			ParentNode = Anchor = null;
			Highlight = SemanticTreeNodeHighlight.None;
		}
	}

	static PresentableSemanticOutlineNode TryScopeAroundCoordinate(IEnumerable<PresentableSemanticOutlineNode> roots,
		SourceCoordinates coordinate,
		out PresentableSemanticOutlineNode previousNode,
		out PresentableSemanticOutlineNode nextNode)
	{
		PresentableSemanticOutlineNode partialVicinityMatch = null;
		previousNode = nextNode = null;
		// Returns the first root whose full range contains the coordinate; otherwise it remembers
		// the last root whose line span covers the coordinate's line, the last root ending before
		// it and the first root starting after it.
		foreach (var node in (roots ?? Enumerable.Empty<PresentableSemanticOutlineNode>()).OfType<PresentableSemanticOutlineNode>())
		{
			var r = node.InnerNode.EntireRange;
			if (r.Contains(coordinate))
				return node;
			if (coordinate.Line >= r.InclusiveStart.Line && coordinate.Line <= r.ExclusiveEnd.Line)
				partialVicinityMatch = node;
			if (r.ExclusiveEnd < coordinate)
				previousNode = node;
			else if (r.InclusiveStart > coordinate)
				if (nextNode == null)
					nextNode = node;
		}
		// A line-only match that has children is dropped, so the caller stops descending instead
		// of entering a node that does not contain the coordinate.
		if (partialVicinityMatch?.Children?.Count > 0)
			partialVicinityMatch = null;
		return partialVicinityMatch;
	}

	public static SelectionTarget ResolveSelection(SourceCoordinates coordinates, PresentableSemanticOutlineNode startFrom, IEnumerable<PresentableSemanticOutlineNode> topLevelNodes)
	{
		var matchingParent = startFrom?.WalkParentChain(true)?.OfType<PresentableSemanticOutlineNode>()?.FirstOrDefault(n => n.InnerNode.EntireRange.Contains(coordinates));
		PresentableSemanticOutlineNode matchingNode, previousNode, nextNode;
		while (true)
		{
			// Each pass searches the children of the current parent, or the top-level nodes when
			// there is no parent.
			matchingNode = TryScopeAroundCoordinate(matchingParent?.ChildrenIfCanRecurse ?? topLevelNodes, coordinates, out previousNode, out nextNode);
			if (matchingNode == null)
			{
				matchingNode = matchingParent;
				break;
			}
			if (matchingNode.ChildrenIfCanRecurse.IsNullOrEmpty())
				break;
			matchingParent = matchingNode;
		}
		var ret = new SelectionTarget { Primary = matchingNode };
		if (matchingNode == null || matchingNode.ChildrenIfCanRecurse?.Count > 0)
		{
			if (nextNode != null)
			{
				ret.Boundary = nextNode;
				ret.Highlight = SemanticTreeNodeHighlight.Top;
			}
			else
			if (previousNode != null)
			{
				// Steps into the last child repeatedly so the bottom highlight sits on the deepest
				// last descendant of the preceding node.
				while (previousNode != null && previousNode.ChildrenIfCanRecurse?.Count > 0)
					previousNode = previousNode.Children?.Last();
				ret.Boundary = previousNode;
				ret.Highlight = SemanticTreeNodeHighlight.Bottom;
			}
		}
		return ret;
	}
}
