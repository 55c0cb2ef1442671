// Stand-in for the IDE shell that hosts the 001 plug-in (the shell is not part of this project):
// its editor base class, object tree and command routing, with only the members that 001 calls.
using System;
using System.Collections.Generic;

/// <summary>
/// A node of the shell's object tree; command targets attach to it.
/// </summary>
public class CommandNode : ISystematicNode
{
	public readonly string Name;
	public readonly CommandNode Parent;
	readonly List<CommandNode> _Children = new List<CommandNode>();
	readonly List<object> _Targets = new List<object>();

	public CommandNode(string name, CommandNode parent)
	{
		Name = name;
		Parent = parent;
		parent?._Children.Add(this);
	}

	public CommandNode[] Children => _Children.ToArray();

	public object[] Targets => _Targets.ToArray();

	public string FullPath => Parent == null ? Name : Parent.FullPath + "/" + Name;

	public ISystematicNode AddChildNode(string name, object tag) => new CommandNode(name, this);

	public ISystematicNode CreateChildLazy(string name, object tag) => new CommandNode(name, this);

	internal void AddTarget(object target) => _Targets.Add(target);
}

public interface ISystematicNode
{
	ISystematicNode AddChildNode(string name, object tag);
	ISystematicNode CreateChildLazy(string name, object tag);
}

/// <summary>
/// What a docked editor is created in: its node of the object tree.
/// </summary>
public class EditorContext
{
	public readonly CommandNode Node;

	public EditorContext(CommandNode node)
	{
		Node = node;
	}

	public EditorContext CreateChildContext(string name, object tag) => new EditorContext(new CommandNode(name, Node));
}

public interface IDockableEditor : IDisposable
{
}

/// <summary>
/// Base of every object that the shell docks: it owns a node of the object tree.
/// </summary>
public class DockedEditorBase : IDockableEditor
{
	readonly EditorContext _Context;

	public DockedEditorBase(EditorContext context)
	{
		_Context = context;
	}

	public CommandNode SystematicNode => _Context.Node;

	public CommandNode ObjectRoot => _Context.Node;

	public virtual void Dispose()
	{
	}
}

public static class ObjectSystemHelpers
{
	public static void AddCommandTarget(CommandNode node, object target, CommandTargetPriority priority) => node.AddTarget(target);

	public static EditorContext CreateEditorContext(CommandNode root, string name) => new EditorContext(new CommandNode(name, root));
}

public static class ProjectHelpers
{
	public static EditorContext CreateVirtualChildNode(CommandNode node, string name) => new EditorContext(new CommandNode(name, node));

	public static void LogException(object source, Exception ex, string description) => Console.Error.WriteLine("{0}: {1}: {2}", source, description, ex);
}
