/*
 * Splits an outline into groups of consecutive nodes that lie outside the lines a text diff
 * changed. BuildChangeGroups first turns each diff item into a range of lines. GroupBuilder then
 * walks the nodes in order alongside those ranges with one index that only moves forward, so the
 * ranges are expected in document order. A node that reaches into a changed range ends the current
 * group and is descended into, so its untouched children can still be grouped.
 */
using System.Collections.Generic;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Tools;

public class PresentationBuilder
{
	readonly PresentableSemanticOutlineNode[] _nodes;
	readonly TextDiffer _diff;
	readonly ICloneable _source;
	public readonly int ContextCount;

	public PresentationBuilder(PresentableSemanticOutlineNode[] nodes, TextDiffer diff, ICloneable source, int contextCount)
	{
		_nodes = nodes;
		_diff = diff;
		_source = source;
		ContextCount = contextCount;
	}

	public List<ChangeGroup> BuildChangeGroups()
	{
		var sections = new List<SourceRange>();
		foreach (TextDiffer.DiffItem piece in _diff.Items)
		{
			switch (piece)
			{
				case TextDiffer.LineChange r:
					// A line change covers its whole modified line, from column 0 to int.MaxValue.
					sections.Add(SourceRange.MakeSingleLine(r.ModifiedLine, 0, int.MaxValue));
					break;
				case TextDiffer.DiffChange i:
					// A diff change contributes its SelectionEnd range unchanged.
					sections.Add(i.SelectionEnd);
					break;
			}
		}

		GroupBuilder computer = new GroupBuilder(sections);
		computer.Collect(_nodes);
		return computer.Groups;
	}


	public struct ChangeGroup
	{
		public PresentableSemanticOutlineNode First;
		public PresentableSemanticOutlineNode Last;
		public int ItemCount;

		public string Description
		{
			get
			{
				// One item shows itself, two show both ends, and more show the first plus a count
				// of the rest.
				if (ItemCount == 1)
					return First?.ToString();

				if (ItemCount == 2)
					return $"{First}, {Last}";

				return $"{First} + {ItemCount - 1} other unchanged items";
			}
		}
		public override string ToString()
		{
			return $"{First} - {Last}";
		}

	}
	class GroupBuilder
	{
		readonly List<SourceRange> _ranges;
		int _rangeIdx;
		public readonly List<ChangeGroup> Groups = new List<ChangeGroup>();

		public GroupBuilder(List<SourceRange> ranges)
		{
			_ranges = ranges;
		}

		SourceRange? rangeWithLine => _rangeIdx < _ranges.Count ? _ranges[_rangeIdx] : null;

		int? InclusiveEndOfRange(SourceCoordinates? coordinates)
		{
			if (!coordinates.HasValue)
				return null;

			if (coordinates.Value.CharOffset == 0)
				return coordinates.Value.Line - 1;//An exclusive end at the start of a line does not include that line
			return coordinates.Value.Line;
		}

		public void Collect(IEnumerable<PresentableSemanticOutlineNode> nodes)
		{
			ChangeGroup section = default(ChangeGroup);
			foreach (var child in nodes.EnsureNotNull())
			{
				if (child.DiffState == DiffTextKind.Removed)//No diff for removed nodes
					continue;

				// Passes every range that ends above this node's first line. Each passed range is
				// a boundary, so any open group is closed there.
				while (_rangeIdx < _ranges.Count)
				{
					var line = InclusiveEndOfRange(rangeWithLine?.ExclusiveEnd);
					var nextLine = child.InnerNode.EntireRange.InclusiveStart.Line;
					if (!(line.HasValue && line < nextLine))
						break;

					if (section.First != null)
					{
						Groups.Add(section);
						section = default(ChangeGroup);
					}
					_rangeIdx++;
				}

				if (NodeIntersect(child))
				{
					if (section.First == null)
						section.First = child;

					section.Last = child;
					section.ItemCount++;
				}
				else
				{
					if (section.First != null)
					{
						Groups.Add(section);
						section = default(ChangeGroup);
					}
					// The nested call shares and advances the same range index, and it closes its
					// own groups before later siblings are looked at.
					Collect(child.ChildrenIfCanRecurse);
				}
			}

			// A group still open when the nodes run out is closed here.
			if (section.First != null)
				Groups.Add(section);
		}

		bool NodeIntersect(PresentableSemanticOutlineNode node)
		{
			if (_rangeIdx >= _ranges.Count)
				return true;

			if (_ranges[_rangeIdx].InclusiveStart.Line > node.InnerNode.EntireRange.ExclusiveEnd.Line)
				return true;

			return false;
		}
	}
}
