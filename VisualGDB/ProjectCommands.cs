using System;
using System.Linq;

/// <summary>
/// Commands that a project model object carries out on its items.
/// </summary>
public enum ProjectCommand
{
	AddNewItem,
	AddExistingItem,
	AddNewFolder,
}

/// <summary>
/// The model object behind a tree node; it decides which commands it runs.
/// </summary>
public interface IVisualGDBObject
{
	CommandTreeItem[] GetCommandSet();
	bool? IsCommandEnabled(object command);
	void ExecuteCommand(IItemCommandContext context, object command);
}

/// <summary>
/// One entry of an item's command menu: a command, or a group of entries.
/// </summary>
public class CommandTreeItem
{
	public readonly string Label;
	public readonly string DisplayNameKey;
	public readonly object Command;
	public readonly CommandTreeItem[] Children;

	public CommandTreeItem(string label, object command, string displayNameKey = null)
	{
		Label = label;
		Command = command;
		DisplayNameKey = displayNameKey;
	}

	public CommandTreeItem(string label, CommandTreeItem[] children)
	{
		Label = label;
		Children = children;
	}
}

public static class CommandTrees
{
	static readonly CommandTreeItem[] AddCommands =
	{
		new CommandTreeItem("New Item...", ProjectCommand.AddNewItem),
		new CommandTreeItem("Existing Item...", ProjectCommand.AddExistingItem),
		new CommandTreeItem("New Folder", ProjectCommand.AddNewFolder),
	};

	public static readonly CommandTreeItem ProjectRoot = new CommandTreeItem("Project", new[] { new CommandTreeItem("Add", AddCommands) });

	public static readonly CommandTreeItem FolderCommands = new CommandTreeItem("Folder", new[] { new CommandTreeItem("Add", AddCommands) });

	/// <summary>
	/// A file's rename and delete go through the tree's own item commands, so its menu adds none.
	/// </summary>
	public static readonly CommandTreeItem ItemCommands = new CommandTreeItem("Item", new CommandTreeItem[0]);

	public static CommandTreeItem FromCommandSet(CommandTreeItem[] commands) => new CommandTreeItem("Item", commands);
}

/// <summary>
/// A model item's settings, shown by the properties editors.
/// </summary>
public interface IPropertySource
{
	object GetRootObject();
	PropertySourceContents GetContents();
}

public class PropertySourceContents
{
	public readonly object[] Items;

	public PropertySourceContents(object[] items)
	{
		Items = items;
	}
}
