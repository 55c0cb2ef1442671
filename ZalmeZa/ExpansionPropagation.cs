/*
 * Recursive helpers that set IsExpanded across a TreeNode subtree from a predicate or status
 * evaluators. A node that does not match by itself is expanded only when no child subtree matched.
 */
using System;

public static class ExpansionPropagation
{
	public delegate bool NodePredicate(TreeNode node);

	public static void CollapseRecursive(TreeNode node)
	{
		node.IsExpanded = false;
		foreach (TreeNode child in node.Children)
			CollapseRecursive(child);
	}

	public static void ExpandRecursive(TreeNode node)
	{
		node.IsExpanded = true;
		foreach (TreeNode child in node.Children)
			ExpandRecursive(child);
	}

	public static bool CollapseMatching(TreeNode node, NodePredicate predicate)
	{
		if (predicate(node))
		{
			CollapseRecursive(node);
			return true;
		}
		bool anyMatch = false;
		foreach (TreeNode child in node.Children)
			anyMatch |= CollapseMatching(child, predicate);
		node.IsExpanded = !anyMatch;
		return anyMatch;
	}

	public static bool Evaluate(TreeNode node, Func<TreeNode, StatusCode> evaluator, bool clearMatch = false)
	{
		switch (evaluator(node))
		{
			// Pending expands the whole subtree and is not a match; Ok collapses it and matches;
			// Error expands the descendants but collapses this node and matches. Any other code,
			// such as Cancelled, falls through to the children.
			case StatusCode.Pending:
				ExpandRecursive(node);
				return false;
			case StatusCode.Ok:
				CollapseRecursive(node);
				return true;
			case StatusCode.Error:
				ExpandRecursive(node);
				node.IsExpanded = false;
				return true;
		}
		bool anyMatch = false;
		foreach (TreeNode child in node.Children)
			anyMatch |= Evaluate(child, evaluator, clearMatch);
		node.IsExpanded = !anyMatch;
		// IsMatch is cleared only on nodes reached by the fall-through path that had a matching
		// descendant.
		if (anyMatch & clearMatch)
			node.IsMatch = false;
		return anyMatch;
	}

	public static bool? ResolveCached<T1>(ref bool? cache, T1 arg, Func<T1, StatusCode> evaluator)
	{
		if (cache.HasValue)
			return cache.Value;
		return ClassifyAction(ref cache, evaluator(arg));
	}

	/// <summary>
	/// Pending caches false and returns false, Ok caches and returns true, Error caches false but
	/// returns true, Cancelled returns true without caching, and any other code returns null.
	/// </summary>
	public static bool? ClassifyAction(ref bool? cache, StatusCode code)
	{
		switch (code)
		{
			case StatusCode.Pending:
				cache = false;
				return false;
			case StatusCode.Ok:
				cache = true;
				return true;
			case StatusCode.Error:
				cache = false;
				return true;
			case StatusCode.Cancelled:
				return true;
		}
		return null;
	}

	public static bool EvaluateBoth(TreeNode node, Func<TreeNode, StatusCode> first, Func<TreeNode, StatusCode> second, bool? firstCache = null, bool? secondCache = null)
	{
		// The caches are parameters passed by value, so a value cached here reaches every
		// descendant and their evaluators are not called. Example: if first gives Error on this
		// node, this node counts it as true while all descendants get false from the cache.
		bool? firstResult = ResolveCached(ref firstCache, node, first);
		bool? secondResult = ResolveCached(ref secondCache, node, second);
		bool anyMatch = false;
		foreach (TreeNode child in node.Children)
			anyMatch |= EvaluateBoth(child, first, second, firstCache, secondCache);
		// A null result, from a code ClassifyAction does not know, takes the children's combined
		// result.
		if (!firstResult.HasValue)
			firstResult = anyMatch;
		if (!secondResult.HasValue)
			secondResult = anyMatch;
		bool result = firstResult.Value && secondResult.Value;
		node.IsExpanded = !result;
		return result;
	}

	public static bool EvaluateAll(TreeNode node, Func<TreeNode, StatusCode> first, Func<TreeNode, StatusCode> second, Func<TreeNode, StatusCode> third, bool? firstCache = null, bool? secondCache = null, bool? thirdCache = null)
	{
		bool? firstResult = ResolveCached(ref firstCache, node, first);
		bool? secondResult = ResolveCached(ref secondCache, node, second);
		bool? thirdResult = ResolveCached(ref thirdCache, node, third);
		bool anyMatch = false;
		foreach (TreeNode child in node.Children)
			anyMatch |= EvaluateAll(child, first, second, third, firstCache, secondCache, thirdCache);
		if (!firstResult.HasValue)
			firstResult = anyMatch;
		if (!secondResult.HasValue)
			secondResult = anyMatch;
		if (!thirdResult.HasValue)
			thirdResult = anyMatch;
		bool result = firstResult.Value && secondResult.Value && thirdResult.Value;
		node.IsExpanded = !result;
		return result;
	}
}
