using System;
using System.Collections.ObjectModel;

public enum ModelNodeKind
{
	Project,
	Folder,
	VirtualFolder,
	File,
}

public enum LocationKind
{
	None,
	LocalFile,
	RemoteFile,
}

/// <summary>
/// Where a model item lives: a full path and what kind of place it is.
/// </summary>
public struct ModelItemLocation
{
	public readonly string FullPath;
	public readonly LocationKind Kind;

	public ModelItemLocation(string fullPath, LocationKind kind = LocationKind.LocalFile)
	{
		FullPath = fullPath;
		Kind = kind;
	}
}

public struct ModelImage
{
	public readonly Enum Icon, Overlay;

	public ModelImage(Enum icon, Enum overlay = null)
	{
		Icon = icon;
		Overlay = overlay;
	}
}

/// <summary>
/// One node of a project implementation's tree: the project, a folder or a file.
/// </summary>
public interface IProjectModelNode
{
	string GetShortName();
	ModelNodeKind GetKind();
	ModelItemLocation GetLocation();
	ModelImage GetImage();
	ObservableCollection<IProjectModelNode> GetChildCollection();
	IPropertySource GetChildSource();
	IVisualGDBObject GetObject();
	object GetTag();
	void SetTag(object tag);
}

public interface IObservableModelNode
{
	void AddPropertyChangedHandler(Action<IObservableModelNode, string> handler);
	void RemovePropertyChangedHandler(Action<IObservableModelNode, string> handler);
	bool IsBold();
	bool IsExpandedByDefault();
	bool Activate();
}

public interface IEditableModelNode
{
	bool CanRename();
	void Rename(string newName);
	ItemDeleteMode GetSupportedDeleteModes();
	void Delete(bool fromDisk);
	void EndEdit(string newName);
}

/// <summary>
/// A file the build writes; the tree keeps it read-only.
/// </summary>
public interface IGeneratedModelNode
{
}

/// <summary>
/// A node that owns the items below it (the project, a subproject).
/// </summary>
public interface IProjectOwnerNode
{
}

[Flags]
public enum ItemDeleteMode
{
	None = 0,
	RemoveFromProject = 1,
	DeleteFromDisk = 2,
}
