/*
 * Provides a tree node with a three-state check, inline renaming and an unsaved flag, plus a name
 * filter for such trees. A null check state means the node's checkable children disagree. Changing
 * a node's state pushes it down to every checkable descendant. It then pulls the state back up,
 * and each ancestor recomputes from its children until one stays unchanged. Renames and check
 * changes set IsUnsaved and raise property-change notifications.
 */
using MeldeTia.Tools;
using MeldeTia.Trees.Presentable;

public abstract class CheckableTreeNode<TBase, TCriterion> : EnumFilteredNode<TBase, TCriterion>, IEditableTreeNode, IFlatTreeNode, ITreeRow where TBase : class, IFlatTreeNode where TCriterion : System.Enum
{
    private TBase _Parent;
    private string _RenameLabel;
    private bool _IsRenaming;
    private bool _IsUnsaved;
    private readonly object _Icon;
    private readonly TextStyle _Container;
    private System.Nullable<bool> _VisibleCheckState;

    public abstract void Commit();

    public CheckableTreeNode(TCriterion defaultSortCriterion, string name = null, TBase parent = null) : base(defaultSortCriterion, name)
    {
        Parent = parent;
    }

    public TBase Parent
    {
        get { return _Parent; }
        protected set { _Parent = value; }
    }
    public override string Name
    {
        get { return base.Name; }
        set
        {
            base.Name = value;
            // Any rename, including one applied through BeginRename, marks the node unsaved and
            // also notifies HighlightBlocks.
            IsUnsaved = true;
            OnPropertyChanged("Name");
            OnPropertyChanged("HighlightBlocks");
        }
    }
    public string RenameLabel
    {
        get { return _RenameLabel; }
        set
        {
            _RenameLabel = value;
            OnPropertyChanged("RenameLabel");
        }
    }

    public bool IsRenaming
    {
        get { return _IsRenaming; }
        private set
        {
            _IsRenaming = value;
            OnPropertyChanged("IsRenaming");
        }
    }

    public bool IsUnsaved
    {
        get { return _IsUnsaved; }
        private set
        {
            _IsUnsaved = value;
            OnPropertyChanged("IsUnsaved");
        }
    }

    protected virtual void MarkUnsaved()
    {
        if (!IsUnsaved)
            IsUnsaved = true;
    }
    public virtual object Icon
    {
        get { return _Icon; }
    }

    public virtual TextStyle Container
    {
        get { return _Container; }
    }

    public System.Nullable<bool> VisibleCheckState
    {
        get => _VisibleCheckState;
        // Setting from outside pushes the value to the whole subtree and then re-derives each
        // ancestor.
        set => ApplyVisibleCheckState(value, true);
    }
    /// <summary>
    /// Nothing happens when the state is unchanged. Otherwise the method stores the value and
    /// recurses into every checkable child. changeChildren reaches only OnCheckStateApplied, and
    /// the recursion happens either way. It then asks the parent to recompute from its children and
    /// marks this node unsaved.
    /// </summary>
    protected virtual void ApplyVisibleCheckState(System.Nullable<bool> isChecked, bool changeChildren)
    {
        if(_VisibleCheckState == isChecked)
            return;
        _VisibleCheckState = isChecked;
        OnPropertyChanged("VisibleCheckState");
        foreach(TBase child in Children)
        {
            CheckableTreeNode<TBase, TCriterion> container = child as CheckableTreeNode<TBase, TCriterion>;
            if(container != null)
                container.ApplyVisibleCheckState(isChecked, false);
        }
        CheckableTreeNode<TBase, TCriterion> parent = Parent as CheckableTreeNode<TBase, TCriterion>;
        if(parent != null)
            parent.PropagateToParent();
        MarkUnsaved();
        OnCheckStateApplied(isChecked, changeChildren);
    }

    protected virtual void PropagateToParent()
    {
        // A node without children has nothing to aggregate, so it keeps its own state.
        if(Children.Count == 0)
            return;
        System.Nullable<bool> cs = ComputeChildrenCheckState();
        // The climb continues only while the state changes, so an unchanged ancestor ends the
        // walk.
        if (_VisibleCheckState != cs)
        {
            _VisibleCheckState = cs;
            OnPropertyChanged("VisibleCheckState");
            CheckableTreeNode<TBase, TCriterion> parent = Parent as CheckableTreeNode<TBase, TCriterion>;
            if(parent != null)
                parent.PropagateToParent();
        }
    }

    /// <summary>
    /// Returns the state shared by all checkable children, or null when they differ or none are
    /// checkable: true, true gives true, while true, false gives null.
    /// </summary>
    protected virtual System.Nullable<bool> ComputeChildrenCheckState()
    {
        bool first = true;
        System.Nullable<bool> cs = null;
        foreach(TBase child in Children)
        {
            CheckableTreeNode<TBase, TCriterion> pc = child as CheckableTreeNode<TBase, TCriterion>;
            if(pc == null)
                continue;
            if(first)
            {
                cs = pc.VisibleCheckState;
                first = false;
            }
            else if(cs != pc.VisibleCheckState)
            {
                cs = null;
                break;
            }
        }
        return cs;
    }

    protected virtual System.Nullable<bool> GetAggregateCheckState()
    {
        return ComputeChildrenCheckState();
    }

    public virtual void RefreshCheckState()
    {
        foreach (TBase child in Children)
        {
            CheckableTreeNode<TBase, TCriterion> pc = child as CheckableTreeNode<TBase, TCriterion>;
            if(pc == null)
                continue;
            pc.RefreshCheckState();
        }
        // Children are refreshed first so this node aggregates their updated states; with the base
        // aggregate, a node without checkable children ends up null.
        System.Nullable<bool> cs = GetAggregateCheckState();

        if (cs != _VisibleCheckState)
        {
            _VisibleCheckState = cs;
            OnPropertyChanged("VisibleCheckState");
        }
    }

    protected virtual void OnCheckStateApplied(System.Nullable<bool> isChecked, bool changeChildren)
    {
    }

    public virtual void MoveTo(IEditableTreeNode parent)
    {
    }

    public void BeginRename(AltKind cmd)
    {
        switch(cmd)
        {
        case AltKind.StartRename:
            RenameLabel = Name;
            IsRenaming = true;
            break;
        case AltKind.CancelRename:
            IsRenaming = false;
            break;
        case AltKind.ApplyRename:
            // ApplyRename writes the label back only during an active rename, and it goes through
            // the Name setter, so the node is marked unsaved.
            if(IsRenaming)
                Name = RenameLabel;
            IsRenaming = false;
            break;
        }
    }
}

public class NodeFilter<TBase> : NotifyPropertyChangedImpl, IFilterableTree<TBase> where TBase : class, IFlatTreeNode
{
    private string _NameFilter;
    public event System.EventHandler FilterChanged;
    public string Text
    {
        get { return _NameFilter; }
        set
        {
            if(_NameFilter != value)
            {
                _NameFilter = value;
                OnPropertyChanged("Text");
                // FilterChanged fires only when the text actually changes.
                if(FilterChanged != null) FilterChanged(this, System.EventArgs.Empty);
            }
        }
    }

    public bool ShowAllNodes { get { return string.IsNullOrEmpty(Text); } }
    /// <summary>
    /// With no filter text every node passes, and nodes implementing IFilterableNode decide for
    /// themselves. Any other node passes with ExpandPath when its name contains the text, ignoring
    /// case, with a null name counting as empty. A node that fails gets Warning.
    /// </summary>
    public FilterOutcome ApplyFilterToNode(TBase node)
    {
        if(string.IsNullOrEmpty(Text))
            return FilterOutcome.FromResult(StatusCode.Ok);
        IFilterableNode filterable = node as IFilterableNode;
        if(filterable != null)
            return filterable.ApplyTextFilter(Text);
        if((node.Name ?? "").IndexOf(Text, System.StringComparison.OrdinalIgnoreCase) >= 0)
            return new FilterOutcome(StatusCode.Ok, FilterOutcomeFlags.ExpandPath);
        else
            return FilterOutcome.FromResult(StatusCode.Warning);
    }
}
