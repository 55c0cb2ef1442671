/*
 * A batch of snippets with a set of persistent scope keys and an item count. Combine joins two
 * batches by combining their arrays, taking the union of their key sets and adding their counts.
 */
using System.Collections.Generic;

public struct MergeSet
{
	public Snippet[] Items;
	public readonly HashSet<PersistentScopeKey> Keys;
	public readonly int ItemCount;

	public MergeSet(Snippet[] items, HashSet<PersistentScopeKey> keys, int itemCount)
	{
		Items = items;
		Keys = keys;
		ItemCount = itemCount;
	}

	public static MergeSet Combine(MergeSet left, MergeSet right)
	{
		return new MergeSet(EnumerableExtensions.Combine(left.Items, right.Items), EnumerableExtensions.Union(left.Keys, right.Keys), left.ItemCount + right.ItemCount);
	}
}
