/// <summary>
/// A tree node whose children are nodes of type T.
/// </summary>
public interface INode<T> where T : class, IFlatTreeNode
{
}
