// Stand-in for the IDE shell that hosts the 001 plug-in (the shell is not part of this project):
// the item views, context menus and item commands of its project tree, with only the members
// that 001 implements or calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dravidor.IDE.Interfaces.ProjectSystem
{
	public enum AddableItemKind
	{
		NewFile,
		ExistingFile,
		NewFolder,
		Reference,
	}

	public interface IProjectItemWithAddCommands
	{
		void AddItem(IItemActionContext context, AddableItemKind kind);
		AddItemStatus CanAddtem(AddableItemKind kind);
	}

	public interface IEditablePhysicalItem
	{
		bool CanRename { get; }
		ZalmeZa.Documents.DocumentPath FullPath { get; }
		ZalmeZa.Documents.DocumentPath Rename(string newName);
		ItemDeleteMode SupportedDeleteModes { get; }
		void DeleteWithoutConfirmation(ItemDeleteMode mode);
	}

	public interface IProjectItemWithProperties
	{
		void ShowProperties(IItemActionContext context);
	}
}

public interface IItemActionContext
{
}

public enum AddItemStatus
{
	Unsupported,
	Disabled,
	Enabled,
}

public static class AddItemStatusHelpers
{
	public static AddItemStatus FromEnabled(bool enabled) => enabled ? AddItemStatus.Enabled : AddItemStatus.Disabled;
}

public interface IProjectItemView
{
	Dravidor.IDE.Interfaces.ProjectSystem.IEditablePhysicalItem PhysicalItem { get; }
}

/// <summary>
/// The object a model item's commands run against.
/// </summary>
public interface IItemCommandContext
{
}

public struct MenuImage
{
	public readonly Enum Icon;
}

public interface IContextMenuItem
{
	string Label { get; }
	string DisplayName { get; }
	MenuImage Image { get; }
	bool HasEnabledItems { get; }
	bool CanAddChildren { get; }
	IEnumerable<IContextMenuItem> Children { get; }
	void Activate();
	event Action ModelChanged;
}

public interface IContextMenuProvider
{
	void ProvideChildren(ref IContextMenuItem[] items);
}

/// <summary>
/// Shell-wide commands.
/// </summary>
public enum CoreCommandId
{
	ViewProperties,
}

/// <summary>
/// Commands that the project tree runs itself through the item interfaces.
/// </summary>
public enum ProjectCommandId
{
	OpenItem,
	RenameItem,
	DeleteItem,
	RemoveItem,
	ItemProperties,
}

/// <summary>
/// The menu layout read from Rules/Layout/MergedMenus.tree: tab-indented folder names.
/// </summary>
public class MergedMenuTemplate
{
	readonly Folder _Root;

	MergedMenuTemplate(Folder root)
	{
		_Root = root;
	}

	public Folder GetRoot() => _Root;

	public static MergedMenuTemplate FromTextFile(string path, bool createMissing)
	{
		var root = new Folder(null);
		var stack = new List<Folder> { root };
		foreach (var line in System.IO.File.ReadAllLines(path))
		{
			if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
				continue;
			int depth = line.Length - line.TrimStart('\t').Length;
			if (depth >= stack.Count)
				throw new FormatException("Unexpected indentation in " + path + ": " + line);
			stack.RemoveRange(depth + 1, stack.Count - depth - 1);
			var folder = stack[depth].ProvideSubfolder(line.Trim());
			stack.Add(folder);
		}
		return new MergedMenuTemplate(root);
	}

	public class Folder
	{
		public readonly string Name;
		readonly List<Folder> _Subfolders = new List<Folder>();

		public Folder(string name)
		{
			Name = name;
		}

		public Folder[] Subfolders => _Subfolders.ToArray();

		public Folder ProvideSubfolder(string name)
		{
			var folder = _Subfolders.FirstOrDefault(f => f.Name == name);
			if (folder == null)
				_Subfolders.Add(folder = new Folder(name));
			return folder;
		}
	}
}

public static class MenuMerging
{
	/// <summary>
	/// Puts the added items into the template folder: a folder of the template becomes a submenu
	/// that holds them, and without a folder they are appended to the existing items.
	/// </summary>
	public static IContextMenuItem[] Merge(IContextMenuItem[] items, IContextMenuItem[] added, MergedMenuTemplate.Folder folder)
	{
		var result = new List<IContextMenuItem>(items ?? Array.Empty<IContextMenuItem>());
		if (added.Length == 0)
			return result.ToArray();
		if (folder?.Name == null)
			result.AddRange(added);
		else
			result.Add(new Submenu(folder.Name, added));
		return result.ToArray();
	}

	class Submenu : IContextMenuItem
	{
		readonly IContextMenuItem[] _Items;

		public Submenu(string label, IContextMenuItem[] items)
		{
			Label = label;
			_Items = items;
		}

		public string Label { get; }
		public string DisplayName => Label;
		public MenuImage Image => default(MenuImage);
		public bool HasEnabledItems => _Items.Any(i => i.HasEnabledItems);
		public bool CanAddChildren => true;
		public IEnumerable<IContextMenuItem> Children => _Items;
		public void Activate() { }
		public event Action ModelChanged;
	}
}
