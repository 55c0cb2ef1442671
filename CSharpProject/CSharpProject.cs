/*
 * Presents a .csproj file as a project tree whose contents come from an out-of-process load. The
 * constructor queues the project with the shared CSharpProjectLoader, which later calls back into
 * ApplyLoadResult or ReportError on the dispatcher. ApplyLoadResult resolves referenced project
 * paths, builds FolderNode and FileNode children under the ProjectNode root, and hands the load
 * result to SymbolResolver so symbol requests can be answered. It then notifies the host and
 * raises Loaded. mFileMap is filled as files are added and maps each document path to its FileNode
 * for FindDocument and GetOrderHint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia;
using MeldeTia.Tools;
using Dravidor.IDE.Interfaces.GUI;
using Dravidor.IDE.Interfaces.ProjectSystem;
using Dravidor.ObjectSystem;
using Dravidor.LanguageDriver.CSharp.ProjectIntegration;
using ZalmeZa.Documents;

[ProjectProviderID("com.dravidor.wrappers.csproj")]
[PublicProjectExtension(".csproj", 1000)]
public class CSharpProject : DockedEditorBase, IPortableProject, IDocument, IDisposable
{
	/// <summary>
	/// Used both when combining referenced project paths and when making file paths relative in
	/// LoadFiles, so the two computations agree.
	/// </summary>
	private const PathSemanticsFlags PathSemantics = PathSemanticsFlags.Default;

	private readonly ProjectNode mProjectRootNode;
	private readonly SymbolResolver mSemanticStore;
	private CSharpProjectLoader mLoader;
	/// <summary>
	/// Null until ApplyLoadResult runs; IsReady tests it, and
	/// RootCommandTarget.LoadProjectReferences reads it.
	/// </summary>
	private DocumentPath[] mReferencedProjects;
	private readonly IPortableProjectSite mProjectSystem;
	private readonly DocumentPath mProjectFile;
	private readonly PluginHost mHost;
	private readonly PluginHost mErrorLog;
	/// <summary>
	/// Keyed by each file's full DocumentPath and written by FolderNode.AddFile. A second file with
	/// the same path replaces the first entry.
	/// </summary>
	private readonly Dictionary<DocumentPath, FileNode> mFileMap = new Dictionary<DocumentPath, FileNode>();

	public CSharpProject(ProjectCreationContext context)
		: base(context.Context.CreateChildContext(context.ProjectFile.FullPath, null))
	{
		this.mProjectSystem = context.ProjectHost;
		this.mProjectFile = context.ProjectFile;
		this.mHost = context.Host;
		this.mErrorLog = context.Host;
		// The root node exists before QueueLoad, because both a load result and a load error are
		// delivered to it.
		this.mProjectRootNode = new ProjectNode(this);
		this.mSemanticStore = new SymbolResolver(this);
		// The handler returned by the registration is kept so SetLoadResult can ask it to refresh
		// once a load result exists.
		this.mSemanticStore.ResolveHandler = context.Resolvers.Register<IRemoteSymbolResolver, ProjectIntegrationPlaceholder>(this.mSemanticStore);
		this.mLoader = context.Host.GetService<CSharpProjectLoader>();
		// Loading continues on the loader's worker thread, so the constructor returns with IsReady
		// still false.
		this.mLoader.QueueLoad(this);
	}

	public IProjectTreeNode Node
	{
		get
		{
			return this.mProjectRootNode;
		}
	}

	public IPortableProjectSite Host
	{
		get
		{
			return this.mProjectSystem;
		}
	}

	public IProjectCommands Commands
	{
		get
		{
			return null;
		}
	}

	public IDocumentProvider DocumentProvider
	{
		get
		{
			return null;
		}
	}

	public DocumentPath ProjectPath
	{
		get
		{
			return this.mProjectFile;
		}
	}

	/// <summary>
	/// The C# project builds through MSBuild in the host, so it offers the shell no configurations.
	/// </summary>
	public IProjectConfiguration[] Configurations => null;

	public IProjectConfiguration ActiveConfiguration { get; set; }

	/// <summary>
	/// True once the host has loaded the project; Loaded is raised then.
	/// </summary>
	public bool IsReady => this.mReferencedProjects != null;

	public event EventHandler Loaded;

	/// <summary>
	/// Walks parents from the FileNode up to, but not including, the project root, then reverses
	/// the names. For a file at Src/Util/A.cs the walk collects A.cs, Util, Src and returns [Src,
	/// Util, A.cs]. A path not in mFileMap gives the default NodePath.
	/// </summary>
	public NodePath FindDocument(DocumentPath path)
	{
		FileNode ret;
		lock (this.mFileMap)
		{
			if (!this.mFileMap.TryGetValue(path, out ret))
				return default(NodePath);
		}
		var chain = new List<string>();
		IProjectTreeNode node = ret;
		while (node != null && node != this.mProjectRootNode)
		{
			chain.Add(node.Name);
			// A parent that is not a ProjectTreeNode yields null here and ends the walk.
			node = (node as ProjectTreeNode)?.parent;
		}

		chain.Reverse();

		return new NodePath(chain.ToArray());
	}

	public void Refresh(NodeNotification args)
	{
	}

	/// <summary>
	/// Files belonging to the project get hint 2000 and any other path gets 0.
	/// </summary>
	public int GetOrderHint(DocumentPath path)
	{
		if (this.mFileMap.ContainsKey(path))
			return 2000;
		return 0;
	}

	internal void ReportError(Exception ex)
	{
		this.mProjectRootNode.SetError(ex);
	}

	/// <summary>
	/// Runs on the dispatcher after ProjectHostConnection.LoadProject posts it. The host reports
	/// referenced projects relative to the project file's folder, so they are combined with that
	/// folder here. mReferencedProjects is set and the tree is built before Loaded is raised last,
	/// so handlers see IsReady true and a populated tree.
	/// </summary>
	internal void ApplyLoadResult(CSharpProjectLoader.ProjectLoadResult fixup)
	{
		DocumentPath projectDirectory = this.ProjectPath.Parent();
		this.mReferencedProjects = fixup.ReferencedProjects.ArraySelect((path) => new DocumentPath(PathApi.Combine(projectDirectory.FullPath, path, PathSemantics), null, null));
		mProjectRootNode.LoadFiles(projectDirectory, fixup);
		this.mSemanticStore.SetLoadResult(fixup);
		this.Host.NotifyRefreshed();
		this.Loaded?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Answers symbol queries from the most recent load result. Before any load, Resolve returns
	/// null.
	/// </summary>
	private class SymbolResolver : IResolver<IRemoteSymbolResolver, ProjectIntegrationPlaceholder>
	{
		private CSharpProject mProject;
		private CSharpProjectLoader.ProjectLoadResult mCurrentFixup;
		private ResolveEventHandler<IRemoteSymbolResolver, ProjectIntegrationPlaceholder> backingService;

		public SymbolResolver(CSharpProject project)
		{
			mProject = project;
		}

		public ResolveEventHandler<IRemoteSymbolResolver, ProjectIntegrationPlaceholder> ResolveHandler
		{
			get => backingService;
			set => backingService = value;
		}

		public IRemoteSymbolResolver Resolve(ResolveRequest request)
		{
			if (mCurrentFixup == null)
				return null;
			// Each request gets a new wrapper over whichever result is current at that moment. A
			// later reload therefore does not change resolvers already handed out.
			return new SymbolGroupResolver(mCurrentFixup);
		}

		internal void SetLoadResult(CSharpProjectLoader.ProjectLoadResult fixup)
		{
			mCurrentFixup = fixup;
			// Asks the registered handler to refresh now that Resolve can return a resolver.
			ResolveHandler?.Refresh(null);
		}

		private class SymbolGroupResolver : IRemoteSymbolResolver
		{
			private CSharpProjectLoader.ProjectLoadResult mFixup;

			public SymbolGroupResolver(CSharpProjectLoader.ProjectLoadResult fixup)
			{
				mFixup = fixup;
			}

			/// <summary>
			/// apiKey is forwarded as the path argument of ProjectLoadResult.ResolveSymbols.
			/// </summary>
			public RemoteProjectReply.ResolvedSymbolGroup[] ResolveSymbols(string apiKey, params RemoteProjectRequest.SymbolRequestGroup[] references)
			{
				return mFixup.ResolveSymbols(apiKey, references);
			}
		}
	}

	/// <summary>
	/// Base for every tree node; a null parent marks the root. GetPath goes through FindDocument,
	/// so it yields a non-default path only for nodes whose Path is a key in mFileMap.
	/// </summary>
	private abstract class ProjectTreeNode : IProjectTreeNode
	{
		protected readonly CSharpProject project;
		public readonly IProjectTreeNode parent;
		private IconKind mDefaultIcon;
		private NodeImage mStatusOverlay;

		public abstract string Name { get; }

		public abstract DocumentPath Path { get; }

		public abstract IProjectTreeNode[] GetChildren(ChildQueryOptions query);

		protected ProjectTreeNode(CSharpProject project, IProjectTreeNode parent)
		{
			this.project = project;
			this.parent = parent;
		}

		public virtual IconKind Icon { get => mDefaultIcon; protected set => mDefaultIcon = value; }
		public virtual NodeImage Image { get => mStatusOverlay; protected set => mStatusOverlay = value; }
		public virtual IDockableEditor ItemAdapter => null;
		public virtual ProjectNodeFlags Flags => ProjectNodeFlags.None;
		public bool IsRoot => parent == null;
		public INodeViewProvider ViewProvider => null;
		public INodeChildSource ChildSource => null;
		public NodeExpansionState ExpansionState => NodeExpansionState.Collapsed;
		public NodePath GetPath() => project.FindDocument(Path);
		public string Localize(string key) => key;
		public void HandleNotification(NodeNotification notification) { }
		public bool ActivateDefault() => false;
		public OwnerInfo GetOwnerInfo() => new OwnerInfo(Icon, Name);
	}

	/// <summary>
	/// Keeps subfolders by name and files in a list. The children array is a cache that is rebuilt
	/// lazily and cleared on every add.
	/// </summary>
	private class FolderNode : ProjectTreeNode
	{
		private readonly string mText;
		private IProjectTreeNode[] children;
		private IconKind mDefaultIcon;
		private readonly Dictionary<string, FolderNode> _ChildNodes = new Dictionary<string, FolderNode>();
		private readonly List<FileNode> mFiles = new List<FileNode>();

		public FolderNode(CSharpProject project, IProjectTreeNode parent, string text)
			: base(project, parent)
		{
			mText = text;
			Image = new NodeImage(FileTreeIcons.CollapsedFolder, FileTreeIcons.ExpandedFolder);
			Icon = IconKind.Folder;
		}

		public override string Name => mText;
		public override IconKind Icon { get => mDefaultIcon; protected set => mDefaultIcon = value; }
		public override DocumentPath Path => default(DocumentPath);
		public override ProjectNodeFlags Flags => ProjectNodeFlags.Expandable;

		public FolderNode GetOrAddFolder(string subpart)
		{
			FolderNode child;
			lock (_ChildNodes)
			{
				if (!_ChildNodes.TryGetValue(subpart, out child))
				{
					child = new FolderNode(project, this, subpart);
					_ChildNodes[subpart] = child;
					// GetOrAddFolder takes the _ChildNodes lock, as GetChildren reads this
					// dictionary under it.
					children = null;
				}
			}

			return child;
		}

		/// <summary>
		/// Descends through relativeParts from index up to the second-to-last entry, creating
		/// folders as needed; the last entry is the file name, so recursion stops one short. For
		/// ["a","b","f.cs"] from index 0 it returns folder a/b, and for a single part it returns
		/// this.
		/// </summary>
		public FolderNode GetOrAddFolder(string[] relativeParts, int index)
		{
			if (index >= relativeParts.Length - 1)
				return this;

			return GetOrAddFolder(relativeParts[index]).GetOrAddFolder(relativeParts, index + 1);
		}

		public void AddFile(FileNode node)
		{
			// The locks are taken in the order _ChildNodes, then mFileMap. Clearing children under
			// the same lock makes the next GetChildren rebuild its cache.
			lock (_ChildNodes)
			{
				mFiles.Add(node);
				lock (project.mFileMap)
				{
					project.mFileMap[node.Path] = node;
				}
				children = null;
			}
		}

		/// <summary>
		/// Subfolders come first and files after, each sorted by name ignoring case. The array is
		/// reused until the next folder or file is added.
		/// </summary>
		public override IProjectTreeNode[] GetChildren(ChildQueryOptions query)
		{
			lock (_ChildNodes)
			{
				if (children == null)
				{
					var childNodes = _ChildNodes.Values.OrderBy((a) => a.Name, StringComparer.OrdinalIgnoreCase).Cast<IProjectTreeNode>();
					var orderedFiles = mFiles.OrderBy((a) => a.Name, StringComparer.OrdinalIgnoreCase);
					children = childNodes.Concat(orderedFiles).ToArray();
				}
				return children;
			}
		}
	}

	/// <summary>
	/// Leaf for one source file, with no children. Its Path is the key under which AddFile
	/// registers it in mFileMap.
	/// </summary>
	private class FileNode : ProjectTreeNode
	{
		private readonly string mText;
		private readonly DocumentPath mPath;
		private IconKind mDefaultIcon;

		public FileNode(CSharpProject project, IProjectTreeNode parent, string text, DocumentPath path)
			: base(project, parent)
		{
			mText = text;
			mPath = path;
			Image = new NodeImage(FileTreeIcons.CSFile, null);
			Icon = IconKind.CSharpFile;
		}

		public override string Name => mText;
		public override IconKind Icon { get => mDefaultIcon; protected set => mDefaultIcon = value; }
		public override DocumentPath Path => mPath;
		public override ProjectNodeFlags Flags => ProjectNodeFlags.OpensDocument;

		public override IProjectTreeNode[] GetChildren(ChildQueryOptions query)
		{
			return Array.Empty<IProjectTreeNode>();
		}
	}

	/// <summary>
	/// Root of the tree; it shows a progress image until LoadFiles or SetError replaces it.
	/// ItemAdapter exposes the RootFolderNode that carries the project's command target.
	/// </summary>
	private class ProjectNode : FolderNode, IObservableTreeNode
	{
		private Exception mLoadingException;
		private readonly RootFolderNode mRootFolder;

		public event TypedEventHandler<IObservableTreeNode, NodeChangedEventArgs> Changed;

		public ProjectNode(CSharpProject project) : base(project, null, project.ProjectPath.NameWithoutExtension)
		{
			Image = new NodeImage(StatusReportType.Progress, null);
			this.mRootFolder = new RootFolderNode(project);
		}

		public override string Name => project.ProjectPath.NameWithoutExtension;
		public override DocumentPath Path => project.ProjectPath;
		public override IDockableEditor ItemAdapter => mRootFolder;

		public ErrorInfoType ErrorInfo => null;
		public NodeBadge Badge => null;
		public NodeVisibility Visibility => default(NodeVisibility);

		/// <summary>
		/// Stores the exception for TryReportError, switches to the error image, and notifies both
		/// Changed listeners and the host.
		/// </summary>
		public void SetError(Exception ex)
		{
			mLoadingException = ex;
			Image = new NodeImage(StatusReportType.Error, null);
			Icon = IconKind.Project;
			Changed?.Invoke(this, new NodeChangedEventArgs("Icons"));
			project.Host.NotifyChanged(default(NodePath), default(NodePath));
		}

		public bool TryReportError()
		{
			project.mErrorLog.ReportError(mLoadingException);
			return true;
		}

		/// <summary>
		/// Each file path is made relative to the project folder and split on either slash, and
		/// empty results are skipped. For project folder C:\p and file C:\p\Src\A.cs the parts are
		/// [Src, A.cs], giving folder Src containing file A.cs. A single part places the file
		/// directly under the root.
		/// </summary>
		internal void LoadFiles(DocumentPath fileLocation, CSharpProjectLoader.ProjectLoadResult fixup)
		{
			foreach (var file in fixup.Files ?? Array.Empty<string>())
			{
				var parts = PathApi.GetRelativePath2(fileLocation.FullPath, file, PathApi.PathMode.ReturnTargetIfUnrelated, PathSemantics).Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length == 0)
					continue;
				FolderNode node = (parts.Length > 1) ? GetOrAddFolder(parts, 0) : this;
				var item = new FileNode(project, node, parts[parts.Length - 1], new DocumentPath(file, null, null));
				node.AddFile(item);
			}

			// Runs after every file is added; the project icon replaces the progress image set in
			// the constructor.
			Image = new NodeImage(FileTreeIcons.CSProject, null);
			Changed?.Invoke(this, new NodeChangedEventArgs("Icons"));
			project.Host.NotifyChanged(default(NodePath), default(NodePath));
		}
	}

	/// <summary>
	/// Editor object on a virtual child node named RootFolder. It exists to attach
	/// RootCommandTarget to that node.
	/// </summary>
	class RootFolderNode : DockedEditorBase
	{
		private readonly CSharpProject _Project;

		public RootFolderNode(CSharpProject project) : base(ProjectHelpers.CreateVirtualChildNode(project.SystematicNode, "RootFolder"))
		{
			this._Project = project;
			ObjectSystemHelpers.AddCommandTarget(SystematicNode, new RootCommandTarget(project), CommandTargetPriority.Normal);
		}

		class RootCommandTarget : IRootProjectItem, ISystematicCommandTarget
		{
			private readonly CSharpProject _Project;

			public RootCommandTarget(CSharpProject project)
			{
				_Project = project;
			}

			public IPortableProject ContainingProject => _Project;

			/// <summary>
			/// Wraps each referenced project path resolved by ApplyLoadResult as a
			/// ProjectReference.
			/// </summary>
			public ProjectReference[] LoadProjectReferences()
			{
				return _Project.mReferencedProjects.ArraySelect((a) => new ProjectReference(a, null));
			}
		}
	}
}
