/*
 * Maps the items of a text diff onto outline nodes, once for the previous version and once for the
 * current one. For each side, BuildPatchedOutline first flattens the node tree into ranges and
 * sorts them. It then enumerates the diff as patches and cuts each patch at node boundaries with a
 * forward-only NodeRangeTracker. Each piece attaches to the innermost node covering it. Pieces
 * that no node covers are collected, and a synthetic shared root is built only to hold them.
 * Because the tracker never moves backwards, it relies on patches arriving in increasing start
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using MeldeTia.Tools;

internal static class SemanticOutlinePatcher
{
	/// <summary>
	/// Each call builds a fresh root that wraps a new synthetic node; BuildPatchedOutline uses one
	/// for the current side and one for the previous side.
	/// </summary>
	public static RootedSemanticOutlineNode CreateRootNode() => new RootedSemanticOutlineNode(null, new SyntheticOutlineNode(), null, 0);

	internal static bool IsSyntheticRoot(RootedSemanticOutlineNode node) => node.InnerNode is SyntheticOutlineNode;

	public static PresentableSemanticOutlineNode BuildPatchedOutline(TextDiffer differ, SemanticOutlinePresenter presenter, IEnumerable<PresentableSemanticOutlineNode> nodes)
	{
		// Clears patches attached by any earlier run before new ones are attached.
		foreach(var n in nodes)
			n.ResetAttachedPatchesRecursively();
		List<SemanticPatch> deletionList, insertionList;
		// The false pass uses the A side of each hunk against PreviousVersionNode ranges; the true
		// pass uses the B side against InnerNode ranges. Each list receives only pieces outside
		// every node and stays null when there are none.
		ComputePatchLists(differ, nodes, false, out deletionList);
		ComputePatchLists(differ, nodes, true, out insertionList);
		PresentableSemanticOutlineNode sharedRoot = null;
		// When both lists are null, the method returns null; EnsureNotNull covers the case where
		// only one of them is null.
		if (deletionList != null || insertionList != null)
		{
			sharedRoot = new PresentableSemanticOutlineNode(null, presenter, CreateRootNode(), null)
			{
				PreviousVersionNode = CreateRootNode()
			};
			foreach (var p in deletionList.EnsureNotNull())
				sharedRoot.AttachPatch(p, false);
			foreach (var p in insertionList.EnsureNotNull())
				sharedRoot.AttachPatch(p, true);
		}
		return sharedRoot;
	}

	/// <summary>
	/// Yields patches in the order of differ.Items. A block change becomes a whole-line range at
	/// column 0; for example, StartB=10 and EndB=12 give (10,0)-(12,0). A line change yields one
	/// single-line patch for each intra-line edit, using that edit's column span. Edits for which
	/// TryGetWhitespacePair succeeds are skipped, and any other item kind yields nothing.
	/// </summary>
	private static IEnumerable<SemanticPatch> EnumeratePatches(TextDiffer differ, bool useCurrentVersion)
	{
		foreach (var item in differ.Items)
		{
			var change = item as TextDiffer.DiffChange;
			if (change != null)
			{
				var hunk = change.Hunk;
				int startLine = useCurrentVersion ? hunk.StartB : hunk.StartA;
				int endLine = useCurrentVersion ? hunk.EndB : hunk.EndA;
				yield return new SemanticPatch(new SourceRange(new SourceCoordinates(startLine, 0), new SourceCoordinates(endLine, 0)), change);
				continue;
			}

			var lineChange = item as TextDiffer.LineChange;
			if (lineChange == null)
				continue;

			foreach (var edit in lineChange.Edits)
			{
				TextDiffer.LinePrefixPair whitespacePair;
				if (edit.TryGetWhitespacePair(out whitespacePair))
					continue;

				var editHunk = edit.Hunk;
				if (useCurrentVersion)
					yield return new SemanticPatch(SourceRange.MakeSingleLine(lineChange.ModifiedLine, editHunk.StartB, editHunk.EndB), edit);
				else
					yield return new SemanticPatch(SourceRange.MakeSingleLine(lineChange.OriginalLine, editHunk.StartA, editHunk.EndA), edit);
			}
		}
	}

	/// <summary>
	/// Splits each patch at every node start or end inside it. Example: a patch (5,0)-(9,0), node A
	/// (3,0)-(7,0) and node B (7,0)-(12,0) give (5,0)-(7,0) attached to A and then (7,0)-(9,0)
	/// attached to B. The do-while always yields at least one piece, so an empty range still
	/// produces one zero-width patch.
	/// </summary>
	private static void ComputePatchLists(TextDiffer differ, IEnumerable<PresentableSemanticOutlineNode> nodes, bool insertedPatches, out List<SemanticPatch> patches)
	{
		var observedList = new List<NodeRange>();
		WriteObservedNodeList(nodes, observedList, insertedPatches);
		patches = null;

		// With ties on start broken by the smaller end first, nodes that share a start are visited
		// innermost first.
		var orderedList = observedList.OrderBy(n => n.Range.InclusiveStart, SourceCoordinates.Comparer).ThenBy(n => n.Range.ExclusiveEnd, SourceCoordinates.Comparer).ToList();
		var li = new NodeRangeTracker(orderedList);

		foreach (var patch in EnumeratePatches(differ, insertedPatches))
		{
			var patchLeft = patch.Range.InclusiveStart;
			do
			{
				var owner = li.FindNodeAt(patchLeft).Node;
				var patchRight = li.ClampToNextBoundary(patch.Range.ExclusiveEnd);
				var patchSourceRange = new SourceRange(patchLeft, patchRight);

				// Each piece carries its own ContainsRange result for the side being processed.
				bool isChanged = differ.ContainsRange(patchSourceRange, insertedPatches);
				if (owner == null)
				{
					(patches ?? (patches = new List<SemanticPatch>())).Add(patch.WithChanged(patchSourceRange, isChanged));
				}
				else
					owner.AttachPatch(patch.WithChanged(patchSourceRange, isChanged), insertedPatches);
				patchLeft = patchRight;
			} while (patchLeft < patch.Range.ExclusiveEnd);
		}
	}

	/// <summary>
	/// Depth-first flattening. When fromItrToPreviousVersion is true, nodes use InnerNode ranges;
	/// otherwise they use PreviousVersionNode ranges, or Invalid when that node is missing. Nodes
	/// with an invalid range are left out, but their children are still visited.
	/// </summary>
	static void WriteObservedNodeList(IEnumerable<PresentableSemanticOutlineNode> nodes, List<NodeRange> observedList, bool fromItrToPreviousVersion)
	{
		foreach(var node in nodes.EnsureNotNull())
		{
			SourceRange oNode;
			if (fromItrToPreviousVersion)
				oNode = node.InnerNode.EntireRange;
			else
				oNode = node.PreviousVersionNode?.EntireRange ?? SourceRange.Invalid;

			if(oNode.IsValid)
				observedList.Add(new NodeRange(node, oNode));
			WriteObservedNodeList(node.ChildrenIfCanRecurse, observedList, fromItrToPreviousVersion);
		}
	}

	/// <summary>
	/// curIndex is the next node not yet swept. concurrentNodeIndexes holds the nodes containing
	/// the last point queried, ordered by descending end.
	/// </summary>
	private class NodeRangeTracker
	{
		public NodeRangeTracker(List<NodeRange> sortedNodes)
		{ this.sortedNodes = sortedNodes; }

		int curIndex;
		List<NodeRange> sortedNodes = new List<NodeRange>();

		List<int> concurrentNodeIndexes = new List<int>();

		public NodeRange FindNodeAt(SourceCoordinates point)
		{
			int concurrentNodesEndIndex;
			// Because the list is ordered by descending end, the nodes that have ended at or
			// before the point sit at the tail and are trimmed from there.
			for (concurrentNodesEndIndex = concurrentNodeIndexes.Count; concurrentNodesEndIndex > 0 && sortedNodes[concurrentNodeIndexes[concurrentNodesEndIndex - 1]].Range.ExclusiveEnd <= point; concurrentNodesEndIndex--)
				;

			if (concurrentNodesEndIndex < concurrentNodeIndexes.Count)
				concurrentNodeIndexes.RemoveRange(concurrentNodesEndIndex, concurrentNodeIndexes.Count - concurrentNodesEndIndex);
			while (curIndex < sortedNodes.Count)
			{
				if (SourceCoordinates.Comparer.Compare(sortedNodes[curIndex].Range.ExclusiveEnd, point) <= 0)
					concurrentNodeIndexes.Remove(curIndex);
				else if (SourceCoordinates.Comparer.Compare(sortedNodes[curIndex].Range.InclusiveStart, point) > 0)
					break;
				else
				{
					// Inserting after every node with an equal or larger end keeps Last() the node
					// that ends soonest, which is the innermost one when nodes nest.
					int i = concurrentNodeIndexes.Count;
					while (i > 0 && sortedNodes[concurrentNodeIndexes[i - 1]].Range.ExclusiveEnd < sortedNodes[curIndex].Range.ExclusiveEnd)
						i--;
					concurrentNodeIndexes.Insert(i, curIndex);
				}
				curIndex++;
			}
			// A default NodeRange has a null Node, which ComputePatchLists treats as "no owner".
			if (concurrentNodeIndexes.Count > 0)
				return sortedNodes[concurrentNodeIndexes.Last()];
			else
				return default(NodeRange);
		}

		/// <summary>
		/// Shortens the end to whichever comes first: the innermost active node's end or the next
		/// unswept node's start. FindNodeAt must be called for the same point beforehand.
		/// </summary>
		public SourceCoordinates ClampToNextBoundary(SourceCoordinates declared)
		{
			if (concurrentNodeIndexes.Count > 0 && sortedNodes[concurrentNodeIndexes.Last()].Range.ExclusiveEnd < declared)
				declared = sortedNodes[concurrentNodeIndexes.Last()].Range.ExclusiveEnd;

			if (curIndex < sortedNodes.Count && sortedNodes[curIndex].Range.InclusiveStart < declared)
				declared = sortedNodes[curIndex].Range.InclusiveStart;
			return declared;
		}
	}

	public struct NodeRange
	{
		public SourceRange Range;
		public PresentableSemanticOutlineNode Node;
		public NodeRange(PresentableSemanticOutlineNode node, SourceRange coord)
		{
			Node = node;
			Range = coord;
		}

		public override string ToString()
		{
			return Node.ToString();
		}
	}


	/// <summary>
	/// Placeholder root node with an invalid range, no children and no flags; exporting it throws.
	/// </summary>
	private class SyntheticOutlineNode : ISemanticOutlineNode
	{
		const string UncategorizedChangesSignature = "(uncaterogized edits)", RootSignature = "<changes outside any nodes>";
		readonly Enum icon;
		public Enum Icon => icon;
		public SemanticOutlineNodeFlags Flags => SemanticOutlineNodeFlags.None;
		public SourceRange EntireRange => SourceRange.Invalid;
		public SourceCoordinates PrimaryLocation => SourceCoordinates.Invalid;
		readonly ISemanticOutlineNode[] ChildNodesArray = new ISemanticOutlineNode[0] { };
		public ISemanticOutlineNode[] ChildNodes => ChildNodesArray;
		public IQuoteFormatter CreateScopeEditor() => null;
		readonly ISemanticOutlineNode parent;
		public ISemanticOutlineNode Parent => parent;
		public string DisplayName => UncategorizedChangesSignature;
		public LocalVisitableNodeName Name => new LocalVisitableNodeName(null,  UncategorizedChangesSignature, VisitableNameFlags.None, null);
		public ExportSnippet BuildQuote(ColorScheme scheme)
		{
			throw new NotSupportedException("Attempting to export a synthetic outline node");
		}
		public bool ComputeIndexableName(ref SymbolPath path) => false;

		public ZalmeZa.SymbolIndexes.IndexableNameSubtype FilterableKind => ZalmeZa.SymbolIndexes.IndexableNameSubtype.None;
		public override string ToString() => UncategorizedChangesSignature;
	}
}
