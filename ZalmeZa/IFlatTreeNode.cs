/// <summary>
/// A node of a flattened tree (FlatTreeModel): its row index, the hidden flag that filters set,
/// and its children.
/// </summary>
public interface IFlatTreeNode : ITreeRow
{
	/// <summary>
	/// The name that children are sorted by when no comparison is given.
	/// </summary>
	string Name { get; }
	int FlatIndex { get; set; }
	bool IsHidden { get; set; }
	bool IsPlaceholder2 { get; }
	bool HasChildren { get; }
	void SetTree(IContextHolder newTree);
	IFlatTreeNode[] GetChildNodes(bool forceCreation);
}
