using System.Collections.Generic;

/// <summary>
/// One row of a flat tree: the node, its depth, its place among its siblings and the connector lines that pass it.
/// </summary>
public struct NodeSlot
{
	public ITreeRow Node;
	public object ChildN;
	public bool HasChildren;
	public bool IsFirst;
	public bool IsLast;
	public bool IsCollapsed;
	public int RecursionDepth;
	public ulong HorizontalLinesMask;
	public List<int> ContinuationIndices;
}
