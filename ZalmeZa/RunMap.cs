/*
 * Stores a sparse int-indexed sequence as a linked list of runs kept in ascending start order,
 * each run being a start, a length and one shared value. LoadFrom rebuilds the list, while SetAt
 * and ReplaceRange edit it in place. Edits go through AddBeforeSimilarRange and
 * AddAfterSimilarRange, which fold a new run into a neighbour when TryMergeRanges finds them
 * touching with equal values. ReplaceRange first has FindFirstIntersectingRange cut out the
 * replaced span, then shifts the later runs and inserts the new ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class RunMap<T>
{
	/// <summary>
	/// Never assigned here, so it holds default(T); ReplaceRange stores no run for array elements
	/// equal to it.
	/// </summary>
	private T DefaultValue;
	private readonly LinkedList<RunNode> _Ranges = new LinkedList<RunNode>();
	readonly IEqualityComparer<T> comparer = EqualityComparer<T>.Default;
	public struct Run
	{
		public int Start;
		public int Length;
		public T Value;

		public int End { get { return Start + Length; } }

		public Run(int startIndex, int itemCount, T commonValue)
		{
			Start = startIndex;
			Length = itemCount;
			Value = commonValue;
		}
	}

	private class RunNode
	{
		public Run Run;
	}

   public bool IsEmpty
	{
		get => _Ranges.Count == 0;
	}

	public void LoadFrom(IEnumerable<KeyValuePair<int, T>> moreRanges)
	{
		_Ranges.Clear();
		foreach (var v in ConvertFromCustom(moreRanges))
			_Ranges.AddLast(new RunNode { Run = v });
	}

	/// <summary>
	/// Expects pairs in ascending key order: a pair extends the current run only when its key is
	/// the next index and its value is equal. For example, keys 3, 4 and 6 all with A yield (3,2,A)
	/// and (6,1,A), and empty input yields nothing.
	/// </summary>
	IEnumerable<Run> ConvertFromCustom(IEnumerable<KeyValuePair<int, T>> moreRanges)
	{
		int s = -1;
		int l = 0;
		T v = default(T);
		foreach (var i in moreRanges)
		{
			if (l == 0) //New item
			{
				s = i.Key;
				l = 1;
				v = i.Value;
			}
			else if (i.Key == s + l && comparer.Equals(i.Value, v))
				l++;
			else
			{
				yield return new Run(s, l, v);
				s = i.Key;
				l = 1;
				v = i.Value;
			}
		}
		if (l > 0)
			yield return new Run(s, l, v);
	}

	public void SetAt(int index, T value)
	{
		if (index < 0)
			return;
		for (var n = _Ranges.First; n != null; n = n.Next)
		{
			var i = n.Value.Run;
			if (index >= i.Start && index < i.Start + i.Length)
			{
				if (comparer.Equals(value, i.Value))
				{
					return;
				}
				if (index == i.Start && i.Length == 1)
				{
					n.Value.Run.Value = value;
				}
				else if (index == i.Start)
				{
					n.Value.Run = new Run(i.Start + 1, i.Length - 1, i.Value);
					AddBeforeSimilarRange(n, new Run(i.Start, 1, value));
				}
				else if (index == i.Start + i.Length - 1)
				{
					n.Value.Run = new Run(i.Start, i.Length - 1, i.Value);
					AddAfterSimilarRange(n, new Run(index, 1, value));
				}
				else
				{
					// Example: run (2,5,A) covers 2..6, and SetAt(4,B) gives block1Length 2 and
					// block2Length 2, so the node becomes (4,1,B) between (2,2,A) and (5,2,A).
					var block1Length = index - i.Start;
					var block2Length = i.Length - block1Length - 1;
					n.Value.Run = new Run(index, 1, value);
					AddBeforeSimilarRange(n, new Run(i.Start, block1Length, i.Value));
					AddAfterSimilarRange(n, new Run(index + 1, block2Length, i.Value));
				}
				return;
			}
			else if (index < i.Start)
			{
				// Earlier runs were already passed, so the index lies in the gap before this run.
				AddBeforeSimilarRange(n, new Run(index, 1, value));
				return;
			}
		}

		// Covers an index past every run; on an empty list the null Last makes
		// AddAfterSimilarRange add the first node.
		AddAfterSimilarRange(_Ranges.Last, new Run(index, 1, value));
	}

	public void ReplaceRange(int startIndex, int itemCount, T[] newArray)
	{
		int newArrayOffset = startIndex;

		var neighbor = FindFirstIntersectingRange(startIndex, itemCount);
		// This query is lazy, so it is enumerated only in the loops below, after the shift.
		var newRanges = ConvertFromCustom(from i in Enumerable.Range(0, newArray.Length)
										  where !comparer.Equals(newArray[i], DefaultValue)
										  select new KeyValuePair<int, T>(newArrayOffset + i, newArray[i]));

		// Null means no run remains at or beyond the replaced span, so nothing needs shifting.
		if (neighbor == null)
		{
			//There is nothing here to cut
			foreach (var v in newRanges)
				AddAfterSimilarRange(null, v);
		}
		else
		{
			var adjust = (newArray.Length - itemCount);
			if (adjust != 0)
			{
				// neighbor is the first run after the cut, so only it and later runs are shifted,
				// before the new runs, which already carry final positions, are inserted.
				var shifted = neighbor;
				while (shifted != null)
				{
					shifted.Value.Run.Start += adjust;
					shifted = shifted.Next;
				}
			}

			LinkedListNode<RunNode> anchor = null;
			foreach (var v in newRanges)
			{
				if (anchor == null)
					anchor = AddBeforeSimilarRange(neighbor, v);
				else
					anchor = _Ranges.AddAfter(anchor, new RunNode { Run = v });
			}
		}
	}

	/// <summary>
	/// Trims, splits or removes runs overlapping [startIndex, startIndex+itemCount) and returns the
	/// first node starting at or after the cut end, or null. For example, run (0,10) with start 3
	/// and count 4 becomes (0,3) and (7,3), and the node holding (7,3) is returned.
	/// </summary>
	LinkedListNode<RunNode> FindFirstIntersectingRange(int startIndex, int itemCount)
	{
		var endIndex = startIndex + itemCount;
		var n = _Ranges.First;
		while (n != null)
		{
			var i = n.Value.Run;
			var rs = i.Start;
			var re = i.Start + i.Length;

			if (endIndex <= rs) //No overlap
				return n;

			if (startIndex >= re) //No overlap
			{
				n = n.Next;
				continue;
			}
			if (startIndex > rs && endIndex < re)
			{
				//Inside a range. Need to split into three
				_Ranges.AddAfter(n, new RunNode { Run = new Run(endIndex, re - endIndex, i.Value) });
				n.Value.Run = new Run(rs, startIndex - rs, i.Value);

				return n.Next;
			}

			if (startIndex <= rs && endIndex >= re)
			{
				//Old range is completely covered by new array
				var next = n.Next;
				_Ranges.Remove(n);
				n = next;
			}
			else if (startIndex > rs)
			{
				//Old range ended earlier then new range
				n.Value.Run = new Run(rs, startIndex - rs, i.Value);
				n = n.Next;
			}
			else //Range starts earlier
			{
				n.Value.Run = new Run(endIndex, re - endIndex, i.Value);
				return n;
			}
		}

		return null;
	}

	/// <summary>
	/// Returns the node that ends up holding range, whether it merged into node, into its
	/// predecessor or was newly inserted.
	/// </summary>
	LinkedListNode<RunNode> AddBeforeSimilarRange(LinkedListNode<RunNode> node, Run range)
	{
		Run combinedRange;

		if (TryMergeRanges(range, node.Value.Run, out combinedRange))
		{
			if (node.Previous != null && TryMergeRanges(node.Previous.Value.Run, combinedRange, out var p))
			{
				node.Value.Run = p;
				_Ranges.Remove(node.Previous);
			}
			else
				node.Value.Run = combinedRange;
			return node;
		}

		if (node.Previous != null && TryMergeRanges(node.Previous.Value.Run, range, out var pr))
		{
			node.Previous.Value.Run = pr;
			return node.Previous;
		}

		return _Ranges.AddBefore(node, new RunNode { Run = range });
	}

	void AddAfterSimilarRange(LinkedListNode<RunNode> node, Run range)
	{
		if (node == null)
		{
			if (_Ranges.Count == 0)
			{
				_Ranges.AddLast(new RunNode { Run = range });
				return;
			}
			else
				node = _Ranges.Last;
		}
		Run combinedRange;

		if (TryMergeRanges(node.Value.Run, range, out combinedRange))
		{
			if (node.Next != null && TryMergeRanges(combinedRange, node.Next.Value.Run, out var p))
			{
				node.Value.Run = p;
				_Ranges.Remove(node.Next);
			}
			else
				node.Value.Run = combinedRange;
			return;
		}

		if (node.Next != null && TryMergeRanges(range, node.Next.Value.Run, out var nr))
			node.Next.Value.Run = nr;

		else
			_Ranges.AddAfter(node, new RunNode { Run = range });
	}

	/// <summary>
	/// Order matters: only r1 directly followed by r2 merges, and the result keeps r1's start.
	/// </summary>
	bool TryMergeRanges(Run r1, Run r2, out Run merged)
	{
		if (r1.End == r2.Start && comparer.Equals(r1.Value, r2.Value))
		{
			merged = new Run(r1.Start, r1.Length + r2.Length, r1.Value);
			return true;
		}
		merged = default(Run);
		return false;
	}

	public IEnumerable<Run> GetRuns() => _Ranges.Select(n => n.Run);

	public override string ToString()
	{
		return $"({_Ranges.Count} ranges)";
	}
}
