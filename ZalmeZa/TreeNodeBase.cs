/*
 * A base tree node that holds a name, an expanded state, a hidden flag and a child collection that
 * is created only when first needed. It reports changes both as property notifications and through
 * the Bind method of its tree context. SetTree sets that context: it clears the hidden flag and
 * passes the new context down to the children.
 */
using MeldeTia.Trees;
using MeldeTia.Tools;
using System.Linq;

public class TreeNodeBase<T1> : NotifyPropertyChangedImpl, INode<T1>, IFlatTreeNode, ITreeRow where T1 : class, IFlatTreeNode
{
    string name;
    bool isExpanded = true;
    public virtual string Name
    {
        get => name;
        set
        {
            if (name != value)
            {
                name = value;
                OnPropertyChanged("Name");
            }
        }
    }

    public TreeNodeBase(string name = null) => this.name = name;

    public virtual bool IsExpanded
    {
        get => isExpanded;
        // The protected setter uses the same path as changes made from the GUI, marked as a
        // program change, so listeners are told in either case.
        protected set => SetIsExpandedFromGUIThread(value, ExpansionChangeSource.Program);
    }

    public virtual void SetIsExpandedFromGUIThread(bool value, ExpansionChangeSource state)
    {
        if (isExpanded != value)
        {
            isExpanded = value;
            OnPropertyChanged("IsExpanded");
            tree?.Bind(new TreeChangedEventArgs.ExpandedChangedArgs());
        }
    }

    private ChildCollection<T1> children;
    protected IObservableList<T1> Children
    {
        get
        {
            if (children == null)
            {
                // The collection is created on first access with the current tree as its owner.
                // Initial children are loaded inside a scope opened on the tree; with no tree, the
                // using statement receives null and opens no scope.
                children = new ChildCollection<T1>(tree);
                using (tree?.BeginScope(false))
                    LoadInitialChildren(children);
            }

            return children;
        }
    }

    IObjectHolder ITreeRow.Tree => tree;

    protected virtual void LoadInitialChildren(IObservableList<T1> source)
    {
    }

    /// <summary>
    /// This reads the field instead of Children, so asking never creates the children; a node whose
    /// children were never created reports false.
    /// </summary>
    public virtual bool HasChildren => children?.Any() ?? false;

    public bool IsPlaceholder2 => false;

    int IFlatTreeNode.FlatIndex
    {
        get => index;
        set => index = value;
    }

    protected virtual bool ComputeHidden() => isHidden;

    bool IFlatTreeNode.IsHidden
    {
        get => ComputeHidden();
        set => isHidden = value;
    }

    internal void SetTree(IContextHolder newTree)
    {
        if (tree == newTree)
            return;

        // Moving into another tree, or out of one, clears the hidden flag, so the old tree's
        // filter result is not carried over.
        isHidden = false;
        tree = newTree;
        children?.SetOwner(newTree);
    }

    IContextHolder tree;
    bool isHidden;

    protected virtual string EffectiveTextFilterForHighlighting => tree?.Id;

    public override string ToString() => name;

    void IFlatTreeNode.SetTree(IContextHolder newTree) => SetTree(newTree);

    IFlatTreeNode[] IFlatTreeNode.GetChildNodes(bool forceCreation)
    {
        // With forceCreation false and no collection yet, null is returned instead of building
        // one; FilteredTree's lazy pass depends on this.
        if (!forceCreation && children == null)
            return null;

        return Children.ToArray();
    }

    NodeSlot ITreeRow.GetChildren(Alignment2 alignment) => tree?.GetItem(index) ?? default;

    int index;

    protected System.Collections.Generic.IEnumerable<T1> GetChildItems() => children;
}
