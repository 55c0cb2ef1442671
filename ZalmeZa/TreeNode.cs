using System.Collections.Generic;

/// <summary>
/// A node of a tree whose expansion the ExpansionPropagation helpers set from a verdict on each node.
/// </summary>
public class TreeNode
{
	public bool IsExpanded { get; set; }
	public bool IsMatch { get; set; }
	public List<TreeNode> Children { get; } = new List<TreeNode>();
}
