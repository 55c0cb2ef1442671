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

[ProjectId("com.dravidor.wrappers.csproj")]
[ProjectExtension(".csproj", 1000)]
public class CSharpProject : SystematicObject, IProject, IProjectItem, IDisposable
{
	private const PathSemanticsFlags PathSemantics = (PathSemanticsFlags)6;

	private readonly ProjectNode mProjectRootNode;
	private readonly SymbolResolver mSemanticStore;
	private CSharpProjectLoader mLoader;
	private DocumentPath[] mReferencedProjects;
	private readonly IProjectSystem mProjectSystem;
	private readonly DocumentPath mProjectFile;
	private readonly IProjectHost mHost;
	private readonly IErrorLog mErrorLog;
	private readonly Dictionary<DocumentPath, FileNode> mFileMap = new Dictionary<DocumentPath, FileNode>();

	public CSharpProject(ProjectCreationContext context)
		: base(context.s4u.ax6(context.ybi.FullPath, null))
	{
		this.mProjectSystem = context.s3s2;
		this.mProjectFile = context.ybi;
		this.mHost = context.ay81;
		this.mErrorLog = (IErrorLog)context.ay81.mf5();
		this.mProjectRootNode = new ProjectNode(this);
		this.mSemanticStore = new SymbolResolver(this);
		this.mSemanticStore.ResolveHandler = context.so51.qu4<ISymbolGroupResolver, SymbolGroupResult>(this.mSemanticStore);
		this.mLoader = context.ay81.xp6().h9u<CSharpProjectLoader>();
		this.mLoader.QueueLoad(this);
	}

	public IProjectTreeItem RootItem
	{
		get
		{
			return this.mProjectRootNode;
		}
	}

	public IProjectSystem ProjectSystem
	{
		get
		{
			return this.mProjectSystem;
		}
	}

	public IProjectMetadata ParentItem
	{
		get
		{
			return null;
		}
	}

	public IProjectProperties ProjectProperties
	{
		get
		{
			return null;
		}
	}

	public DocumentPath FilePath
	{
		get
		{
			return this.mProjectFile;
		}
	}

	public PathSegments GetItemPath(DocumentPath path)
	{
		FileNode ret;
		lock (this.mFileMap)
		{
			// A path that is not in the map gives an empty PathSegments.
			if (!this.mFileMap.TryGetValue(path, out ret))
				return default(PathSegments);
		}
		var chain = new List<string>();
		IProjectTreeItem node = ret;
		// Walks parent links up to, but not including, the project node, then reverses the list. A
		// file at "Src/A/B.cs" gives the segments ["Src","A","B.cs"].
		while (node != null && node != this.mProjectRootNode)
		{
			chain.Add(node.dh());
			node = (node as ProjectTreeNode)?.parent;
		}

		chain.Reverse();

		return new PathSegments(chain.ToArray());
	}

	public void Refresh(ProjectChangedArgs args)
	{
	}

	/// <summary>
	/// Only files listed by the loaded project are polled, every 2000 ms; 0 means the path is not
	/// polled.
	/// </summary>
	public int GetPollInterval(DocumentPath path)
	{
		if (this.mFileMap.ContainsKey(path))
			return 2000;
		return 0;
	}

	internal void ReportError(Exception ex)
	{
		this.mProjectRootNode.SetError(ex);
	}

	internal void ApplyLoadResult(CSharpProjectLoader.ProjectLoadResult fixup)
	{
		DocumentPath projectDirectory = this.FilePath.Parent();
		// Referenced project paths from the helper are resolved against the project file's
		// directory.
		this.mReferencedProjects = fixup.ReferencedProjects.ArraySelect((path) => new DocumentPath(PathHelper.plo1(projectDirectory.FullPath, path, PathSemantics), null, null));
		mProjectRootNode.LoadFiles(projectDirectory, fixup);
		this.mSemanticStore.SetLoadResult(fixup);
		// The tree is filled before the symbol store is given the new result, and the project
		// system is notified last, after both are in place.
		this.ProjectSystem.go4();
	}

	private class SymbolResolver : IResolver<ISymbolGroupResolver, SymbolGroupResult>
	{
		private CSharpProject mProject;
		private CSharpProjectLoader.ProjectLoadResult mCurrentFixup;
		private ResolveEventHandler<ISymbolGroupResolver, SymbolGroupResult> backingService;

		public SymbolResolver(CSharpProject project)
		{
			mProject = project;
		}

		public ResolveEventHandler<ISymbolGroupResolver, SymbolGroupResult> ResolveHandler
		{
			get => backingService;
			set => backingService = value;
		}

		public ISymbolGroupResolver Resolve(ResolveRequest request)
		{
			// Until the first load completes there is no result, so no resolver is returned.
			if (mCurrentFixup == null)
				return null;
			return new SymbolGroupResolver(mCurrentFixup);
		}

		internal void SetLoadResult(CSharpProjectLoader.ProjectLoadResult fixup)
		{
			mCurrentFixup = fixup;
			// Signals waiting resolvers that a new load result is available.
			ResolveHandler?.kd6(null);
		}

		private class SymbolGroupResolver : ISymbolGroupResolver
		{
			private CSharpProjectLoader.ProjectLoadResult mFixup;

			public SymbolGroupResolver(CSharpProjectLoader.ProjectLoadResult fixup)
			{
				mFixup = fixup;
			}

			public RemoteProjectReply.ResolvedSymbolGroup[] ResolveGroups(string apiKey, params RemoteProjectRequest.SymbolRequestGroup[] references)
			{
				return mFixup.gfl1(apiKey, references);
			}
		}
	}

	private abstract class ProjectTreeNode : IProjectTreeItem
	{
		protected readonly CSharpProject project;
		public readonly IProjectTreeItem parent;
		private IconKind mDefaultIcon;
		private StatusIconSet mStatusOverlay;

		public abstract string DisplayName { get; }

		public abstract DocumentPath ItemPath { get; }

		public abstract IProjectTreeItem[] GetChildren(ProjectQuery query);

		protected ProjectTreeNode(CSharpProject project, IProjectTreeItem parent)
		{
			this.project = project;
			this.parent = parent;
		}

		public virtual IconKind Icon { get => mDefaultIcon; protected set => mDefaultIcon = value; }
		public virtual StatusIconSet StatusIcons { get => mStatusOverlay; protected set => mStatusOverlay = value; }
		public virtual ContextCommands Commands => null;
	}

	private class FolderNode : ProjectTreeNode
	{
		private readonly string mText;
		private IProjectTreeItem[] children;
		private IconKind mDefaultIcon;
		private readonly Dictionary<string, FolderNode> _ChildNodes = new Dictionary<string, FolderNode>();
		private readonly List<FileNode> mFiles = new List<FileNode>();

		public FolderNode(CSharpProject project, IProjectTreeItem parent, string text)
			: base(project, parent)
		{
			mText = text;
			StatusIcons = new StatusIconSet(FileTreeIcons.CollapsedFolder, FileTreeIcons.ExpandedFolder);
			Icon = IconKind.Folder;
		}

		public override string DisplayName => mText;
		public override IconKind Icon { get => mDefaultIcon; protected set => mDefaultIcon = value; }
		public override DocumentPath ItemPath => default(DocumentPath);

		public FolderNode GetOrAddFolder(string subpart)
		{
			FolderNode child;
			if (!_ChildNodes.TryGetValue(subpart, out child))
			{
				child = new FolderNode(project, this, subpart);
				_ChildNodes[subpart] = child;
				// GetOrAddFolder does not take the _ChildNodes lock, even though GetChildren reads
				// this dictionary under it.
				children = null;
			}

			return child;
		}

		/// <summary>
		/// Walks all parts except the last one, which is the file name. For ["a","b","c.cs"] this
		/// creates or returns folder a, then folder b.
		/// </summary>
		public FolderNode GetOrAddFolder(string[] relativeParts, int index)
		{
			if (index >= relativeParts.Length - 1)
				return this;

			return GetOrAddFolder(relativeParts[index]).GetOrAddFolder(relativeParts, index + 1);
		}

		public void AddFile(FileNode node)
		{
			// The _ChildNodes lock is taken before the file map lock, in that order. Setting
			// children to null clears the cached sorted list so the next GetChildren rebuilds it.
			lock (_ChildNodes)
			{
				mFiles.Add(node);
				lock (project.mFileMap)
				{
					project.mFileMap[node.ItemPath] = node;
				}
				children = null;
			}
		}

		public override IProjectTreeItem[] GetChildren(ProjectQuery query)
		{
			lock (_ChildNodes)
			{
				if (children == null)
				{
					// Folders come before files, and each group is sorted by name ignoring case.
					// The result is cached until the next child is added.
					var childNodes = _ChildNodes.Values.OrderBy((a) => a.DisplayName, StringComparer.OrdinalIgnoreCase).Cast<IProjectTreeItem>();
					var orderedFiles = mFiles.OrderBy((a) => a.DisplayName, StringComparer.OrdinalIgnoreCase);
					children = childNodes.Concat(orderedFiles).ToArray();
				}
				return children;
			}
		}
	}

	private class FileNode : ProjectTreeNode
	{
		private readonly string mText;
		private readonly DocumentPath mPath;
		private IconKind mDefaultIcon;

		public FileNode(CSharpProject project, IProjectTreeItem parent, string text, DocumentPath path)
			: base(project, parent)
		{
			mText = text;
			mPath = path;
			StatusIcons = new StatusIconSet(FileTreeIcons.CSFile, null);
			Icon = IconKind.CSharpFile;
		}

		public override string DisplayName => mText;
		public override IconKind Icon { get => mDefaultIcon; protected set => mDefaultIcon = value; }
		public override DocumentPath ItemPath => mPath;

		public override IProjectTreeItem[] GetChildren(ProjectQuery query)
		{
			return Array.Empty<IProjectTreeItem>();
		}
	}

	private class ProjectNode : FolderNode, INodeEvents
	{
		private Exception mLoadingException;
		private readonly RootFolderNode mRootFolder;

		public event TypedEventHandler<INodeEvents, NodeEventArgs> StatusChanged;

		public ProjectNode(CSharpProject project) : base(project, null, project.FilePath.NameWithoutExtension)
		{
			StatusIcons = new StatusIconSet(StatusReportType.Loading, null);
			this.mRootFolder = new RootFolderNode(project);
		}

		public override string DisplayName => project.FilePath.NameWithoutExtension;
		public override DocumentPath ItemPath => project.FilePath;
		public override ContextCommands Commands => mRootFolder;

		public ErrorInfoType ErrorInfo => null;
		public NodeBadge Badge => null;
		public NodeVisibility Visibility => default(NodeVisibility);

		public void SetError(Exception ex)
		{
			mLoadingException = ex;
			StatusIcons = new StatusIconSet(StatusReportType.Error, null);
			Icon = IconKind.Project;
			StatusChanged?.Invoke(this, new NodeEventArgs("Icons"));
			project.ProjectSystem.eh5(default(PathSegments), default(PathSegments));
		}

		/// <summary>
		/// Always returns true after passing the stored load exception to the error log.
		/// </summary>
		public bool TryReportError()
		{
			project.mErrorLog.a7(mLoadingException);
			return true;
		}

		internal void LoadFiles(DocumentPath fileLocation, CSharpProjectLoader.ProjectLoadResult fixup)
		{
			foreach (var file in fixup.Files ?? Array.Empty<string>())
			{
				// Each file path is made relative to the project directory and split on both slash
				// kinds. A path that yields no segments is skipped.
				var parts = PathHelper.dcx2(fileLocation.FullPath, file, PathHelper.PathOperation.MakeRelative, PathSemantics).Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length == 0)
					continue;
				// A file with no folder part goes directly under the project node.
				FolderNode node = (parts.Length > 1) ? GetOrAddFolder(parts, 0) : this;
				var item = new FileNode(project, node, parts[parts.Length - 1], new DocumentPath(file, null, null));
				node.AddFile(item);
			}

			// Once loading finishes, the Loading status icon is replaced by the project icon and a
			// tree refresh is requested.
			StatusIcons = new StatusIconSet(FileTreeIcons.CSProject, null);
			StatusChanged?.Invoke(this, new NodeEventArgs("Icons"));
			project.ProjectSystem.eh5(default(PathSegments), default(PathSegments));
		}
	}

	class RootFolderNode : SystematicObject
	{
		private readonly CSharpProject _Project;

		public RootFolderNode(CSharpProject project) : base(project.SystematicNode.sg5("RootFolder", null))
		{
			this._Project = project;
			awu2.pd23(SystematicNode, new RootCommandTarget(project), default(sv81));
		}

		class RootCommandTarget : IRootProjectItem, ISystematicCommandTarget
		{
			private readonly CSharpProject _Project;

			public RootCommandTarget(CSharpProject project)
			{
				_Project = project;
			}

			public IProject ContainingProject => _Project;

			public ProjectReference[] LoadProjectReferences()
			{
				// The references are only set once a load has completed; before that the array is
				// null.
				return _Project.mReferencedProjects.ArraySelect((a) => new ProjectReference(a, null));
			}
		}
	}
}
