// Stand-in for the IDE shell that hosts the 001 plug-in (the shell is not part of this project):
// its workspace, open documents, project manager, dispatcher and services, with only the members
// that 001 calls. Documents open from disk; virtual documents open through the project that asks
// for them; work posted to a dispatcher runs on the calling thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ZalmeZa.Abstractions;
using ZalmeZa.Documents;

public interface IHostServices
{
}

public enum DispatchPriority
{
	Normal,
	Background,
}

public interface IBackgroundDispatcher
{
	void Post(bool highPriority, Action action);
}

/// <summary>
/// The shell's GUI thread. The stand-in has no window and no message loop, so work runs at once
/// on the calling thread.
/// </summary>
public class Dispatcher : TaskDispatcher, IBackgroundDispatcher
{
	public override bool RunsSynchronously => true;

	protected override object DispatchForResult(Func<object> action) => action();

	protected override void DispatchAction(Action action, ViewMode flags) => action();

	public override IService CreateTimer(double delayMilliseconds, EventHandler action, bool restartTimerIfAlreadyStarted) => new PollingTimer(delayMilliseconds, action);

	public T Invoke<T>(Func<T> func) => func();

	public void Invoke(Action action) => action();

	public void BeginInvoke(Action action, DispatchPriority priority = DispatchPriority.Normal) => action();

	public void Post(bool highPriority, Action action) => action();

	/// <summary>
	/// The stand-in holds no licence, so the check never passes.
	/// </summary>
	public bool CheckLicense() => false;
}

/// <summary>
/// A timer of the dispatcher; it ticks on a thread-pool thread.
/// </summary>
public class PollingTimer : IService
{
	readonly System.Threading.Timer _Timer;
	readonly int _Interval;

	public PollingTimer(double interval, EventHandler handler)
	{
		_Interval = (int)interval;
		_Timer = new System.Threading.Timer(state => handler(this, EventArgs.Empty));
	}

	public void Start() => _Timer.Change(_Interval, _Interval);

	public void Stop() => _Timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
}

public class UIContext : EditorContext
{
	readonly Dispatcher _Dispatcher;

	public UIContext(CommandNode node, Dispatcher dispatcher) : base(node)
	{
		_Dispatcher = dispatcher;
	}

	public Dispatcher GetDispatcher() => _Dispatcher;
}

public class FileActivityLevelEventArgs : EventArgs
{
	public readonly object Document;

	FileActivityLevelEventArgs(object document)
	{
		Document = document;
	}

	public class FileOpened : FileActivityLevelEventArgs
	{
		public FileOpened(object document) : base(document) { }
	}

	public class FileClosed : FileActivityLevelEventArgs
	{
		public FileClosed(object document) : base(document) { }
	}
}

/// <summary>
/// The documents open in the workspace: projects and files.
/// </summary>
public class DocumentTracker
{
	readonly List<object> _Documents = new List<object>();
	readonly List<Action<DocumentTracker, FileActivityLevelEventArgs>> _Handlers = new List<Action<DocumentTracker, FileActivityLevelEventArgs>>();

	public IEnumerable<object> GetAllDocuments()
	{
		lock (_Documents)
			return _Documents.ToArray();
	}

	public DocumentBase[] AllDocuments => GetAllDocuments().OfType<DocumentBase>().ToArray();

	public void AddFileActivityLevelHandler(Action<DocumentTracker, FileActivityLevelEventArgs> handler) => _Handlers.Add(handler);

	public object PeekDocumentIfOpen(DocumentPath path) => AllDocuments.FirstOrDefault(d => d.FullPath.Equals(path));

	public void Add(object document)
	{
		lock (_Documents)
			_Documents.Add(document);
		foreach (var handler in _Handlers.ToArray())
			handler(this, new FileActivityLevelEventArgs.FileOpened(document));
	}

	public void Remove(object document)
	{
		lock (_Documents)
			_Documents.Remove(document);
		foreach (var handler in _Handlers.ToArray())
			handler(this, new FileActivityLevelEventArgs.FileClosed(document));
	}

	public DocumentBase Open(DocumentPath path, IDocumentOwner owner)
	{
		var document = PeekDocumentIfOpen(path) as DocumentBase;
		if (document == null)
			Add(document = new ShellTextDocument(path) { Owner = owner });
		return document;
	}
}

/// <summary>
/// Keeps the listeners of the open projects.
/// </summary>
public class ProjectManager
{
	readonly List<IProjectManagerListener> _Listeners = new List<IProjectManagerListener>();

	public int SourceSetVersion { get; private set; }

	public IProjectManagerListener[] Listeners => _Listeners.ToArray();

	public void RegisterListener(IProjectManagerListener listener, bool register)
	{
		if (register)
			_Listeners.Add(listener);
		else
			_Listeners.Remove(listener);
	}

	public void InvalidateSourceSets() => SourceSetVersion++;
}

public class WorkspaceStateEventArgs : EventArgs
{
	public class Closing : WorkspaceStateEventArgs
	{
	}
}

public class ProjectWorkspace
{
	readonly UIContext _UIContext;
	readonly ProjectManager _ProjectManager = new ProjectManager();
	readonly string _InstallationFolder;
	Action<ProjectWorkspace, WorkspaceStateEventArgs> _StateChanged;

	readonly Dispatcher _Background = new Dispatcher();

	public ProjectWorkspace(UIContext uiContext, string installationFolder)
	{
		_UIContext = uiContext;
		_InstallationFolder = installationFolder;
	}

	public IBackgroundDispatcher GetBackgroundDispatcher() => _Background;

	public DocumentTracker Documents { get; } = new DocumentTracker();

	public DocumentTracker DocumentPool => Documents;

	public UIContext GetUIContext() => _UIContext;

	public Dispatcher GetDispatcher() => _UIContext.GetDispatcher();

	public string GetInstallationFolder() => _InstallationFolder;

	public ProjectManager GetProjectManager() => _ProjectManager;

	public void SubscribeStateChanged(Action<ProjectWorkspace, WorkspaceStateEventArgs> handler) => _StateChanged += handler;

	public DebugEnvironment DebugEnvironment { get; } = new DebugEnvironment();

	public SessionManager GetSessionManager() => _SessionManager;

	readonly SessionManager _SessionManager = new SessionManager();

	public NavigationHost Navigation { get; } = new NavigationHost();

	public ConfigFileTracker GetConfigFileTracker() => _ConfigFileTracker;

	readonly ConfigFileTracker _ConfigFileTracker = new ConfigFileTracker();

	/// <summary>
	/// The shell's output pane and the debugger process that it runs debug sessions in.
	/// </summary>
	public object GetOutputWindow() => DebugEnvironment;

	public object GetDebuggerProcess() => _SessionManager;

	public void Close() => _StateChanged?.Invoke(this, new WorkspaceStateEventArgs.Closing());
}

/// <summary>
/// The debug sessions that run in the workspace.
/// </summary>
public class SessionManager
{
	int _ActiveSessions;

	public bool HasActiveSessions() => _ActiveSessions > 0;

	public IDisposable BeginSession()
	{
		Interlocked.Increment(ref _ActiveSessions);
		return new DisposeHelper(() => Interlocked.Decrement(ref _ActiveSessions));
	}
}

public interface IStatusSource
{
	string Status { get; }
}

/// <summary>
/// The debugger's side of the workspace: its watches, its status and its macros.
/// </summary>
public class DebugEnvironment : IStatusSource
{
	public WatchManager GetWatchManager() => _Watches;

	readonly WatchManager _Watches = new WatchManager();

	public IStatusSource StatusSource => this;

	public string Status { get; set; } = "";

	/// <summary>
	/// $(NAME) stands for the environment variable NAME; an unknown name stays as it is.
	/// </summary>
	public string ExpandMacros(string text) => System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\$\(([^)]+)\)", m => Environment.GetEnvironmentVariable(m.Groups[1].Value) ?? m.Value);

	public class WatchManager
	{
		readonly List<ZalmeZa.Debugging.WatchExpressionRequest> _Watches = new List<ZalmeZa.Debugging.WatchExpressionRequest>();

		public ZalmeZa.Debugging.WatchExpressionRequest[] Watches
		{
			get
			{
				lock (_Watches)
					return _Watches.ToArray();
			}
		}

		public void AddWatch(ZalmeZa.Debugging.WatchExpressionRequest watch, object group, object options)
		{
			lock (_Watches)
				_Watches.Add(watch);
		}
	}
}

/// <summary>
/// Goes to places in the workspace's documents.
/// </summary>
public class NavigationHost
{
	public NavigationService Service { get; } = new NavigationService();

	public class NavigationService
	{
		public object LastTarget;

		public void NavigateTo(object target, object source, EventArgs args, object options) => LastTarget = target;
	}
}

public static class NavigationTargets
{
	public static object FromLocation(ZalmeZa.Debugging.DebuggerSourceLocation location) => location;
}

/// <summary>
/// Told when a configuration file changes; the files are read again when next used.
/// </summary>
public class ConfigFileTracker
{
	readonly List<string> _Changed = new List<string>();

	public string[] ChangedFiles
	{
		get
		{
			lock (_Changed)
				return _Changed.ToArray();
		}
	}

	public void OnFileChanged(string path, object reason)
	{
		lock (_Changed)
			_Changed.Add(path);
	}
}

/// <summary>
/// Runs the shell's commands by name.
/// </summary>
public class CommandProcessor
{
	public readonly List<KeyValuePair<string, object>> Executed = new List<KeyValuePair<string, object>>();

	public void ExecuteCommand(string command, object argument)
	{
		lock (Executed)
			Executed.Add(new KeyValuePair<string, object>(command, argument));
	}
}

public class ShellCore
{
	readonly HostServices _Services;

	public ShellCore(HostServices services)
	{
		_Services = services;
	}

	public DocumentTracker Documents => _Services.Workspace.Documents;

	public ShellSettings Shell { get; } = new ShellSettings();

	public string GetDocumentTitle(DocumentPath path, int maxLength) => path.FileName;

	public EditorManager GetEditorManager() => _Services.EditorManager;
}

public class ShellSettings
{
	public string ConfigurationDirectory = Path.Combine(Path.GetTempPath(), "MelriLor");

	readonly Dictionary<Type, object> _Settings = new Dictionary<Type, object>();

	public Folder GetConfigurationDirectory() => new Folder(ConfigurationDirectory);

	public T GetSettings<T>() where T : new()
	{
		lock (_Settings)
		{
			if (!_Settings.TryGetValue(typeof(T), out var value))
				_Settings[typeof(T)] = value = new T();
			return (T)value;
		}
	}

	public ProjectTreeNavigator GetProjectTreeNavigator() => Navigator;

	public readonly ProjectTreeNavigator Navigator = new ProjectTreeNavigator();

	/// <summary>
	/// Selects nodes in the project tree window.
	/// </summary>
	public class ProjectTreeNavigator
	{
		public object SelectedProject;
		public NodePath SelectedNode;

		public void SelectNode(object project, NodePath node)
		{
			SelectedProject = project;
			SelectedNode = node;
		}
	}

	public class Folder
	{
		readonly string _Path;

		public Folder(string path)
		{
			_Path = path;
		}

		public string GetFullPath() => Path.GetFullPath(_Path);
	}
}

/// <summary>
/// The editor views of open files, one a path.
/// </summary>
public class EditorManager
{
	readonly Dictionary<DocumentPath, IEditorView> _Views = new Dictionary<DocumentPath, IEditorView>();

	public IEditorView GetOrCreateView(DocumentPath path, Func<ITextEditor> factory)
	{
		if (!_Views.TryGetValue(path, out var view))
			_Views[path] = view = new EditorView(factory());
		return view;
	}

	/// <summary>
	/// The view of a text editor. The stand-in shows no window, so the view keeps only the
	/// editor's caret and the first visible line.
	/// </summary>
	public class EditorView : IEditorView
	{
		public readonly ITextEditor Editor;

		public EditorView(ITextEditor editor)
		{
			Editor = editor;
		}

		public int VisibleLines => 0;
		public int VisibleColumns => 0;
		public int LineOffset { get; set; }
		public bool HScrollVisible { set { } }
		public bool NeedsLineAttributes => false;
		public bool HideCursor { set { } }

		public void Update(VisibilityFlags flags)
		{
		}

		public ITextBuffer CreateEmptyDocument(IViewFactory factory) => null;

		public void RequestForcibleCursorUpdating()
		{
		}

		public void ClearSelection(bool keepCaret)
		{
		}

		public void OnLineLengthIncreased(int length)
		{
		}

		public void MoveCaret(ZalmeZa.Editor.Coordinates.SourceCoordinates position) => Editor.CaretPosition = position;

		public void Beep()
		{
		}

		public IDisposable BeginTrackingMouse() => new DisposeHelper(null);
	}

	public IDocumentState CreateDocumentState(DocumentPath path, Func<string> getDisplayName, Func<bool> isOpen) => new DocumentState(getDisplayName, isOpen);

	/// <summary>
	/// A file's title and whether it is open, read when asked.
	/// </summary>
	public class DocumentState : IDocumentState
	{
		readonly Func<string> _DisplayName;
		readonly Func<bool> _IsOpen;

		public DocumentState(Func<string> displayName, Func<bool> isOpen)
		{
			_DisplayName = displayName;
			_IsOpen = isOpen;
		}

		public string DisplayName => _DisplayName();
		public bool IsOpen => _IsOpen();
	}
}

/// <summary>
/// The shell's services as the plug-in sees them.
/// </summary>
/// <summary>
/// What a plug-in's project code reaches of the shell: its build manager, panes and GUI services.
/// </summary>
public class FrameworkSpecificProjectContext
{
	public BuildManagerHost IDE { get; } = new BuildManagerHost();

	public MainWindowPaneSet MainWindowPanes { get; } = new MainWindowPaneSet();

	public UIServices GetUIServices() => _UIServices;

	UIServices _UIServices;

	protected void SetDispatcher(Dispatcher dispatcher) => _UIServices = new UIServices(dispatcher);

	public class UIServices
	{
		readonly Dispatcher _Dispatcher;

		public UIServices(Dispatcher dispatcher)
		{
			_Dispatcher = dispatcher;
		}

		public Dispatcher GetDispatcher() => _Dispatcher;
	}
}

public class HostServices : FrameworkSpecificProjectContext, IHostServices
{
	public HostServices(ProjectWorkspace workspace)
	{
		Workspace = workspace;
		Core = new ShellCore(this);
		SetDispatcher(workspace.GetDispatcher());
		ToolWindowManager = new ToolWindowManager(new CommandNode("ToolWindows", null));
	}

	public ToolWindowManager ToolWindowManager { get; }

	public ToolWindowManager ToolWindows => ToolWindowManager;

	/// <summary>
	/// Hands out the debug sessions that the GDB session window shows.
	/// </summary>
	public SessionManager DebugSessionProvider => Workspace.GetSessionManager();

	readonly CommandProcessor _CommandProcessor = new CommandProcessor();

	public CommandProcessor GetCommandProcessor() => _CommandProcessor;

	public void ForwardCommand(string command, string argument) => _CommandProcessor.ExecuteCommand(command, argument);

	/// <summary>
	/// The directory that the shell's log writes to, until the returned scope ends.
	/// </summary>
	public string LoggingContext { get; private set; }

	public IDisposable SetLoggingContext(string directory)
	{
		string previous = LoggingContext;
		LoggingContext = directory;
		return new DisposeHelper(() => LoggingContext = previous);
	}

	/// <summary>
	/// The stand-in keeps no file timestamps and no NuGet projects, so there is nothing to do.
	/// </summary>
	public void RefreshTimestampsOnLoadTimeChanges(object reason)
	{
	}

	public void ReconfigurePendingNuGetProjects()
	{
	}

	/// <summary>
	/// The live watch items that the shell shows, by kind.
	/// </summary>
	public readonly List<KeyValuePair<string, object>> LiveWatchItems = new List<KeyValuePair<string, object>>();

	public void TryUpdateLiveWatchItem(object request, string kind)
	{
		lock (LiveWatchItems)
			LiveWatchItems.Add(new KeyValuePair<string, object>(kind, request));
	}

	public ProjectWorkspace Workspace { get; }

	public ShellCore Core { get; }

	public EditorManager EditorManager { get; } = new EditorManager();

	/// <summary>
	/// Editors opened for virtual documents (property pages), in the order they were opened.
	/// </summary>
	public List<object> OpenEditors { get; } = new List<object>();

	public void OpenFile(DocumentPath path, IDocumentOwner owner, DocumentOpenMode mode) => Workspace.Documents.Open(path, owner);

	public DocumentBase OpenDocument(DocumentPath path, IDocumentOwner owner, DocumentOpenFlags flags) => Workspace.Documents.Open(path, owner);

	/// <summary>
	/// Opens a project's settings file with the provider class that registers the file's root
	/// element as its extension (the highest priority wins), and keeps the project in the
	/// workspace.
	/// </summary>
	public IPortableProject OpenProject(string file)
	{
		string rootElement = System.Xml.Linq.XDocument.Load(file).Root.Name.LocalName;
		var provider = ComponentRegistry.GetLoadableTypes(typeof(HostServices).Assembly)
			.Where(t => t.GetCustomAttribute<ProjectProviderIDAttribute>() != null)
			.Select(t => new { Type = t, Extension = t.GetCustomAttributes<PublicProjectExtensionAttribute>().FirstOrDefault(a => a.Extension == rootElement) })
			.Where(t => t.Extension != null)
			.OrderByDescending(t => t.Extension.Priority)
			.FirstOrDefault() ?? throw new NotSupportedException("No project provider opens " + file);
		var site = new ProjectHosts.ConnectedHost(Workspace);
		var context = new EditorContext(new CommandNode(Path.GetFileName(file), null));
		var project = (IPortableProject)Activator.CreateInstance(provider.Type, context, site, new DocumentPath(Path.GetFullPath(file)));
		site.Project = project;
		Workspace.Documents.Add(project);
		return project;
	}

	/// <summary>
	/// The project named by the request creates the editor.
	/// </summary>
	public void OpenVirtualDocument(VirtualDocumentRequest.ProjectBased request)
	{
		var project = Workspace.Documents.GetAllDocuments().OfType<IPortableProject>().FirstOrDefault(p => p.ProjectPath.Equals(request.Project));
		var editor = (project?.DocumentProvider as IGenericProjectItemService<VirtualDocumentRequest.ProjectBased>)?.CreateNode(request);
		if (editor == null)
			throw new Exception("Cannot open " + request.ToCanonicalString());
		OpenEditors.Add(editor);
	}
}

namespace DravidorDevGUI.Settings
{
	/// <summary>
	/// The settings pages last selected in each settings editor.
	/// </summary>
	public class SelectedPreferencesPageCollection
	{
		public readonly Dictionary<string, string> SelectedPages = new Dictionary<string, string>();
	}
}
