/// <summary>
/// A node of a tree that a FlatTreeModel lays out in rows: its place in the flat list, whether a filter hides it, and its children.
/// </summary>
public interface ITreeNode2
{
	bool IsPlaceholder2 { get; }
	bool HasChildren { get; }
	bool IsExpanded { get; }
	int FlatIndex { get; set; }
	bool IsHidden { get; set; }
	void SetTree(IContextHolder newTree);
	ITreeNode2[] GetChildNodes(bool forceCreation);
}
