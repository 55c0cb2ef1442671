// Stand-in for the IDE shell that hosts the 001 plug-in (the shell is not part of this project):
// its build manager, build sessions and build-log pane, with only the members that 001 calls.
// The lines that a build or configure writes are kept in its output, in order.
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Building;
using ZalmeZa.Commands;
using ZalmeZa.Parsing.BuildLog;

public enum PaneActivationMode
{
	Activate,
	Background,
}

/// <summary>
/// The message lists that the build log can show.
/// </summary>
public enum ToolWindowTypes
{
	Warnings,
	Errors,
}

/// <summary>
/// The panes of the main window that have been opened, in order.
/// </summary>
public class MainWindowPaneSet
{
	readonly List<KeyValuePair<Dravidor.IDE.GUI.ToolWindows.CommonToolWindowType, PaneActivationMode>> _Opened = new List<KeyValuePair<Dravidor.IDE.GUI.ToolWindows.CommonToolWindowType, PaneActivationMode>>();

	public KeyValuePair<Dravidor.IDE.GUI.ToolWindows.CommonToolWindowType, PaneActivationMode>[] Opened
	{
		get
		{
			lock (_Opened)
				return _Opened.ToArray();
		}
	}

	public void CreatePane(Dravidor.IDE.GUI.ToolWindows.CommonToolWindowType type, PaneActivationMode mode)
	{
		lock (_Opened)
			_Opened.Add(new KeyValuePair<Dravidor.IDE.GUI.ToolWindows.CommonToolWindowType, PaneActivationMode>(type, mode));
	}
}

public class BuildManagerHost
{
	readonly BuildManager _Manager = new BuildManager();

	public BuildManager GetBuildManager() => _Manager;
}

public class OperationEngineParameters
{
	public readonly string Name, ToolchainID;

	public OperationEngineParameters(string name, string toolchainID)
	{
		Name = name;
		ToolchainID = toolchainID;
	}
}

/// <summary>
/// The build sessions that the build log lists, newest first, and the one it shows.
/// </summary>
public class BuildManager
{
	public readonly SessionList Sessions = new SessionList();

	public SimpleVGDBCMakeOperationController CreateEngine(OperationEngineParameters parameters)
	{
		var engine = new SimpleVGDBCMakeOperationController(parameters);
		Sessions.Add(engine.GetBuildSession());
		return engine;
	}

	public class SessionList
	{
		readonly List<BuildLogSession> _Sessions = new List<BuildLogSession>();

		public BuildLogSession Selected { get; private set; }

		public BuildLogSession[] GetAll()
		{
			lock (_Sessions)
				return _Sessions.ToArray();
		}

		internal void Add(BuildLogSession session)
		{
			lock (_Sessions)
				_Sessions.Insert(0, session);
		}

		public void Select(BuildLogSession session) => Selected = session;
	}
}

public interface ICMakeOperationController
{
	void AddConfigurationChangedHandler(EventHandler handler);
	BuildLogSession GetBuildSession();
	BuildSubsystemOutput AddOutput(string name);
}

/// <summary>
/// A configure or build that the shell shows in its build log: its outputs and session.
/// </summary>
public class SimpleVGDBCMakeOperationController : ICMakeOperationController, IDisposable
{
	readonly BuildLogSession _Session;
	readonly List<BuildSubsystemOutput> _Outputs = new List<BuildSubsystemOutput>();
	event EventHandler ConfigurationChanged;

	public SimpleVGDBCMakeOperationController(OperationEngineParameters parameters)
	{
		Parameters = parameters;
		_Session = new BuildLogSession(this);
	}

	public readonly OperationEngineParameters Parameters;

	public BuildSubsystemOutput[] Outputs => _Outputs.ToArray();

	public ToolWindowTypes? VisibleOutputType { get; private set; }

	public bool IsDisposed { get; private set; }

	public void AddConfigurationChangedHandler(EventHandler handler) => ConfigurationChanged += handler;

	public void NotifyConfigurationChanged() => ConfigurationChanged?.Invoke(this, EventArgs.Empty);

	public BuildLogSession GetBuildSession() => _Session;

	public BuildSubsystemOutput AddOutput(string name)
	{
		var output = new BuildSubsystemOutput(name);
		_Outputs.Add(output);
		return output;
	}

	public void SetOutputTypeVisibility(ToolWindowTypes type, object options) => VisibleOutputType = type;

	public void Dispose() => IsDisposed = true;
}

public interface IBuildOperationTracker
{
	void OnProjectBuilt(bool succeeded);
	void IncreaseLineCount();
}

/// <summary>
/// One session of the build log: its operations and the links shown after them.
/// </summary>
public class BuildLogSession
{
	readonly object _Source;
	readonly List<QuickActionDescriptor> _Links = new List<QuickActionDescriptor>();
	readonly List<Operation> _Operations = new List<Operation>();

	public BuildLogSession(object source)
	{
		_Source = source;
	}

	public object GetSource() => _Source;

	public QuickActionDescriptor[] PostBuildLinks => _Links.ToArray();

	public Operation[] Operations => _Operations.ToArray();

	public void AddPostBuildLink(QuickActionDescriptor link) => _Links.Add(link);

	public IBuildOperationTracker OnProjectBuildStarting(SimpleBuildOperationType type, string target)
	{
		var operation = new Operation(type, target);
		_Operations.Add(operation);
		return operation;
	}

	public class Operation : IBuildOperationTracker
	{
		public readonly SimpleBuildOperationType Type;
		public readonly string Target;
		public bool? Succeeded { get; private set; }
		public int LineCount { get; private set; }

		public Operation(SimpleBuildOperationType type, string target)
		{
			Type = type;
			Target = target;
		}

		public void OnProjectBuilt(bool succeeded) => Succeeded = succeeded;

		public void IncreaseLineCount() => LineCount++;
	}
}

public struct TextMessageStyle
{
}

public struct DuplicateSuppressionChecksum
{
}

public struct ParsedBuildMessage
{
	public string FirstLine;
	public ParsedBuildMessageType Type;
}

public class TextMessage
{
	public enum TextImportance
	{
		Normal,
		High,
	}

	public readonly string Text;
	public readonly TextImportance Importance;

	public TextMessage(string text, TextImportance importance, TextMessageStyle style)
	{
		Text = text;
		Importance = importance;
	}
}

/// <summary>
/// A message of the build log whose parsed form comes later.
/// </summary>
public class PendingBuildMessage
{
	public ParsedBuildMessage? Message { get; private set; }

	public void Complete(ParsedBuildMessage message, int line) => Message = message;
}

public class StoredBuildLogLine
{
	public readonly TextMessage Text;
	public readonly PendingBuildMessage Pending;
	public readonly BuildScope Scope;
	public readonly ParsedBuildMessage Message;

	public StoredBuildLogLine(TextMessage text, PendingBuildMessage pending, BuildScope scope, object source, DuplicateSuppressionChecksum checksum, ParsedBuildMessage message)
	{
		Text = text;
		Pending = pending;
		Scope = scope;
		Message = message;
	}
}

public class BuildSubsystemOperationScopeData
{
	public CommandLineAction PhysicalAction;
}

/// <summary>
/// The lines that one subsystem wrote to the build log.
/// </summary>
public class BuildSubsystemOutput
{
	public readonly string Name;
	readonly List<StoredBuildLogLine> _Lines = new List<StoredBuildLogLine>();

	public BuildSubsystemOutput(string name)
	{
		Name = name;
	}

	public StoredBuildLogLine[] Lines
	{
		get
		{
			lock (_Lines)
				return _Lines.ToArray();
		}
	}

	public void StoreLogLine(StoredBuildLogLine line)
	{
		lock (_Lines)
			_Lines.Add(line);
	}

	public PendingBuildMessage CreatePendingMessage(BuildScope scope) => new PendingBuildMessage();

	public BuildScope CreateBuildScope(BuildSubsystemOperationScopeData data) => new BuildScope(default(CompilerDiagnostic), null);
}

public interface IBuildMessageSource
{
}

public interface IBuildLogWriter : IDisposable
{
	void PublishPhysicalCommand(string title, CommandLineAction action, BuildScope scope = null);
	void PublishLine(string text, OutputLineType type, BuildScope scope, object source = null);
}

/// <summary>
/// Writes lines and commands to a subsystem's output.
/// </summary>
public class BuildLogWriter : IBuildLogWriter, IBuildMessageSource
{
	readonly BuildSubsystemOutput _Output;

	public BuildLogWriter(object owner, ConfigurationParameters parameters, object parser, BuildSubsystemOutput output)
	{
		_Output = output;
	}

	public void PublishPhysicalCommand(string title, CommandLineAction action, BuildScope scope = null) => Store((title != null ? title + ": " : "") + action?.CommandLine, TextMessage.TextImportance.Normal, scope);

	public void PublishLine(string text, OutputLineType type, BuildScope scope, object source = null) => Store(text, type == OutputLineType.Error ? TextMessage.TextImportance.High : TextMessage.TextImportance.Normal, scope);

	void Store(string text, TextMessage.TextImportance importance, BuildScope scope)
	{
		_Output.StoreLogLine(new StoredBuildLogLine(new TextMessage(text, importance, default(TextMessageStyle)), null, scope, null, default(DuplicateSuppressionChecksum), default(ParsedBuildMessage)));
	}

	public void Dispose()
	{
	}
}
