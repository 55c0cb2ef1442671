using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

/// <summary>
/// A file or folder of a project directory. A folder lists its subfolders, then its files, each
/// by name; the add commands create new ones on disk.
/// </summary>
public class FileSystemModelNode : IProjectModelNode, IObservableModelNode, IEditableModelNode, IVisualGDBObject
{
	readonly FileSystemModelNode _Parent;
	readonly ModelNodeKind _Kind;
	readonly Func<string, bool> _Filter;
	readonly IPropertySource _Properties;
	string _Path;
	object _Tag;
	ObservableCollection<IProjectModelNode> _Children;
	Action<IObservableModelNode, string> _PropertyChanged;

	public FileSystemModelNode(string path, ModelNodeKind kind, FileSystemModelNode parent, Func<string, bool> filter, IPropertySource properties = null)
	{
		_Path = path;
		_Kind = kind;
		_Parent = parent;
		_Filter = filter;
		_Properties = properties;
		if (kind != ModelNodeKind.File)
			_Children = new ObservableCollection<IProjectModelNode>(Scan());
	}

	public string FullPath => _Path;

	bool IsFolder => _Kind != ModelNodeKind.File;

	FileSystemModelNode[] Scan()
	{
		var folders = Directory.GetDirectories(_Path).Where(_Filter).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).Select(p => new FileSystemModelNode(p, ModelNodeKind.Folder, this, _Filter));
		var files = Directory.GetFiles(_Path).Where(_Filter).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).Select(p => new FileSystemModelNode(p, ModelNodeKind.File, this, _Filter));
		return folders.Concat(files).ToArray();
	}

	public string GetShortName() => Path.GetFileName(_Path);

	public ModelNodeKind GetKind() => _Kind;

	public ModelItemLocation GetLocation() => new ModelItemLocation(_Path, LocationKind.LocalFile);

	public ModelImage GetImage() => new ModelImage(_Kind);

	public ObservableCollection<IProjectModelNode> GetChildCollection() => _Children;

	public IPropertySource GetChildSource() => _Properties;

	public IVisualGDBObject GetObject() => this;

	public object GetTag() => _Tag;

	public void SetTag(object tag) => _Tag = tag;

	public void AddPropertyChangedHandler(Action<IObservableModelNode, string> handler) => _PropertyChanged += handler;

	public void RemovePropertyChangedHandler(Action<IObservableModelNode, string> handler) => _PropertyChanged -= handler;

	public bool IsBold() => _Parent == null;

	public bool IsExpandedByDefault() => _Parent == null;

	public bool Activate() => false;

	public bool CanRename() => _Parent != null;

	/// <summary>
	/// Moves the file or folder on disk; a folder's children are listed again under the new path.
	/// </summary>
	public void Rename(string newName)
	{
		string newPath = Path.Combine(Path.GetDirectoryName(_Path), newName);
		if (IsFolder)
			Directory.Move(_Path, newPath);
		else
			File.Move(_Path, newPath);
		_Path = newPath;
		if (IsFolder)
		{
			_Children.Clear();
			foreach (var child in Scan())
				_Children.Add(child);
		}
		_PropertyChanged?.Invoke(this, "ShortName");
	}

	public ItemDeleteMode GetSupportedDeleteModes() => _Parent == null ? ItemDeleteMode.None : ItemDeleteMode.DeleteFromDisk;

	public void Delete(bool fromDisk)
	{
		if (fromDisk)
		{
			if (IsFolder)
				Directory.Delete(_Path, true);
			else
				File.Delete(_Path);
		}
		_Parent?._Children.Remove(this);
	}

	public void EndEdit(string newName)
	{
		if (newName != null)
			Rename(newName);
	}

	public CommandTreeItem[] GetCommandSet() => null;

	public bool? IsCommandEnabled(object command)
	{
		if (!(command is ProjectCommand projectCommand))
			return null;
		// Existing files are picked in a dialog, which the project model does not show.
		if (projectCommand == ProjectCommand.AddExistingItem)
			return false;
		return IsFolder;
	}

	/// <summary>
	/// New items get the first free name: "NewFile.c", "NewFile1.c", ...
	/// </summary>
	public void ExecuteCommand(IItemCommandContext context, object command)
	{
		if (IsCommandEnabled(command) != true)
			return;
		if ((ProjectCommand)command == ProjectCommand.AddNewFolder)
		{
			string path = FreeName("New Folder", "");
			Directory.CreateDirectory(path);
			Insert(new FileSystemModelNode(path, ModelNodeKind.Folder, this, _Filter));
		}
		else
		{
			string path = FreeName("NewFile", ".c");
			File.WriteAllText(path, "");
			Insert(new FileSystemModelNode(path, ModelNodeKind.File, this, _Filter));
		}
	}

	string FreeName(string stem, string extension)
	{
		string path = Path.Combine(_Path, stem + extension);
		for (int i = 1; File.Exists(path) || Directory.Exists(path); i++)
			path = Path.Combine(_Path, stem + i + extension);
		return path;
	}

	void Insert(FileSystemModelNode node)
	{
		int index = 0;
		while (index < _Children.Count && Compare((FileSystemModelNode)_Children[index], node) < 0)
			index++;
		_Children.Insert(index, node);
	}

	static int Compare(FileSystemModelNode a, FileSystemModelNode b)
	{
		if (a.IsFolder != b.IsFolder)
			return a.IsFolder ? -1 : 1;
		return StringComparer.OrdinalIgnoreCase.Compare(a._Path, b._Path);
	}
}

/// <summary>
/// The root of a project's tree: its directory.
/// </summary>
public class ProjectRootModelNode : FileSystemModelNode, IProjectOwnerNode
{
	public ProjectRootModelNode(string path, Func<string, bool> filter, IPropertySource properties) : base(path, ModelNodeKind.Project, null, filter, properties)
	{
	}
}
