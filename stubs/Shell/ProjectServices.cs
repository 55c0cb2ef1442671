// Stand-in for the IDE shell that hosts the C# project plug-in (CSharpProject): what it hands to a
// plug-in service and to a project it opens, its output panes, the monitor of unsaved documents,
// the channel through which a project hands its symbol resolver to its documents that subscribe
// to it, and the editor session of a project's document that it opens. Only the members that the
// plug-in and the C# driver call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ZalmeZa.Documents;

/// <summary>
/// Registers a plug-in service with the component registry; the shell builds it once, from a
/// ServiceContainer, when a project first asks for it.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class ServiceRegistrationAttribute : ComponentAttribute
{
	public ServiceRegistrationAttribute(Type serviceType)
		: base(serviceType.FullName, typeof(ServiceContainer), serviceType)
	{
	}
}

/// <summary>
/// What a plug-in service is built from: its node of the object tree and the shell's services.
/// </summary>
public class ServiceContainer
{
	public readonly EditorContext Context;
	public readonly PluginHost Host;

	public ServiceContainer(EditorContext context, PluginHost host)
	{
		Context = context;
		Host = host;
	}
}

/// <summary>
/// What a project is built from when the shell opens its file.
/// </summary>
public class ProjectCreationContext
{
	public readonly EditorContext Context;
	public readonly DocumentPath ProjectFile;
	public readonly IPortableProjectSite ProjectHost;
	public readonly PluginHost Host;
	/// <summary>
	/// Where the project registers its resolvers; the shell hands them to the project's documents.
	/// </summary>
	public readonly ResolverRegistry Resolvers = new ResolverRegistry();

	public ProjectCreationContext(EditorContext context, DocumentPath projectFile, IPortableProjectSite projectHost, PluginHost host)
	{
		Context = context;
		ProjectFile = projectFile;
		ProjectHost = projectHost;
		Host = host;
		host.Resolvers[projectFile] = Resolvers;
	}
}

/// <summary>
/// The shell's services as a project plug-in sees them.
/// </summary>
public class PluginHost
{
	public readonly HostServices Shell;
	/// <summary>
	/// The resolvers that each project registers, by the project's file.
	/// </summary>
	public readonly Dictionary<DocumentPath, ResolverRegistry> Resolvers = new Dictionary<DocumentPath, ResolverRegistry>();
	readonly Dictionary<Type, object> _Services = new Dictionary<Type, object>();
	readonly Dictionary<string, OutputPane> _Panes = new Dictionary<string, OutputPane>();

	public PluginHost(HostServices shell)
	{
		Shell = shell;
	}

	/// <summary>
	/// The one instance of a service class marked with ServiceRegistration, built on first use.
	/// </summary>
	public T GetService<T>()
	{
		lock (_Services)
		{
			if (!_Services.TryGetValue(typeof(T), out var service))
			{
				if (typeof(T).GetCustomAttribute<ServiceRegistrationAttribute>() == null)
					throw new Exception(typeof(T) + " is not a registered service");
				var context = ObjectSystemHelpers.CreateEditorContext(Shell.Workspace.GetUIContext().Node, typeof(T).Name);
				_Services[typeof(T)] = service = Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { new ServiceContainer(context, this) }, null);
			}
			return (T)service;
		}
	}

	/// <summary>
	/// The output pane of that name, opened on first use.
	/// </summary>
	public OutputPane GetOutputPane(string name)
	{
		lock (_Panes)
		{
			if (!_Panes.TryGetValue(name, out var pane))
				_Panes[name] = pane = new OutputPane(name);
			return pane;
		}
	}

	public void ReportError(Exception ex)
	{
		ProjectHelpers.LogException(this, ex, "project error");
	}

	/// <summary>
	/// Opens a file in an editor, as the shell does for a project's document: its session comes
	/// from the language driver that the component registry gives for the file, and subscribes to
	/// the resolvers of the loaded project that holds the file (to none when no project holds it).
	/// </summary>
	public ShellTextDocument OpenDocument(ComponentRegistry registry, DocumentPath path)
	{
		var project = Shell.Workspace.Documents.GetAllDocuments().OfType<IPortableProject>().FirstOrDefault(p => p.FindDocument(path).IsValid());
		var document = (ShellTextDocument)Shell.OpenDocument(path, project, DocumentOpenFlags.None);
		ResolverRegistry resolvers = null;
		if (project != null)
			Resolvers.TryGetValue(project.ProjectPath, out resolvers);
		var driver = registry.GetComponentForFile<DriverInitArgs, IDriverInfo>(path.FullPath)?.Convert(new DriverInitArgs(null, null));
		document.Session = driver?.CreateSession(new ShellTextDocument.ParseRequest(document), (driver as CSharpLanguageDriver)?.Subscribe(null, resolvers));
		return document;
	}
}

/// <summary>
/// A named pane of the shell's output window; it keeps the text of every line stored in it.
/// </summary>
public class OutputPane : IBuildCoordinator, IDisposable
{
	public readonly string Name;
	readonly List<string> _Lines = new List<string>();

	public OutputPane(string name)
	{
		Name = name;
	}

	public string[] Lines
	{
		get
		{
			lock (_Lines)
				return _Lines.ToArray();
		}
	}

	public void StoreLogLine(OutputLineData line)
	{
		lock (_Lines)
			_Lines.Add(line.Text.Text);
	}

	public IBuildScope CreateBuildScope(CompilerDiagnostic diagnostic) => null;

	public IPendingMessage CreatePendingMessage(IBuildScope scope) => null;

	public void OnBuildCompleted(ZalmeZa.Building.VirtualProjectBuildType buildType, bool succeeded)
	{
	}

	public void Dispose()
	{
	}
}

/// <summary>
/// Hands each resolver that one project registers to the project's documents that subscribe to its
/// kind, now and whenever the project signals a new one.
/// </summary>
public class ResolverRegistry : IFactory
{
	readonly List<object> _Handlers = new List<object>();

	public ResolveEventHandler<T1, T2> Register<T1, T2>(IResolver<T1, T2> resolver)
	{
		var handler = new ResolveEventHandler<T1, T2>(resolver);
		lock (_Handlers)
			_Handlers.Add(handler);
		return handler;
	}

	public ISubscriber<T1, T2> Create<T1, T2>()
	{
		lock (_Handlers)
			return new Subscription<T1, T2>(_Handlers.OfType<ResolveEventHandler<T1, T2>>().ToArray());
	}

	class Subscription<T1, T2> : ISubscriber<T1, T2>
	{
		readonly ResolveEventHandler<T1, T2>[] _Sources;

		public Subscription(ResolveEventHandler<T1, T2>[] sources)
		{
			_Sources = sources;
		}

		public IDisposable Subscribe(IPairHandler2<T1, T2> handler)
		{
			foreach (var source in _Sources)
				source.Add(handler);
			return null;
		}
	}
}

/// <summary>
/// A project's resolver of one kind: T1 is what it resolves to, T2 the error it can report.
/// </summary>
public interface IResolver<T1, T2>
{
	ResolveEventHandler<T1, T2> ResolveHandler { get; set; }
	T1 Resolve(ResolveRequest request);
}

/// <summary>
/// What a document asks a project's resolver for.
/// </summary>
public class ResolveRequest
{
}

/// <summary>
/// The registration of one resolver; Refresh hands its current result to every subscriber.
/// </summary>
public class ResolveEventHandler<T1, T2>
{
	readonly IResolver<T1, T2> _Resolver;
	readonly List<IPairHandler2<T1, T2>> _Subscribers = new List<IPairHandler2<T1, T2>>();

	public ResolveEventHandler(IResolver<T1, T2> resolver)
	{
		_Resolver = resolver;
	}

	internal void Add(IPairHandler2<T1, T2> handler)
	{
		lock (_Subscribers)
			_Subscribers.Add(handler);
		handler.HandleFirst(_Resolver.Resolve(new ResolveRequest()));
	}

	public void Refresh(T2 error)
	{
		IPairHandler2<T1, T2>[] subscribers;
		lock (_Subscribers)
			subscribers = _Subscribers.ToArray();
		foreach (var subscriber in subscribers)
		{
			if (error != null)
				subscriber.HandleSecond(error);
			else
				subscriber.HandleFirst(_Resolver.Resolve(new ResolveRequest()));
		}
	}
}

/// <summary>
/// The status of a project tree node that the shell shows beside it.
/// </summary>
public class ErrorInfoType
{
}

public class NodeBadge
{
}

public enum NodeVisibility
{
	Visible,
}

namespace Dravidor.IDE.Interfaces.ProjectSystem
{
	/// <summary>
	/// The command target of a project's root node.
	/// </summary>
	public interface IRootProjectItem
	{
		IPortableProject ContainingProject { get; }
		ProjectReference[] LoadProjectReferences();
	}

	public class ProjectReference
	{
		public readonly DocumentPath Path;
		public readonly object Tag;

		public ProjectReference(DocumentPath path, object tag)
		{
			Path = path;
			Tag = tag;
		}
	}
}

namespace Dravidor.IDE.Interfaces.GUI
{
	public enum IconKind
	{
		None,
		Folder,
		CSharpFile,
		Project,
	}

	public enum FileTreeIcons
	{
		None,
		CollapsedFolder,
		ExpandedFolder,
		CSFile,
		CSProject,
	}
}

namespace Dravidor.IDE.Interfaces.DocumentSystem
{
	/// <summary>
	/// An open document whose text differs from its file, as the monitor last saw it.
	/// </summary>
	public struct PendingSnapshot
	{
		public readonly object Document;
		public readonly DocumentPath Path;

		public PendingSnapshot(object document, DocumentPath path)
		{
			Document = document;
			Path = path;
		}
	}

	/// <summary>
	/// Watches the open documents of the workspace; each detach gives the unsaved ones.
	/// </summary>
	public class FileChangeMonitor : IDisposable
	{
		readonly DocumentTracker _Documents;

		public FileChangeMonitor(DocumentTracker documents)
		{
			_Documents = documents;
		}

		public PendingSnapshot[] DetachPendingSnapshots()
		{
			return _Documents?.AllDocuments.Where(d => d.IsUnsaved).Select(d => new PendingSnapshot(d, d.FullPath)).ToArray();
		}

		public void Dispose()
		{
		}
	}
}
