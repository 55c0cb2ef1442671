using System;

namespace Dravidor.ObjectSystem
{
	/// <summary>
	/// Marks a method of an ISystematicCommandTarget as a command shown in menus and bound to keys.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
	public class VisibleCommandAttribute : Attribute
	{
		public readonly string Name;

		public VisibleCommandAttribute(string name = null)
		{
			Name = name;
		}

		public string ContextMenuPath { get; set; }
		public string ToolbarItemPath { get; set; }
		public string CommandStatusPropertyName { get; set; }
		public bool ConsumesShift { get; set; }
		public bool HideFromMenu { get; set; }
		public GlobalConditions GlobalConditionMask { get; set; }
	}

	/// <summary>
	/// A command that calls its method with a fixed argument after the executor.
	/// </summary>
	public class CommandWithArgumentAttribute : VisibleCommandAttribute
	{
		public readonly object Argument;

		public CommandWithArgumentAttribute(string name, object argument)
			: base(name)
		{
			Argument = argument;
		}
	}

	/// <summary>
	/// The second command of a method that serves two, with its own argument.
	/// </summary>
	public class AlternateCommandWithArgumentAttribute : CommandWithArgumentAttribute
	{
		public AlternateCommandWithArgumentAttribute(string name, object argument)
			: base(name, argument)
		{
		}
	}

	/// <summary>
	/// Groups the commands of an interface under a menu namespace.
	/// </summary>
	[AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
	public class CommandNamespaceAttribute : Attribute
	{
		public readonly string Name;

		public CommandNamespaceAttribute(string name)
		{
			Name = name;
		}

		public string ParentNamespace { get; set; }
	}

	/// <summary>
	/// Keeps a method that needs arguments a key or menu binding cannot supply out of the commands.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class NonSystematicAttribute : Attribute
	{
	}

	/// <summary>
	/// Shows a command group only when the target also implements the given interface.
	/// </summary>
	[AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
	public class ShowableAtRuntimeAttribute : Attribute
	{
		public readonly Type ParentType;

		public ShowableAtRuntimeAttribute(Type parentType)
		{
			ParentType = parentType;
		}
	}
}
