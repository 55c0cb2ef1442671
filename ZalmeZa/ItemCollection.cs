/// <summary>
/// A node whose tree items live in the public Items2 list, which the explicit IItemsProvider.Items
/// implementation exposes as an enumerable.
/// </summary>
public class ItemCollection: NodeBase, IScope, IItemsProvider 
{
    System.Collections.Generic.IEnumerable<ITreeItem> IItemsProvider.Items
    {
    get { return Items2; }
    }
    public System.Collections.Generic.List<ITreeItem> Items2 = new System.Collections.Generic.List<ITreeItem>();
    public ItemCollection() 
    {
    }
}
