// Stand-in for the IDE shell that hosts the 001 plug-in (the shell is not part of this project):
// its docking framework and tool-window manager, with only the members that 001 calls. A tool
// window type is registered with a factory; opening it makes its content once and keeps it.
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace Dravidor.DockingFramework
{
	/// <summary>
	/// Where a tool window docks: a side of the main window, then a share of that side. The sides
	/// are WPF's Dock values, kept boxed so that loading this class does not load WPF.
	/// </summary>
	public class DockableObjectLocation
	{
		public readonly Enum Side;
		public readonly Enum SubSide;
		public readonly double Share;

		DockableObjectLocation(Enum side, Enum subSide, double share)
		{
			Side = side;
			SubSide = subSide;
			Share = share;
		}

		public static DockableObjectLocation DockedAtMainWindow(Dock side) => new DockableObjectLocation(side, null, 1);

		public DockableObjectLocation SubDock(Dock side, double share) => new DockableObjectLocation(Side, side, share);
	}
}

namespace Dravidor.IDE.GUI.ToolWindows
{
	public enum CommonToolWindowType
	{
		Files,
		Output,
		BuildLog,
	}

	public static class FilesToolWindow
	{
		/// <summary>
		/// The project tree window.
		/// </summary>
		public class ViewModel : IToolWindowContent
		{
		}
	}
}

namespace DravidorDevGUI.Debugging.ToolWindows
{
	public enum PortableDebugToolWindowType
	{
		LiveWatch,
	}

	public enum MainMenuKind
	{
		Default,
	}
}

public enum OpeningReason
{
	UserActivation,
	Enumeration,
}

public enum ToolWindowActivation
{
	Focus,
}

public enum ToolWindowShowMode
{
	Default,
	Activate,
}

/// <summary>
/// What a tool window shows.
/// </summary>
public interface IToolWindowContent
{
}

public class ToolWindowContext
{
	public readonly Enum WindowType;
	public readonly OpeningReason Reason;

	public ToolWindowContext(Enum windowType, OpeningReason reason)
	{
		WindowType = windowType;
		Reason = reason;
	}
}

public class ToolWindowManager
{
	readonly Dictionary<Enum, Registration> _Types = new Dictionary<Enum, Registration>();
	readonly Dictionary<object, IToolWindowContent> _Opened = new Dictionary<object, IToolWindowContent>();

	public ToolWindowManager(CommandNode node)
	{
		SystematicNode = node;
	}

	public CommandNode SystematicNode { get; }

	public Enum[] RegisteredTypes => new List<Enum>(_Types.Keys).ToArray();

	public Dravidor.DockingFramework.DockableObjectLocation GetLocation(Enum type) => _Types[type].Location;

	public void RegisterRegularPointToolWindowType<TType>(TType type, Dravidor.DockingFramework.DockableObjectLocation location, Func<ToolWindowContext, IToolWindowContent> factory) where TType : Enum
	{
		_Types[type] = new Registration { Location = location, Factory = factory };
	}

	/// <summary>
	/// Opens the window of the type, making its content on the first call.
	/// </summary>
	public TContent RunOpeningHandler<TType, TContent>(TType type, OpeningReason reason, object argument) where TType : Enum where TContent : class
	{
		if (!_Opened.TryGetValue(type, out var content))
			_Opened[type] = content = _Types[type].Factory(new ToolWindowContext(type, reason));
		return content as TContent;
	}

	public TContent CreateToolWindow<TType, TContent>(TType type, ToolWindowShowMode mode, object argument) where TType : Enum where TContent : class => RunOpeningHandler<TType, TContent>(type, OpeningReason.UserActivation, argument);

	/// <summary>
	/// The shell's own windows; the stand-in makes the project tree window on first use and keeps
	/// the others as opened.
	/// </summary>
	public object ShowToolWindow(Enum type, object activation)
	{
		if (!_Opened.TryGetValue(type, out var content))
			_Opened[type] = content = Equals(type, Dravidor.IDE.GUI.ToolWindows.CommonToolWindowType.Files) ? new Dravidor.IDE.GUI.ToolWindows.FilesToolWindow.ViewModel() : null;
		return content;
	}

	public bool IsOpen(object type) => _Opened.ContainsKey(type);

	public object GetMainMenu(DravidorDevGUI.Debugging.ToolWindows.MainMenuKind kind) => SystematicNode;

	public object GetOpener(DravidorDevGUI.Debugging.ToolWindows.PortableDebugToolWindowType type, OpeningReason reason, string preset) => new KeyValuePair<object, string>(type, preset);

	class Registration
	{
		public Dravidor.DockingFramework.DockableObjectLocation Location;
		public Func<ToolWindowContext, IToolWindowContent> Factory;
	}
}
