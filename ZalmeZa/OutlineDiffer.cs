/*
 * Builds presentable nodes for a new outline level by diffing it against the previous version's
 * nodes at that level. Nodes are first aligned by their disambiguated names, compared
 * case-insensitively. Segments with differing names on both sides are refined through a map from
 * new text lines to old ones, derived from the text diff, so nodes at corresponding lines can
 * still be paired. Paired nodes keep their old node and get a child differ for their visible
 * children, so deeper levels are diffed as they are presented; unpaired nodes are marked removed
 * or new.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Parsing.SemanticOutline.Patcher;
using ZalmeZa.Tools;

internal class OutlineDiffer
{
	readonly SemanticOutlinePresenter presenter;
	readonly TextDiffer diff;
	readonly RootedSemanticOutlineNode[] oldNodes;
	/// <summary>
	/// Cached by BuildLineMap; each child differ builds its own.
	/// </summary>
	int[] newLineMap;
	public OutlineDiffer(SemanticOutlinePresenter presenter, TextDiffer diff, IEnumerable<RootedSemanticOutlineNode> oldNodes)
	{
		this.presenter = presenter;
		this.diff = diff;
		this.oldNodes = oldNodes.ToArray();
	}
	public static int FindNameShift(IEnumerable<RootedSemanticOutlineNode> roots)
	{
		// Computed lazily, only when the first index still leaves duplicates.
		int? dupesWithFullNames = null;
		int index;
		// Returns the smallest index with no duplicates, or with as many as full disambiguation
		// leaves; if names collide at 0 and 1 but not at 2, it returns 2.
		for (index = 0; ; index++)
		{
			var dupesBefore = NamedDupes(roots, index);
			if (dupesBefore == 0)
				return index;
			if (dupesWithFullNames == null)
				dupesWithFullNames = NamedDupes(roots, int.MaxValue);
			if (dupesBefore == dupesWithFullNames)
				return index;
		}
	}

	private static int NamedDupes(IEnumerable<RootedSemanticOutlineNode> roots, int maximumIndex)
	{
		var set = new HashSet<string>();
		var dupes = 0;
		foreach (var root in roots)
		{
			var n = NodeNameExtensions.WithDisambiguation(root.Name, maximumIndex);
			if (n == null)
				continue;
			if (set.Contains(n))
				dupes++;
			set.Add(n);
		}
		return dupes;
	}

	int[] BuildLineMap()
	{
		if (newLineMap != null)
			return newLineMap;
		var result = new int[diff.Modified.LineCount];
		var cursor = default(DiffEngine.UnchangedLineCursor);
		DiffEngine.LinePairHandler onUnchangedLine = (oldLine, newLine) => result[newLine] = oldLine + 1;
		foreach (var ch in diff.Items)
			if (ch is TextDiffer.DiffChange change)
				cursor.SkipHunk(change.Hunk).Report(onUnchangedLine);
			else if (ch is TextDiffer.LineChange line)
			{
				cursor.SkipTo(line.OriginalLine, line.ModifiedLine).Report(onUnchangedLine);
				// Lines changed in place still map to their original line.
				result[line.ModifiedLine] = line.OriginalLine + 1;
			}
		cursor.SkipToEnd(diff.Original.LineCount, diff.Modified.LineCount).Report(onUnchangedLine);
		return newLineMap = result;
	}

	public PresentableSemanticOutlineNode[] BuildPresentableNodes(IEnumerable<RootedSemanticOutlineNode> newNodes, PresentableSemanticOutlineNode parentInNewTree)
	{
		var newArray = newNodes.ToArray();
		var mln = FindNameShift(newArray.Concat(oldNodes));
		var hunks = LineMap.Diff(oldNodes.ArraySelect(n => NodeNameExtensions.WithDisambiguation(n.Name, mln) ?? ""),
			newArray.ArraySelect(n => NodeNameExtensions.WithDisambiguation(n.Name, mln) ?? ""), StringComparer.OrdinalIgnoreCase);
		var result = new List<PresentableSemanticOutlineNode>();
		// Segments with nodes on both sides that are not flagged IsChanged are split further using
		// line positions; all others go straight to OnBlock.
		foreach (var block in DiffSegmenter.ToDiffSegments(hunks, oldNodes.Length, newArray.Length))
			if (!block.IsChanged && block.LengthA > 0 && block.LengthB > 0)
			{
				var lm = BuildLineMap();
				var linePositions = new int[block.LengthB];
				var oldLineIndex = 0;
				for (var i = 0; i < block.LengthB; i++)
				{
					// A zero map entry gives -1.
					var nextMappedOldLine = lm.TryGet(newArray[block.StartB + i].PrimaryLocation.Line) - 1;
					linePositions[i] = -1;
					// oldLineIndex only moves forward, so matches keep old order; the inner loop
					// stops once an old node lies below the mapped line, and -1 marks no match.
					for (; oldLineIndex < block.LengthA; oldLineIndex++)
					{
						var nextActualOldLine = oldNodes[block.StartA + oldLineIndex].PrimaryLocation.Line;
						if (nextActualOldLine == nextMappedOldLine)
						{
							linePositions[i] = oldLineIndex;
							break;
						}
						if (nextActualOldLine > nextMappedOldLine)
							break;
					}
				}
				foreach (var x in DiffSegmenter.ToSegmentsWithMatches(block.ToDiffHunk(), linePositions))
					OnBlock(parentInNewTree, newArray, result, x);
			}
			else
			{
				OnBlock(parentInNewTree, newArray, result, block);
			}
		return result.ToArray();
	}

	void OnBlock(PresentableSemanticOutlineNode parentInNewTree, RootedSemanticOutlineNode[] newNodes, List<PresentableSemanticOutlineNode> dest, DiffSegmenter.DiffSegment block)
	{
		// IsChanged segments pair old and new nodes index by index, using LengthA for both sides.
		if (block.IsChanged)
			for (var i = 0; i < block.LengthA; i++)
			{
				var oldNode = oldNodes[block.StartA + i];
				var childDiffer = TryCreateChildDiffer(oldNode);
				dest.Add(new PresentableSemanticOutlineNode(parentInNewTree, presenter, newNodes[block.StartB + i], childDiffer)
				{
					PreviousVersionNode = oldNode
				});
			}
		else
		{
			// Other segments list every old node as removed before every new node.
			for (var i = 0; i < block.LengthA; i++)
				dest.Add(new PresentableSemanticOutlineNode(parentInNewTree, presenter, oldNodes[block.StartA + i], null)
				{
					DiffState = DiffTextKind.Removed
				});
			for (var i = 0; i < block.LengthB; i++)
				dest.Add(new PresentableSemanticOutlineNode(parentInNewTree, presenter, newNodes[block.StartB + i], null)
				{
					DiffState = DiffTextKind.New
				});
		}
	}

	OutlineDiffer TryCreateChildDiffer(RootedSemanticOutlineNode node)
	{
		// Nodes flagged DoNotRecurse get no child differ.
		if ((node.Flags & SemanticOutlineNodeFlags.DoNotRecurse) != 0)
			return null;
		return new OutlineDiffer(presenter, diff, SemanticOutlinePresenter.FlattenVisible(node.ChildNodes.AllNodes));
	}
}
