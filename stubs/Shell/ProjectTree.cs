// Stand-in for the IDE shell that hosts the 001 plug-in (the shell is not part of this project):
// the contracts of its project tree view, with only the members that 001 implements or calls.
using System;
using System.Linq;

/// <summary>
/// Path of a node below a project's root, one name a level.
/// </summary>
public struct NodePath
{
	public readonly string[] Names;

	public NodePath(string[] names)
	{
		Names = names;
	}

	public bool IsValid() => Names != null;

	public string[] GetRelativePath() => Names;

	public override string ToString() => Names == null ? null : string.Join("/", Names);
}

[Flags]
public enum ProjectNodeFlags
{
	None = 0,
	Expandable = 1,
	Activatable = 2,
	Bold = 4,
	OpensDocument = 8,
	Editable = 16,
}

public enum NodeExpansionState
{
	Collapsed,
	Expanded,
}

public enum ChildQueryOptions
{
	Default,
}

public struct NodeImage
{
	public readonly Enum Icon, Overlay;

	public NodeImage(Enum icon, Enum overlay)
	{
		Icon = icon;
		Overlay = overlay;
	}
}

public class NodeChangedEventArgs : EventArgs
{
	public readonly string PropertyName;

	public NodeChangedEventArgs(string propertyName)
	{
		PropertyName = propertyName;
	}
}

public class NodeNotification
{
	public class EditCancelled : NodeNotification
	{
	}
}

public interface IObservableTreeNode
{
	event MeldeTia.Tools.TypedEventHandler<IObservableTreeNode, NodeChangedEventArgs> Changed;
}

public interface INodeViewProvider
{
}

public interface INodeChildSource
{
	SettingsTree.NodeBase[] GetChildNodes();
}

public interface IProjectTreeNode
{
	string Name { get; }
	ProjectNodeFlags Flags { get; }
	ZalmeZa.Documents.DocumentPath Path { get; }
	NodeImage Image { get; }
	IDockableEditor ItemAdapter { get; }
	bool IsRoot { get; }
	INodeViewProvider ViewProvider { get; }
	INodeChildSource ChildSource { get; }
	NodeExpansionState ExpansionState { get; }
	IProjectTreeNode[] GetChildren(ChildQueryOptions options);
	NodePath GetPath();
	string Localize(string key);
	void HandleNotification(NodeNotification notification);
	bool ActivateDefault();
	OwnerInfo GetOwnerInfo();
}
