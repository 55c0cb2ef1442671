/*
 * Replaces each maximal run of consecutive nodes that match the predicate with a single node built
 * by the group factory, keeping all other nodes in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Parsing.SemanticOutline;

public static class NodeCollapser
{
	public static T[] CollapseMatchingRuns<T>(T[] nodes, Func<T, bool> predicate, GroupFactory<T> createGroup) where T : class, ISemanticOutlineNode
	{
		if (!nodes.Any(predicate))
			return nodes;
		var result = new List<T>();
		// int.MaxValue means no run is open; for a,B,B,c with only B matching, the run opens at 1
		// and is grouped at index 3.
		var runStart = int.MaxValue;
		for (var i = 0; i < nodes.Length; i++)
		{
			if (predicate(nodes[i]))
			{
				if (runStart == int.MaxValue)
					runStart = i;
			}
			else
			{
				if (runStart < i)
					result.Add(createGroup(nodes.Slice(runStart, i - runStart)));
				result.Add(nodes[i]);
				runStart = int.MaxValue;
			}
		}
		if (runStart < nodes.Length)
			result.Add(createGroup(nodes.Slice(runStart, nodes.Length - runStart)));
		return result.ToArray();
	}

	public delegate T GroupFactory<T>(T[] nodes) where T : class, ISemanticOutlineNode;
}
