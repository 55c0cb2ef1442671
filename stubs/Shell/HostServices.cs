// Stand-in for the IDE shell that hosts the 001 plug-in (the shell is not part of this project):
// its workspace, open documents, project manager, dispatcher and services, with only the members
// that 001 calls. Documents open from disk; virtual documents open through the project that asks
// for them; work posted to a dispatcher runs on the calling thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
public class Dispatcher : IBackgroundDispatcher
{
	public T Invoke<T>(Func<T> func) => func();

	public void Invoke(Action action) => action();

	public void BeginInvoke(Action action, DispatchPriority priority = DispatchPriority.Normal) => action();

	public void Post(bool highPriority, Action action) => action();

	/// <summary>
	/// The stand-in holds no licence, so the check never passes.
	/// </summary>
	public bool CheckLicense() => false;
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
			Add(document = new TextDocument(path) { Owner = owner });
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

	public ProjectWorkspace(UIContext uiContext, string installationFolder)
	{
		_UIContext = uiContext;
		_InstallationFolder = installationFolder;
	}

	public DocumentTracker Documents { get; } = new DocumentTracker();

	public DocumentTracker DocumentPool => Documents;

	public UIContext GetUIContext() => _UIContext;

	public Dispatcher GetDispatcher() => _UIContext.GetDispatcher();

	public string GetInstallationFolder() => _InstallationFolder;

	public ProjectManager GetProjectManager() => _ProjectManager;

	public void SubscribeStateChanged(Action<ProjectWorkspace, WorkspaceStateEventArgs> handler) => _StateChanged += handler;

	public void Close() => _StateChanged?.Invoke(this, new WorkspaceStateEventArgs.Closing());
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

	public Folder GetConfigurationDirectory() => new Folder(ConfigurationDirectory);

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

	public IDocumentState CreateDocumentState(DocumentPath path, Func<string> getDisplayName, Func<bool> isOpen) => new DocumentState(getDisplayName, isOpen);

	class DocumentState : IDocumentState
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
public class HostServices : IHostServices
{
	public HostServices(ProjectWorkspace workspace)
	{
		Workspace = workspace;
		Core = new ShellCore(this);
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
	/// The project named by the request creates the editor.
	/// </summary>
	public void OpenVirtualDocument(VirtualDocumentRequest.ProjectBased request)
	{
		var project = Workspace.Documents.GetAllDocuments().OfType<IProject>().FirstOrDefault(p => p.ProjectPath.Equals(request.Project));
		var editor = (project?.DocumentProvider as IGenericProjectItemService<VirtualDocumentRequest.ProjectBased>)?.CreateNode(request);
		if (editor == null)
			throw new Exception("Cannot open " + request.ToCanonicalString());
		OpenEditors.Add(editor);
	}
}
