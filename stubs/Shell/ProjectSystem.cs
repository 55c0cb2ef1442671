// Stand-in for the IDE shell that hosts the 001 plug-in (the shell is not part of this project):
// the contracts through which it loads, shows, builds and debugs a plug-in's project, with only
// the members that 001 implements or calls.
using System;
using System.Threading;
using ZalmeZa.Building;
using ZalmeZa.Documents;

/// <summary>
/// Names the project type that a provider class opens; the shell creates the class for it. A
/// component of the registry too, built from a ProjectCreationContext.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class ProjectProviderIDAttribute : ComponentAttribute
{
	public readonly string ID;

	public ProjectProviderIDAttribute(string id)
		: base(id, typeof(ProjectCreationContext), typeof(IPortableProject))
	{
		ID = id;
	}
}

/// <summary>
/// A settings-file extension (without the dot's kind prefix) that the provider opens, with its rank;
/// the registry probes file names with it.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class PublicProjectExtensionAttribute : Attribute, IProbingSource
{
	public readonly string Extension;
	public readonly int Priority;

	public PublicProjectExtensionAttribute(string extension, int priority)
	{
		Extension = extension;
		Priority = priority;
	}

	public MeldeTia.Components.ComponentRegistrySnapshot.ProbingRule Rule => new MeldeTia.Components.ComponentRegistrySnapshot.ProbingRule.ByExtension { Extensions = Extension, Score = Priority };
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class ProjectExtensionBuildSystemAttribute : Attribute
{
	public readonly string BuildSystem;
	public readonly int Priority;

	public ProjectExtensionBuildSystemAttribute(string buildSystem, int priority)
	{
		BuildSystem = buildSystem;
		Priority = priority;
	}
}

/// <summary>
/// The shell's side of an open project: the project tells it what changed.
/// </summary>
public interface IPortableProjectSite
{
	void NotifyChanged(NodePath item, NodePath newItem);
	void NotifyConfigurationChanged();
	void NotifyRefreshed();
	void RemoveProject();
}

public static class ProjectHosts
{
	/// <summary>
	/// The host of a project that the shell's workspace holds.
	/// </summary>
	public class ConnectedHost : IPortableProjectSite
	{
		readonly ProjectWorkspace _Workspace;
		public IPortableProject Project;
		public int ChangeCount, ConfigurationChangeCount, RefreshCount;

		public ConnectedHost(ProjectWorkspace workspace)
		{
			_Workspace = workspace;
		}

		public void NotifyChanged(NodePath item, NodePath newItem) => Interlocked.Increment(ref ChangeCount);

		public void NotifyConfigurationChanged() => Interlocked.Increment(ref ConfigurationChangeCount);

		public void NotifyRefreshed() => Interlocked.Increment(ref RefreshCount);

		public void RemoveProject() => _Workspace.Documents.Remove(Project);
	}
}

public interface IProjectCommands
{
}

public interface IReloadableProject
{
	void Reset();
}

public interface IProjectConfiguration
{
	string Name { get; }
	IBuildOperation CreateOperation(BuildActivityExecutionOptions options, IBuildLogger logger);
}

public interface IDocumentProvider
{
}

public interface IGenericProjectItemService<TRequest>
{
	IEmbeddedEditor CreateNode(TRequest request);
}

public interface IEmbeddedEditor : IDockableEditor
{
	string Title { get; }
	void Save();
}

public interface IPortableProject : IDocumentOwner
{
	IProjectTreeNode Node { get; }
	IPortableProjectSite Host { get; }
	IProjectCommands Commands { get; }
	DocumentPath ProjectPath { get; }
	IProjectConfiguration[] Configurations { get; }
	IProjectConfiguration ActiveConfiguration { get; set; }
	IDocumentProvider DocumentProvider { get; }
	bool IsReady { get; }
	event EventHandler Loaded;
	NodePath FindDocument(DocumentPath file);
	int GetOrderHint(DocumentPath file);
}

public interface IBuildableProject
{
	bool? Build(bool rebuild);
}

public interface IProjectWithFileLinks
{
	DocumentPath[] FindDocuments(IPathRecognitionOptions options);
}

public interface IPathRecognitionOptions
{
	string GetPath();
}

public interface IProjectWithContextSensitiveActions
{
	QuickActionDescriptor CreateReconfigureCommand();
}

public interface IProjectWithMenuCommands
{
	string GetMenuPath(string origUrl);
}

public interface IButtonBarSupplier
{
	IToolbarCommand[] ToolbarCommands { get; }
}

public interface IToolbarCommand
{
	string Label { get; }
	void Execute();
}

public interface IProjectWithDebugSessions
{
}

public enum ShortcutID
{
	None,
	PrimaryQuickAction,
}

/// <summary>
/// A command offered beside a build's result, such as reconfiguring the project.
/// </summary>
public class QuickActionDescriptor
{
	public readonly string ID, Label;
	public readonly PostBuildLinkIcon Icon;
	public readonly Action Action;
	public readonly ShortcutID Shortcut;

	public QuickActionDescriptor(string id, string label, PostBuildLinkIcon icon, Action action, ShortcutID shortcut)
	{
		ID = id;
		Label = label;
		Icon = icon;
		Action = action;
		Shortcut = shortcut;
	}
}

/// <summary>
/// A file of the workspace changed on disk.
/// </summary>
public class FileChangeNotification : NodeNotification
{
	public readonly IOpenDocument Document;

	public FileChangeNotification(IOpenDocument document)
	{
		Document = document;
	}
}

public struct LanguageInfo
{
	public readonly string LanguageID;
	public readonly int Flags;

	public LanguageInfo(string languageID, int flags)
	{
		LanguageID = languageID;
		Flags = flags;
	}
}

public class ProjectItemDescriptor
{
	public string Path;
	public ModelNodeKind Kind;
}

/// <summary>
/// Receives what the project manager publishes about the open projects.
/// </summary>
public interface IProjectManagerListener
{
	CanonicalDocumentPath[] CanonicalFiles { get; }
}

public interface ITaskContext
{
}

public interface IBuildLogger
{
	void WriteLine(string line);
}

public interface IBuildOperation : IDisposable
{
	bool TryExecute(ITaskContext context);
}

public interface IBuildTask
{
}

public interface IFixableErrorResolver
{
}

public class BuildActivityExecutionOptions
{
	public VirtualProjectBuildType BuildType;
	public EventWaitHandle CancelEvent;
	public object Context;
}
