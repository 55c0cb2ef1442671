/*
 * Presents a project tree node to the IDE's command and context-menu system. The adapter registers
 * a TargetImpl as the command target for its node and picks a command tree: project-root commands
 * for the root, the model object's own command set when it has one, or else generic folder or item
 * commands. TargetImpl answers add, rename, delete and properties requests by turning them into
 * project commands or editable-node calls. ChildItemNode wraps each command tree entry as a
 * context menu item, hiding entries the object reports as disabled and always disabling a fixed
 * set of item-level commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal class ProjectItemAdapter : DockedEditorBase, IProjectItemView, IDockableEditor, IDisposable, IItemCommandContext, IContextMenuProvider
{
    readonly ProjectNode _Node;
    readonly IVisualGDBObject _Object;
    /// <summary>
    /// Stays null for a non-root node with no model object, which leaves the context menu without
    /// project item entries.
    /// </summary>
    CommandTreeItem _CommandTree;
    readonly TargetImpl _Target;

    public Dravidor.IDE.Interfaces.ProjectSystem.IEditablePhysicalItem PhysicalItem => _Target;

    public ProjectItemAdapter(EditorContext context, ProjectNode node, IProjectModelNode modelNode) : base(context)
    {
        _Node = node;
        _Object = modelNode.GetObject();
        _Target = new TargetImpl(this);

        // Registered before the root check, so the root node also gets the target.
        ObjectSystemHelpers.AddCommandTarget((CommandNode)SystematicNode, _Target, CommandTargetPriority.Normal);
        if (node.IsRoot)
        {
            _CommandTree = CommandTrees.ProjectRoot;
            return;
        }

        // Folder and virtual folder nodes without their own command set share the folder commands.
        // Anything else falls back to item commands.
        if (_Object != null)
        {
            if (_Object.GetCommandSet() != null)
                _CommandTree = CommandTrees.FromCommandSet(_Object.GetCommandSet());
            else if (modelNode.GetKind() == ModelNodeKind.VirtualFolder || modelNode.GetKind() == ModelNodeKind.Folder)
                _CommandTree = CommandTrees.FolderCommands;
            else
                _CommandTree = CommandTrees.ItemCommands;
        }
    }

    public void ProvideChildren(ref IContextMenuItem[] items)
    {
        if (_CommandTree == null)
            return;
        // The wrapper covers the whole command tree, but only its children become menu entries.
        // They are merged under the Project Item subfolder of the host's merged menus.
        ChildItemNode node = new ChildItemNode(_Object, _CommandTree, this, _Node);
        items = MenuMerging.Merge(items, node.Children.ToArray(), _Node.workspace.PortableHost.MergedMenus.GetRoot().ProvideSubfolder("Project Item"));
    }

    public class TargetImpl : Dravidor.IDE.Interfaces.ProjectSystem.IProjectItemWithAddCommands, Dravidor.ObjectSystem.ISystematicCommandTarget, Dravidor.IDE.Interfaces.ProjectSystem.IEditablePhysicalItem, Dravidor.IDE.Interfaces.ProjectSystem.IProjectItemWithProperties
    {
        ProjectItemAdapter _Adapter;

        /// <summary>
        /// Null when the model node is not editable. CanRename then reports false, delete and
        /// rename skip the model call, and no delete modes are offered for non-root nodes.
        /// </summary>
        IEditableModelNode EditableItem => _Adapter._Node.Node as IEditableModelNode;

        public TargetImpl(ProjectItemAdapter owner)
        {
            _Adapter = owner;
        }

        public bool CanRename
        {
            get { return EditableItem?.CanRename() ?? false; }
        }

        public ZalmeZa.Documents.DocumentPath FullPath => _Adapter._Node.Path;

        /// <summary>
        /// Only new file, existing file and new folder map to project commands. Other kinds return
        /// null, which AddItem ignores and CanAddtem reports as unsupported.
        /// </summary>
        static ProjectCommand? TranslateCommand(Dravidor.IDE.Interfaces.ProjectSystem.AddableItemKind kind)
        {
            switch (kind)
            {
                case Dravidor.IDE.Interfaces.ProjectSystem.AddableItemKind.NewFile:
                    return ProjectCommand.AddNewItem;
                case Dravidor.IDE.Interfaces.ProjectSystem.AddableItemKind.ExistingFile:
                    return ProjectCommand.AddExistingItem;
                case Dravidor.IDE.Interfaces.ProjectSystem.AddableItemKind.NewFolder:
                    return ProjectCommand.AddNewFolder;
                default:
                    return null;
            }
        }

        public void AddItem(IItemActionContext context, Dravidor.IDE.Interfaces.ProjectSystem.AddableItemKind kind)
        {
            ProjectCommand? command = TranslateCommand(kind);
            if (command.HasValue)
                _Adapter._Object?.ExecuteCommand(_Adapter, command.Value);
        }

        public AddItemStatus CanAddtem(Dravidor.IDE.Interfaces.ProjectSystem.AddableItemKind kind)
        {
            ProjectCommand? command = TranslateCommand(kind);
            if (command.HasValue)
            {
                bool? enabled = _Adapter._Object?.IsCommandEnabled(command.Value);
                // A missing model object leaves enabled null, which counts as enabled.
                return AddItemStatusHelpers.FromEnabled(enabled ?? true);
            }
            return AddItemStatus.Unsupported;
        }

        public void DeleteWithoutConfirmation(ItemDeleteMode mode)
        {
            // Deleting the root removes the whole project from the host instead of deleting a
            // model node. Accordingly, the root supports only removal from the project.
            if (_Adapter._Node.IsRoot)
            {
                _Adapter._Node.workspace.Host.RemoveProject();
                return;
            }
            // Any mode other than DeleteFromDisk passes false.
            EditableItem?.Delete(mode == ItemDeleteMode.DeleteFromDisk);
        }

        public ItemDeleteMode SupportedDeleteModes
        {
            get
            {
                if (_Adapter._Node.IsRoot)
                    return ItemDeleteMode.RemoveFromProject;
                return EditableItem?.GetSupportedDeleteModes() ?? ItemDeleteMode.None;
            }
        }

        public ZalmeZa.Documents.DocumentPath Rename(string newName)
        {
            EditableItem?.Rename(newName);
            // The node re-reads its short name, which rekeys it in its parent's name lookup and
            // signals a change, before the path is returned.
            _Adapter._Node.RefreshName();
            return FullPath;
        }

        public void ShowProperties(IItemActionContext context)
        {
            NodePath path = _Adapter._Node.GetPath();
            // Properties open as a virtual document keyed by this node's path from the root.
            _Adapter._Node.workspace.RequestVirtualDocument(path);
        }
    }

    class ChildItemNode : IContextMenuItem
    {
        IVisualGDBObject _Object;
        CommandTreeItem _Command;
        readonly IItemCommandContext _Context;
        readonly ProjectNode _Node;

        public ChildItemNode(IVisualGDBObject obj, CommandTreeItem command, IItemCommandContext context, ProjectNode node)
        {
            _Object = obj;
            _Command = command;
            _Context = context;
            _Node = node;
        }

        public int IsExpanded { get; set; }

        /// <summary>
        /// Returns null when there is no model object; callers count null as disabled through
        /// GetValueOrDefault.
        /// </summary>
        bool? IsCommandEnabled(object command)
        {
            // ViewProperties, rename, delete, remove, open and item properties are always disabled
            // here, whatever the model object says.
            if (command is CoreCommandId coreCommand)
            {
                if (coreCommand == CoreCommandId.ViewProperties)
                    return false;
            }
            if (command is ProjectCommandId projectCommand)
            {
                if (projectCommand == ProjectCommandId.RenameItem || projectCommand == ProjectCommandId.DeleteItem || projectCommand == ProjectCommandId.RemoveItem || projectCommand == ProjectCommandId.OpenItem)
                    return false;
                if (projectCommand == ProjectCommandId.ItemProperties)
                    return false;
            }
            return _Object?.IsCommandEnabled(command);
        }

        public bool HasEnabledItems
        {
            get
            {
                // A group counts as enabled when any of its direct child commands is enabled. A
                // leaf uses its own command.
                CommandTreeItem[] children = _Command.Children;
                if (children != null)
                    return children.Any(x => IsCommandEnabled(x.Command).GetValueOrDefault());
                return IsCommandEnabled(_Command.Command).GetValueOrDefault();
            }
        }

        public bool CanAddChildren
        {
            get
            {
                // Groups can always take children; a leaf can only when its command is enabled.
                if (_Command.Children == null)
                    return IsCommandEnabled(_Command.Command).GetValueOrDefault();
                return true;
            }
        }

        public string Label => _Command.Label;

        public MenuImage Image => default(MenuImage);

        /// <summary>
        /// The display name key is resolved through the node, which asks the project for the menu
        /// path.
        /// </summary>
        public string DisplayName => _Node.Localize(_Command.DisplayNameKey);

        public IEnumerable<IContextMenuItem> Children
        {
            get
            {
                CommandTreeItem[] children = _Command.Children;
                // Each child is wrapped again with the same object, context and node, and entries
                // with nothing enabled are dropped. A leaf yields an empty sequence.
                IEnumerable<IContextMenuItem> items = children?.Select(x => new ChildItemNode(_Object, x, _Context, _Node)).Where(x => x.HasEnabledItems);
                return items ?? Enumerable.Empty<IContextMenuItem>();
            }
        }

        public void Activate()
        {
            // Entries without a command do nothing when activated.
            if (_Command.Command != null)
                _Object?.ExecuteCommand(_Context, _Command.Command);
        }

        public event Action ModelChanged;

        public override string ToString() => Label;
    }
}
