/*
 * A plain tree node that only makes the base class's lazily created child list public.
 */
using MeldeTia.Trees;

public class SimpleTreeNode<T1> : TreeNodeBase<T1> where T1 : class, IFlatTreeNode
{
    public new IObservableList<T1> Children => base.Children;
    public SimpleTreeNode(string name = null) : base(name)
    {
    }
}
