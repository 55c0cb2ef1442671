/*
 * Mirrors the project model as a tree of nodes for the IDE's project tree. Each node wraps one
 * model node, tags that model node with itself, and listens to its property changes and to its
 * observable child collection. As the model changes, the node rebuilds or patches its child list,
 * its by-name lookup and the shared path index. Replacing the model node through SetNode unhooks
 * the old listeners, drops the cached adapter and child source, and reloads all children. Child
 * lists are guarded by locking the list itself. Changes are reported through the Changed event and
 * to the owning project, and an optional descriptor overrides the label, icon and default action.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

internal class ProjectNode : IProjectTreeNode, IDisposable, IObservableTreeNode
{
    /// <summary>
    /// The owning project, which receives change notifications and builds document paths.
    /// </summary>
    internal readonly VisualGDBProject workspace;
    /// <summary>
    /// Shared by every node of one tree, since children are created with their parent's index.
    /// </summary>
    readonly ProjectNodeIndex _Index;
    IProjectModelNode _ModelNode;
    readonly ProjectNode _Parent;
    /// <summary>
    /// Short name as last read from the model. It is the old key when the parent's name lookup is
    /// updated on rename.
    /// </summary>
    string _LastName;
    NodeDescriptor _Descriptor;
    ProjectItemAdapter _ItemAdapter;
    IPropertySource _ChildSource;
    List<ProjectNode> _Children = new List<ProjectNode>();
    /// <summary>
    /// Keyed by each child's Name, which is the descriptor label when one is set. It is kept in
    /// step with _Children under the same lock.
    /// </summary>
    Dictionary<string, ProjectNode> _ChildrenByName = new Dictionary<string, ProjectNode>();

    internal PortableHost ProjectContext => workspace.PortableHost;

    public IProjectModelNode Node => _ModelNode;

    public event MeldeTia.Tools.TypedEventHandler<IObservableTreeNode, NodeChangedEventArgs> Changed;

    public ProjectNode[] Children
    {
        get
        {
            // Returns a copy taken under the lock, so callers can enumerate it while children
            // change.
            lock (_Children)
                return _Children.ToArray();
        }
    }

    public ProjectNode(VisualGDBProject workspace, ProjectNodeIndex index, IProjectModelNode modelNode, ProjectNode parent)
    {
        this.workspace = workspace;
        _Index = index;
        _Parent = parent;
        SetNode(modelNode);
    }

    internal void SetNode(IProjectModelNode modelNode)
    {
        // Handlers come off the old model node before the field is replaced, so the old node no
        // longer drives this one.
        if (_ModelNode is IObservableModelNode oldObservable)
            oldObservable.RemovePropertyChangedHandler(OnModelPropertyChanged);

        ObservableCollection<IProjectModelNode> oldChildren = _ModelNode?.GetChildCollection();
        if (oldChildren != null)
            oldChildren.CollectionChanged -= OnChildCollectionChanged;

        _ModelNode = modelNode;
        _ChildSource = null;
        DisposeHelper.Dispose(ref _ItemAdapter);

        if (_ModelNode != null)
        {
            _LastName = _ModelNode.GetShortName();
            // The tag lets OnChildCollectionChanged map a removed model node back to its
            // ProjectNode.
            _ModelNode.SetTag(this);

            if (_ModelNode is IObservableModelNode observable)
                observable.AddPropertyChangedHandler(OnModelPropertyChanged);

            ObservableCollection<IProjectModelNode> children = _ModelNode.GetChildCollection();
            if (children != null)
                children.CollectionChanged += OnChildCollectionChanged;
        }

        // Also runs when the model node is null, which just clears the children.
        ReloadChildren();
    }

    void OnModelPropertyChanged(IObservableModelNode sender, string propertyName)
    {
        // ShortName triggers a rename. IconIndex and IsBold only raise Changed with the Icons or
        // StateFlags aspect, and other properties are ignored.
        if (propertyName == "ShortName")
        {
            RefreshName();
            return;
        }
        if (propertyName == "IconIndex")
        {
            Changed?.Invoke(this, new NodeChangedEventArgs("Icons"));
            return;
        }
        if (propertyName == "IsBold")
            Changed?.Invoke(this, new NodeChangedEventArgs("StateFlags"));
    }

    internal void RefreshName()
    {
        string oldName = _LastName;
        _LastName = _ModelNode?.GetShortName();
        // Both names are passed so the parent can rekey its lookup. The root has no parent.
        _Parent?.RenameChild(this, oldName, _LastName);
        workspace.OnNodeChanged(this);
    }

    internal void RenameChild(ProjectNode child, string oldName, string newName)
    {
        lock (_Children)
        {
            // Rekeys only while the old name still maps to this very child, so a sibling already
            // holding that name is not moved.
            if (_ChildrenByName.TryGetValue(oldName, out ProjectNode existing) && existing == child)
            {
                _ChildrenByName.Remove(oldName);
                _ChildrenByName[newName] = child;
            }
        }
    }

    void OnChildCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Items that are not model nodes are dropped, and missing lists become empty arrays.
        IProjectModelNode[] removed = e.OldItems?.OfType<IProjectModelNode>().ToArray() ?? Array.Empty<IProjectModelNode>();
        IProjectModelNode[] added = e.NewItems?.OfType<IProjectModelNode>().ToArray() ?? Array.Empty<IProjectModelNode>();

        // A plain Reset carries no items, so everything is rebuilt and the node reported changed;
        // AddedItemsEventArgs also passes here, bypassing that path to add the full list.
        if (e.Action == NotifyCollectionChangedAction.Reset && !(e is AddedItemsEventArgs))
        {
            ReloadChildren();
            workspace.OnNodeChanged(this);
            return;
        }

        lock (_Children)
        {
            foreach (IProjectModelNode removedNode in removed)
            {
                // The removed child is found through the tag set by SetNode. It leaves the list,
                // the index and the name lookup, then is disposed, which unhooks its listeners and
                // disposes its descendants.
                if (removedNode.GetTag() is ProjectNode child)
                {
                    _Children.Remove(child);
                    _Index.UpdateIndex(child, ProjectNodeIndex.IndexChange.Remove);
                    _ChildrenByName.Remove(child.Name);
                    child.Dispose();
                }
            }

            if (added.Length != 0)
            {
                // A negative starting index, which means no position was given, appends at the
                // end; if the model inserts two items at index 3, both nodes go in at position 3
                // in order. AddedItemsEventArgs always starts at 0, right after the list was
                // cleared.
                int insertAt = e.NewStartingIndex >= 0 ? e.NewStartingIndex : _Children.Count;
                List<ProjectNode> newChildren = added.Select(CreateChild).ToList();
                _Children.InsertRange(insertAt, newChildren);
                foreach (ProjectNode child in newChildren)
                {
                    // A duplicate name overwrites the lookup entry, so FindChild reaches the later
                    // child.
                    _ChildrenByName[child.Name] = child;
                    // UpdateIndex also indexes the descendants, which each child built in its own
                    // constructor.
                    _Index.UpdateIndex(child, ProjectNodeIndex.IndexChange.Add);
                }
            }
        }

        // The reload event is not reported here. The Reset branch above reports once after
        // reloading.
        if (!(e is AddedItemsEventArgs))
            workspace.OnNodeChanged(this);
    }

    /// <summary>
    /// The descriptor label takes precedence over the model's short name.
    /// </summary>
    public string Name => _Descriptor?.label ?? _ModelNode?.GetShortName();

    public ProjectNodeFlags Flags
    {
        get
        {
            ProjectNodeFlags flags = ProjectNodeFlags.None;
            // The root is always expandable, even without a child collection.
            if (_ModelNode?.GetChildCollection() != null || _Parent == null)
                flags |= ProjectNodeFlags.Expandable;

            // A descriptor action makes the node activatable without consulting the model, and
            // bold is then not checked. Otherwise only observable model nodes are activatable and
            // may be bold.
            if (_Descriptor?.defaultAction != null)
                flags |= ProjectNodeFlags.Activatable;
            else if (_ModelNode is IObservableModelNode observable)
            {
                flags |= ProjectNodeFlags.Activatable;
                if (observable.IsBold())
                    flags |= ProjectNodeFlags.Bold;
            }

            LocationKind? locationKind = _ModelNode?.GetLocation().Kind;
            // Only file-kind nodes at local or remote file locations open documents, and generated
            // ones among them are not editable.
            if (locationKind == LocationKind.RemoteFile || locationKind == LocationKind.LocalFile)
            {
                if (_ModelNode?.GetKind() == ModelNodeKind.File)
                {
                    flags |= ProjectNodeFlags.OpensDocument;
                    if (!(_ModelNode is IGeneratedModelNode))
                        flags |= ProjectNodeFlags.Editable;
                }
            }
            return flags;
        }
    }

    /// <summary>
    /// A null model node builds the path from a default location.
    /// </summary>
    public ZalmeZa.Documents.DocumentPath Path => workspace.CreateRootPath(_ModelNode?.GetLocation() ?? default(ModelItemLocation));

    public NodeImage Image
    {
        get
        {
            // The descriptor icon takes precedence. A CMake warning icon is swapped for the
            // generic warning status image, and its overlay is dropped.
            if (_Descriptor?.imageIndex != null)
                return new NodeImage(_Descriptor.imageIndex, null);

            ModelImage image = _ModelNode?.GetImage() ?? default(ModelImage);
            if (image.Icon is VisualGDB.CMakeClient.CMakeImageIndex cmakeIcon && cmakeIcon == VisualGDB.CMakeClient.CMakeImageIndex.Warning)
                return new NodeImage(MeldeTia.StatusReportType.Warning, null);

            return new NodeImage(image.Icon, image.Overlay);
        }
    }

    public IDockableEditor ItemAdapter
    {
        get
        {
            if (_ModelNode == null)
                return null;
            // Created lazily for the current model node. SetNode disposes it, so the next read
            // builds a fresh adapter; with no model node, the result is null.
            return _ItemAdapter ?? (_ItemAdapter = new ProjectItemAdapter(ObjectSystemHelpers.CreateEditorContext(workspace.ObjectRoot, Path.FullPath), this, _ModelNode));
        }
    }

    public bool IsRoot => _Parent == null;

    public INodeViewProvider ViewProvider => null;

    public INodeChildSource ChildSource
    {
        get
        {
            // A non-null source from the model is cached; a null one is asked for again on the
            // next read. A new wrapper is made on every read.
            if (_ChildSource == null)
                _ChildSource = _ModelNode?.GetChildSource();
            if (_ChildSource != null)
                return new NodeChildSource(_ChildSource);
            return null;
        }
    }

    public NodeExpansionState ExpansionState
    {
        get
        {
            if (_ModelNode is IObservableModelNode observable && observable.IsExpandedByDefault())
                return NodeExpansionState.Expanded;
            return NodeExpansionState.Collapsed;
        }
    }

    public IProjectTreeNode[] GetChildren(ChildQueryOptions options) => Children;

    internal ProjectNode FindChild(string[] fullPath, int start)
    {
        // Running past the last name returns this node. So FindChild of src then main.c from 0
        // goes to child src, then to its child main.c, and an empty path yields the node itself.
        if (start >= fullPath.Length)
            return this;

        ProjectNode node;
        // Only the lookup is locked; the descent continues in the child without holding this lock.
        lock (_Children)
        {
            if (!_ChildrenByName.TryGetValue(fullPath[start], out node))
                return null;
        }
        return node.FindChild(fullPath, start + 1);
    }

    public NodePath GetPath()
    {
        List<string> names = new List<string>();
        // The loop stops before the root, so the root's name is left out and its path is empty. A
        // node two levels down gives its parent's name, then its own.
        for (ProjectNode node = this; node?._Parent != null; node = node._Parent)
            names.Add(node.Name);
        names.Reverse();
        return new NodePath(names.ToArray());
    }

    internal void ReloadChildren()
    {
        lock (_Children)
        {
            // Every current child, with its descendants, leaves the index before being disposed.
            foreach (ProjectNode child in _Children)
                _Index.UpdateIndex(child, ProjectNodeIndex.IndexChange.Remove);
            DisposeHelper.DisposeAll(_Children);
            _Children.Clear();
            _ChildrenByName.Clear();
        }

        ObservableCollection<IProjectModelNode> children = _ModelNode?.GetChildCollection();
        // The current model children go through the normal change handler as one add at index 0.
        if (children != null)
            OnChildCollectionChanged(children, new AddedItemsEventArgs(children));
    }

    /// <summary>
    /// Unhooks from the model and disposes the adapter and every child, cascading down the subtree.
    /// Index entries are not touched here; both removal paths update the index first.
    /// </summary>
    public void Dispose()
    {
        if (_ModelNode is IObservableModelNode observable)
            observable.RemovePropertyChangedHandler(OnModelPropertyChanged);

        ObservableCollection<IProjectModelNode> children = _ModelNode?.GetChildCollection();
        if (children != null)
            children.CollectionChanged -= OnChildCollectionChanged;

        DisposeHelper.Dispose(ref _ItemAdapter);
        DisposeHelper.DisposeAll(_Children);
    }

    public string Localize(string key) => workspace.GetMenuPath(key);

    public void HandleNotification(NodeNotification notification)
    {
        // Only an edit cancellation is handled: an editable model node is told to end editing with
        // null.
        if (notification is NodeNotification.EditCancelled)
            (_ModelNode as IEditableModelNode)?.EndEdit(null);
    }

    public bool ActivateDefault()
    {
        // A descriptor action runs instead of the model's activation and always reports the
        // activation as handled.
        if (_Descriptor?.defaultAction != null)
        {
            _Descriptor.defaultAction();
            return true;
        }
        return (_ModelNode as IObservableModelNode)?.Activate() ?? false;
    }

    public OwnerInfo GetOwnerInfo()
    {
        // Walks up from this node, itself included, to the nearest owner model node. The result is
        // null when none is found.
        for (ProjectNode node = this; node != null; node = node._Parent)
        {
            if (node._ModelNode is IProjectOwnerNode owner)
                return new OwnerInfo(((IProjectModelNode)owner).GetImage().Icon, ((IProjectModelNode)owner).GetShortName());
        }
        return null;
    }

    public void SetDescriptor(NodeDescriptor descriptor)
    {
        // The descriptor replaces the label, icon and default action, so both the Changed event
        // and the project are notified.
        _Descriptor = descriptor;
        Changed?.Invoke(this, new NodeChangedEventArgs("Icons"));
        workspace.OnNodeChanged(this);
    }

    ProjectNode CreateChild(IProjectModelNode modelNode) => new ProjectNode(workspace, _Index, modelNode, this);

    public class AddedItemsEventArgs : NotifyCollectionChangedEventArgs
    {
        /// <summary>
        /// An Add event starting at index 0. OnChildCollectionChanged inserts its whole list and,
        /// recognising the type, skips the change notification.
        /// </summary>
        public AddedItemsEventArgs(IList items) : base(NotifyCollectionChangedAction.Add, items, 0)
        {
        }
    }

    public class NodeDescriptor
    {
        public string label;
        public Enum imageIndex;
        public Action defaultAction;

        public NodeDescriptor(string label, Enum imageIndex, Action defaultAction = null)
        {
            this.label = label;
            this.imageIndex = imageIndex;
            this.defaultAction = defaultAction;
        }
    }

    class NodeChildSource : ChildSourceBase, INodeChildSource
    {
        IPropertySource _Source;

        public NodeChildSource(IPropertySource source)
        {
            _Source = source;
        }

        /// <summary>
        /// Builds nodes from the source's current contents on each call.
        /// </summary>
        public SettingsTree.NodeBase[] GetChildNodes() => PropertyTreeBuilder.BuildNodes(_Source.GetContents().Items, true);
    }
}
