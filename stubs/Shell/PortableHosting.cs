// Stand-in for the IDE shell that hosts the 001 plug-in (the shell is not part of this project):
// how it attaches a portable plug-in host, the objects it hands in, and its notification,
// reporting and command-routing helpers, with only the members that 001 calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.ObjectSystem;
using MeldeTia.Tools;

/// <summary>
/// The shell creates the class when it starts, as the contract named here.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class AttachToRuntimeAttribute : Attribute
{
	public readonly Type Contract;

	public AttachToRuntimeAttribute(Type contract)
	{
		Contract = contract;
	}
}

/// <summary>
/// A plug-in that hosts a project type inside the shell.
/// </summary>
public interface IPortableProjectHost
{
	int Priority { get; }
	bool HasLicense { get; }
	IPortableProjectCore ProjectCore { get; }
	void ShowErrorMessage(string message);
	string GetHostVersion();
}

/// <summary>
/// What a plug-in host serves to the projects and debug sessions it runs.
/// </summary>
public interface IPortableProjectCore
{
	string[] GetDocumentPaths();
	void OpenDocuments(string[] documents);
	ISourceCodeDocument GetTextBuffer(string file, int line = -1, int column = -1, HighlightLocationFlags flags = HighlightLocationFlags.None);
	GDBEngineCoverageSet GetDocumentItem(string path);
	IRebuildWithAutoFixActionDescriptor GetTextEditorFor(IRerunActionDescriptor errors);
}

[Flags]
public enum HighlightLocationFlags
{
	None = 0,
	IsExact = 1,
}

/// <summary>
/// A document that a plug-in edits by line.
/// </summary>
public interface ISourceCodeDocument
{
	string[] GetLines();
	string GetText();
	string GetLineContent(int line);
	void SetLineText(int line, string text);
	void InsertLine(int line, string text);
	void ReplaceLines(int firstLine, int count, string[] lines);
	void ReplaceLine(int line, string text);
	void Save();
}

/// <summary>
/// What a project is configured from: its project file, or else its source directory.
/// </summary>
public interface ConfigurationParameters
{
	string ProjectFile { get; }
	string SourceDirectory { get; }
}

/// <summary>
/// Asks for a project's configure or build to run again; ProjectToBuild names the project.
/// </summary>
public interface IRerunActionDescriptor : ConfigurationParameters
{
	string ProjectToBuild { get; }
}

/// <summary>
/// The log a re-run writes to.
/// </summary>
public interface IRebuildWithAutoFixActionDescriptor
{
}

/// <summary>
/// The shell's object for the plug-in: its GUI thread and message boxes.
/// </summary>
public class PortableHostObject
{
	readonly Dispatcher _Dispatcher;
	readonly List<object> _References = new List<object>();

	public PortableHostObject(Dispatcher dispatcher, IMessageBoxProvider messageBoxProvider)
	{
		_Dispatcher = dispatcher;
		MessageBoxProvider = messageBoxProvider;
	}

	public IMessageBoxProvider MessageBoxProvider { get; }

	public object[] References => _References.ToArray();

	public void BeginInvoke(Action action) => _Dispatcher.BeginInvoke(action, DispatchPriority.Normal);

	internal void AddReference(object reference) => _References.Add(reference);
}

public interface IMessageBoxProvider
{
	void ShowMessageBox(string message, CommonMessageBoxImageType type);
}

/// <summary>
/// Names the loader that reads and writes a settings class.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class CompiledAttribute : Attribute
{
	public readonly Type LoaderType;

	public CompiledAttribute(Type loaderType)
	{
		LoaderType = loaderType;
	}
}

/// <summary>
/// The shell's settings, one object a type, kept in files under its settings directory; a class
/// with a [Compiled] loader is read by it, any other class starts with its defaults.
/// </summary>
public class HostSettings
{
	readonly Dictionary<Type, object> _Values = new Dictionary<Type, object>();
	readonly string _Directory;

	public HostSettings(string directory)
	{
		_Directory = directory;
	}

	public Entry<T> Get<T>() where T : class, new()
	{
		if (!_Values.TryGetValue(typeof(T), out var value))
		{
			var compiled = typeof(T).GetCustomAttribute<CompiledAttribute>();
			if (compiled == null)
				value = new T();
			else
			{
				var loader = (MeldeTia.Settings.TreeBasedChunkLoader<T>)Activator.CreateInstance(compiled.LoaderType);
				value = ((IObservableValue<T>)(object)loader.CreateReflectableChunk(new MeldeTia.Text.SettingsChunkSerializationContext(_Directory))).Value;
			}
			_Values[typeof(T)] = value;
		}
		return new Entry<T>((T)value);
	}

	public class Entry<T>
	{
		public readonly T Value;

		public Entry(T value)
		{
			Value = value;
		}
	}
}

/// <summary>
/// The shell as the plug-in's host: its services, settings and language drivers.
/// </summary>
public class IDEHost
{
	readonly HostServices _Services;
	readonly PortableHostObject _HostObject;
	readonly Func<string, object> _LanguageDrivers;

	public IDEHost(HostServices services, PortableHostObject hostObject, Func<string, object> languageDrivers)
	{
		_Services = services;
		Settings = new HostSettings(services.Core.Shell.ConfigurationDirectory);
		_HostObject = hostObject;
		_LanguageDrivers = languageDrivers;
	}

	public HostSettings Settings { get; }

	public ServiceProvider GetServiceProvider() => new ServiceProvider(_Services);

	public PortableHostObject GetHostObject() => _HostObject;

	public HostSettings GetSettings() => Settings;

	public object GetLanguageDriver(string languageID) => _LanguageDrivers(languageID);

	public class ServiceProvider
	{
		readonly object _Services;

		public ServiceProvider(object services)
		{
			_Services = services;
		}

		public T GetService<T>() where T : class => _Services as T;
	}
}

/// <summary>
/// What the shell hands to a plug-in host it creates.
/// </summary>
public class VisualGDBProjectCore
{
	readonly UIContext _UIContext;

	public VisualGDBProjectCore(UIContext uiContext, IDEHost host)
	{
		_UIContext = uiContext;
		Host = host;
	}

	public IDEHost Host { get; }

	public UIContext GetUIContext() => _UIContext;

	/// <summary>
	/// Creates every class of this program that asks to be attached as the given contract.
	/// </summary>
	public T[] AttachPlugins<T>() where T : class
	{
		return ComponentRegistry.GetLoadableTypes(typeof(VisualGDBProjectCore).Assembly)
			.Where(t => t.GetCustomAttribute<AttachToRuntimeAttribute>()?.Contract == typeof(T))
			.Select(t => (T)Activator.CreateInstance(t, this))
			.ToArray();
	}
}

public static class ExtensionDebuggingHelper
{
	public static JITDebugMode CurrentMode = JITDebugMode.None;
}

public enum JITDebugMode
{
	None,
	Attach,
}

/// <summary>
/// Helpers of the shell that a plug-in host calls.
/// </summary>
public static class HostHelpers
{
	/// <summary>
	/// The plug-in host that is running; a new one takes the place of the last.
	/// </summary>
	public static PortableHost CurrentHost;

	static readonly ExceptionList _Exceptions = new ExceptionList();

	public static void CreateDirectoryNoThrow(string path)
	{
		try
		{
			Directory.CreateDirectory(path);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Keeps the objects alive for as long as the host object lives.
	/// </summary>
	public static void CreateMultipleReferences(PortableHostObject hostObject, params object[] references)
	{
		foreach (var reference in references)
			hostObject.AddReference(reference);
	}

	public static string GetInstallationRelativeFilePath(string relativePath) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath);

	public static ExceptionList GetExceptionList() => _Exceptions;

	public static string GetVersionString() => typeof(HostHelpers).Assembly.GetName().Version.ToString();

	public static void BeginInvokeOnGUI(Action action) => CurrentHost.Options.BeginInvoke(action, DispatchPriority.Normal);

	public static IDisposable AsDisposable(this object obj) => obj as IDisposable ?? new DisposeHelper(null);

	public class ExceptionList
	{
		readonly List<Exception> _Exceptions = new List<Exception>();

		public Exception[] Exceptions
		{
			get
			{
				lock (_Exceptions)
					return _Exceptions.ToArray();
			}
		}

		public void HandleExceptionSafeAsync(Exception ex)
		{
			lock (_Exceptions)
				_Exceptions.Add(ex);
		}
	}
}

/// <summary>
/// The shell's installed data files.
/// </summary>
public static class ResourceLocator
{
	public static string GetInstallDirectory() => AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');

	public static string GetDataFile(string relativePath) => Path.Combine(GetInstallDirectory(), relativePath);
}

public static class ErrorReporter
{
	public static void ShowException(Exception ex) => HostHelpers.CurrentHost?.ShowErrorMessage(ex.Message);
}

public class GenericIDEException
{
	/// <summary>
	/// Reports an exception as a warning and carries on.
	/// </summary>
	public static readonly GenericIDEException WarnOnly = new GenericIDEException();

	public void ProcessException(Exception ex, string description) => HostHelpers.GetExceptionList().HandleExceptionSafeAsync(new Exception(description, ex));
}

/// <summary>
/// A message from anywhere in the shell, with the exception it carries if any.
/// </summary>
public class Notification
{
	public readonly string Message;
	public readonly Exception Exception;

	public Notification(string message, Exception exception = null)
	{
		Message = message;
		Exception = exception;
	}
}

public interface INotificationSink
{
	void OnNotify(Notification notification);
}

public static class NotificationRouter
{
	static readonly List<INotificationSink> _Sinks = new List<INotificationSink>();

	public static void Register(INotificationSink sink)
	{
		lock (_Sinks)
			_Sinks.Add(sink);
	}

	public static void Notify(Notification notification)
	{
		INotificationSink[] sinks;
		lock (_Sinks)
			sinks = _Sinks.ToArray();
		foreach (var sink in sinks)
			sink.OnNotify(notification);
	}
}

[Flags]
public enum ExceptionReportFlags
{
	None = 0,
}

public enum ReporterKind
{
	Notifications,
}

public interface IReporter
{
	void ReportException(Exception ex, string message, ExceptionReportFlags flags);
	void ReportMessage(string message, MessageKind kind);
}

[Flags]
public enum CommandRoutingFlags
{
	None = 0,
}

/// <summary>
/// Routes commands and reports to the objects of the object tree.
/// </summary>
public static class AutomaticCommandRouting
{
	public static void AttachTargets(CommandNode node, ISystematicCommandTarget target, CommandRoutingFlags flags) => ObjectSystemHelpers.AddCommandTarget(node, target, CommandTargetPriority.Normal);

	public static IReporter CreateReporter<TKind>(object owner, TKind kind) => new Reporter();

	/// <summary>
	/// Keeps what it is told, for the shell's notification list.
	/// </summary>
	public class Reporter : IReporter
	{
		public readonly List<string> Messages = new List<string>();

		public void ReportException(Exception ex, string message, ExceptionReportFlags flags)
		{
			lock (Messages)
				Messages.Add(message + ": " + ex.Message);
		}

		public void ReportMessage(string message, MessageKind kind)
		{
			lock (Messages)
				Messages.Add(message);
		}
	}
}

/// <summary>
/// A command target that the debug menu lists under its path.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class DebugCommandTargetAttribute : Attribute
{
	public readonly string ID;

	public DebugCommandTargetAttribute(string id)
	{
		ID = id;
	}

	public string MenuPath { get; set; }
}

public interface ISystematicCommandTargetWithNewCommands : ISystematicCommandTarget
{
}

/// <summary>
/// The document a command runs in.
/// </summary>
public interface IDocumentContext
{
}

public enum VisualCommandStatus
{
	Enabled,
	Disabled,
	HiddenUnconditionally,
}

/// <summary>
/// A list of commands that the host fills as notifications come.
/// </summary>
public class CreateEmptyCommandList : IDisposable
{
	public CreateEmptyCommandList(bool sorted, bool removeDuplicates, bool autoHide)
	{
	}

	public bool IsDisposed { get; private set; }

	public void Dispose() => IsDisposed = true;
}

public interface IRuleSet
{
}

public interface IHostUi
{
}

public interface IResourceLocator
{
}

public interface IRemoteView
{
}

public enum HostState
{
	Idle,
	Busy,
}

public delegate T BlockingAction<T>();

[Flags]
public enum DebuggerAccessRequestFlags
{
	None = 0,
}

public static class BlockingActionRunner
{
	/// <summary>
	/// Runs the action while the shell shows its progress text; the stand-in shows none.
	/// </summary>
	public static T Run<T>(PortableHostObject hostObject, BlockingAction<T> action, string inProgressText, DebuggerAccessRequestFlags flags, string[] tags) => action();
}

public enum HostKind
{
	Standalone,
	VisualStudio,
}

/// <summary>
/// Which program hosts the plug-in: this shell runs standalone.
/// </summary>
public static class HostEnvironment
{
	public static HostKind Kind = HostKind.Standalone;
}

/// <summary>
/// A symbol of a built project.
/// </summary>
public interface ISymbolReference
{
}

public class SymbolQuery
{
	public string Name;
}

/// <summary>
/// The debug engine's view of the open projects.
/// </summary>
public interface IEmbeddedEngineWrapper
{
	ISymbolSource FindSymbolSource(SymbolQuery query);
	IEnumerable<GDBEngineCoverageSet> EnumerateDocuments(bool includeAll = false);
}

public interface IProgressSource
{
}

/// <summary>
/// A board support package session of the GUI.
/// </summary>
public interface IBSPGuiSession
{
}

public enum PortableDebugMenu
{
	MainMenu,
	PeripheralRegisterMenu,
	LiveWatchMenu,
}

public interface IOutputView
{
}

public enum OutputViewKind
{
	Build,
	Debug,
}

[Flags]
public enum GUIFrameRenderedActions
{
	None = 0,
	ReconfigureNuGetDependencies = 1,
}
