/*
 * Loads a project settings file on a background dispatcher, picks a project implementation from
 * the kind of subsystem those settings describe, and then routes tree, configuration, build,
 * code-sense, navigation and debug requests to that implementation. Until loading succeeds
 * `_ProjectSettings` stays null, so most members return null or do nothing; after that, each
 * capability depends on which interfaces the chosen implementation supports. Nested helpers pass
 * implementation events to the host, decide between incremental and full code-sense reindexing,
 * and wrap build configurations so they can create build operations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CppProjectEngine.Interfaces;
using MeldeTia;
using MeldeTia.Tools;
using ZalmeZa.Abstractions;
using ZalmeZa.Building;
using ZalmeZa.Debugging;
using ZalmeZa.Documents;
using VisualGDB;
using VisualGDBExtensibility;

[ProjectProviderID("com.visualgdb")]
[PublicProjectExtension("VisualGDBProjectSettings2", 1000)]
[ProjectExtensionBuildSystem("cmake", 1000)]
public class VisualGDBProject : DockedEditorBase, IPortableProject, IBuildableProject, IDisposable,
	IProjectWithFileLinks, IProjectWithContextSensitiveActions, IProjectWithMenuCommands,
	IButtonBarSupplier, IProjectWithDebugSessions
{
	/// <summary>
	/// Shared with the root ProjectNode, so FindDocument, GetOrderHint, FindNode and
	/// GetDocumentSettings all query the same index that the node tree uses.
	/// </summary>
	ProjectNodeIndex _NodeIndex;
	readonly IBackgroundDispatcher _Dispatcher;
	readonly IDocumentProvider _DocumentProvider;
	readonly ProjectNode _Node;
	readonly IPortableProjectSite _Host;
	IProjectCommands _Commands;
	readonly DocumentPath _ProjectPath;
	IProjectConfiguration _ActiveConfiguration;
	ProjectProfile _Profile;
	public readonly ProjectOptions Options;
	internal PortableHost HostEnvironment;
	VisualGDBEngine _Engine;
	readonly string _StatusHostElementID;
	/// <summary>
	/// Null until the background load succeeds, and it stays null if loading throws. Members test
	/// its runtime type with `as` or `is`, so features are enabled only by the interfaces the
	/// chosen implementation has.
	/// </summary>
	IProjectImplementation _ProjectSettings;
	/// <summary>
	/// Owned here: SetBuildSession disposes the previous controller before storing a new one, and
	/// Dispose releases the current one.
	/// </summary>
	BuildWindowController _BackgroundTaskController;
	ProjectEventSink _EventSink;
	/// <summary>
	/// Assigned only when the loaded implementation supports peripheral access; otherwise it stays
	/// null.
	/// </summary>
	IToolbarCommand[] _ToolbarCommands;

	/// <summary>
	/// The shell creates the project for its settings file; loading failures show on the root node.
	/// </summary>
	public VisualGDBProject(EditorContext context, IPortableProjectSite host, DocumentPath file) : base(context)
	{
		_Host = host;
		_ProjectPath = file;
		HostEnvironment = HostHelpers.CurrentHost;
		_Dispatcher = HostEnvironment.Workspace.GetBackgroundDispatcher();
		_Engine = new VisualGDBEngine();
		Options = new ProjectOptions();
		_StatusHostElementID = file.FileName;
		_NodeIndex = new ProjectNodeIndex();
		// The root node starts with no content; SetNode fills it after loading, and SetDescriptor
		// shows the load status on it.
		_Node = new ProjectNode(this, _NodeIndex, null, null);
		_EventSink = new ProjectEventSink(this);
		_DocumentProvider = new PropertiesNodeFactory(this);
		// ProviderAdapter looks up `_ProjectSettings` on every call, so the same adapter works
		// before and after loading.
		Commands = new ProviderAdapter(this);
		// The request and the updater are created once so the background closure and the
		// completion step share the same instances.
		var request = new VisualGDBProjectEditRequest(file);
		var codeSenseUpdater = new CodeSenseUpdater(this);
		// The constructor returns before any settings are read. If the success call itself throws,
		// for example because no CodeSense provider exists, the catch calls the completion method
		// again with that exception, so the root node still ends up in the error state.
		_Dispatcher.Post(false, () =>
		{
			try
			{
				LoadFromProjectSettingsComplete(LoadProjectSettings(request), request, null, codeSenseUpdater);
			}
			catch (Exception ex)
			{
				LoadFromProjectSettingsComplete(null, request, ex, codeSenseUpdater);
			}
		});
	}

	internal PortableHost PortableHost => HostEnvironment;

	/// <summary>
	/// Built again on each access; the settings part is null unless the implementation is
	/// VisualGDBProjectSettingsImpl.
	/// </summary>
	internal ProjectContext Context => new ProjectContext(HostEnvironment, (_ProjectSettings as VisualGDBProjectSettingsImpl)?.Settings);

	public bool HasProvider => _ProjectSettings != null;

	public event EventHandler ConfigurationChanged;

	/// <summary>
	/// Prefers the settings of a project document that is already open; otherwise it reads the file
	/// from disk, and if the file does not exist it throws, which the constructor routes to the
	/// error path.
	/// </summary>
	private LoadedSettings LoadProjectSettings(VisualGDBProjectEditRequest request)
	{
		VisualGDBProjectSettings2 settings;
		if (request.Document is VisualGDBProjectDocument doc)
			settings = VisualGDBServices.Current?.GetProjectManager()?.GetSettingsForDocument(doc);
		else if (File.Exists(request.File.FullPath))
			settings = ProjectSettingsLoader.Load(new ProjectSettingsFileInfo(request.File.FullPath));
		else
			throw new FileNotFoundException(request.File.FullPath + " is not a valid project file");

		// Config-file watching is registered only after settings were obtained without an
		// exception.
		VisualGDBServices.WatchConfigFiles(OnConfigFileChanged);
		return new LoadedSettings(settings);
	}

	/// <summary>
	/// On failure the root node gets an error descriptor whose action shows the exception, and
	/// Loaded is not raised. On success the code-sense provider is passed on first, then the
	/// descriptor is cleared and Loaded is raised.
	/// </summary>
	private void LoadFromProjectSettingsComplete(LoadedSettings result, VisualGDBProjectEditRequest request, Exception ex, CodeSenseUpdater codeSenseUpdater)
	{
		if (ex != null)
		{
			_Node.SetDescriptor(new ProjectNode.NodeDescriptor(_StatusHostElementID, StatusReportType.Error, () => ErrorReporter.ShowException(ex)));
			ProjectHelpers.LogException(this, ex, "failed to load project");
			return;
		}

		LoadVisualGDBProject(request, result.Settings);

		var cs = _ProjectSettings as ICodeSenseProviderOwner;
		codeSenseUpdater.SetProvider(cs?.ProvideCodeSenseProvider());

		_Node.SetDescriptor(null);
		Loaded?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Checks in this order: Arduino, then Xilinx Vitis (both use the cache store), then the Pico
	/// SDK factory, and finally the generic implementation when the factory returns null (both use
	/// the settings store).
	/// </summary>
	private void LoadVisualGDBProject(VisualGDBProjectEditRequest request, VisualGDBProjectSettings2 settings)
	{
		var store = HostEnvironment.GetSettingsStore();

		if (settings.Project is VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoProjectSubsystemSettings)
			_ProjectSettings = new VisualGDBArduinoProjectImpl(HostEnvironment.GetCacheStore(), settings);
		else if (settings.Project is VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.XilinxVitisProjectSubsystemSettings)
			_ProjectSettings = new VisualGDBXilinxProjectImpl(HostEnvironment.GetCacheStore(), settings);
		else
			_ProjectSettings = PicoSdkProjectFactory.CreatePicoSdkProject(store, settings, request.Document) ?? VisualGDBProjectSettingsImpl.Load(store, settings, request.Document);

		// A code-sense provider is required; the exception thrown here sends the load into the
		// constructor's error path.
		ICodeSenseProvider cs = (_ProjectSettings as ICodeSenseProviderOwner)?.ProvideCodeSenseProvider();
		if (cs == null)
			throw new Exception("Missing CodeSense provider for project");
		cs.AttachRelocator(_Engine.ParserRelocationEngine.GetCaseSensitivity(), _Engine.ParserRelocationEngine.IsEnabled);
		_ProjectSettings.SetListener(_EventSink);
		_ProjectSettings.SetPathMapper(new DocumentService(this, HostEnvironment.services));
		// Handlers are subscribed only when the implementation exposes the matching capability.
		if (_ProjectSettings is ProjectConfiguration configuration)
			configuration.AddConfigurationChangedHandler(ProjectSettings_OnActiveConfigurationChanged);
		if (_ProjectSettings is IBuildActivityEngine buildEngine)
			buildEngine.AddNavigationRequestHandler(ProjectSettings_OnNavigationRequested);

		// OnReload replaces the root node's content in the same way.
		_Node.SetNode(_ProjectSettings.GetProjectTree());
		HostEnvironment.Workspace.GetProjectManager().RegisterListener(_EventSink, true);
		HostEnvironment.hostBridge.SetDocumentRegistered(this, true);

		if (_ProjectSettings is IProjectWithPeripheralAccess flashTarget)
			ToolbarCommands = new IToolbarCommand[] { new FlashMemoryCommand(flashTarget) };

		// Raised only after all wiring is done, so subscribers see an implementation that is ready
		// to use.
		ConfigurationChanged?.Invoke(this, EventArgs.Empty);
	}

	private void ProjectSettings_OnActiveConfigurationChanged(object sender, EventArgs e)
	{
		Host.NotifyConfigurationChanged();
	}

	private void ProjectSettings_OnNavigationRequested(object sender, NavigationRequestEventArgs e)
	{
		HostEnvironment.Workspace.Navigation.Service.NavigateTo(NavigationTargets.FromLocation(e.Location), this, e, null);
	}

	public event Action ReferencesChanged;

	public IProjectTreeNode Node => _Node;

	public IPortableProjectSite Host => _Host;

	public IProjectCommands Commands
	{
		get { return _Commands; }
		private set { _Commands = value; }
	}

	public DocumentPath ProjectPath => _ProjectPath;

	public IProjectConfiguration[] Configurations
	{
		// Null before loading or when the set returns null; each access wraps the configurations
		// in new ProjectConfigurationItem objects.
		get { return _ProjectSettings?.GetConfigurationSet().GetAll()?.ArraySelect(CreateConfigurationItem); }
	}

	public event EventHandler Loaded;

	/// <summary>
	/// Returns null when the implementation cannot build. The configuration passed is null when the
	/// active configuration did not come from this project's Configurations.
	/// </summary>
	public bool? Build(bool rebuild)
	{
		var engine = _ProjectSettings as IBuildActivityEngine;
		if (engine == null)
			return null;
		return engine.Build(rebuild, (_ActiveConfiguration as ProjectConfigurationItem)?.Item);
	}

	public SimplifiedProjectReference[] ReferencedProjects
	{
		get { return (_ProjectSettings as ProjectConfiguration)?.GetReferencedProjects(); }
	}

	public IProjectConfiguration ActiveConfiguration
	{
		get { return _ActiveConfiguration; }
		// Stores any value, but only ProjectConfigurationItem values are forwarded to the
		// implementation.
		set
		{
			_ActiveConfiguration = value;
			if (value is ProjectConfigurationItem item)
				_ProjectSettings?.SetActiveConfiguration(item.Item);
		}
	}

	public IProjectProfile Profile
	{
		get
		{
			// Created lazily. If it is read before loading, the result is null and creation is
			// tried again on the next access.
			if (_Profile == null)
				_Profile = _ProjectSettings?.CreateProfile();
			return _Profile;
		}
	}

	public IDocumentProvider DocumentProvider => _DocumentProvider;

	public bool IsReady => _ProjectSettings is IReloadableProjectImplementation impl && impl.IsLoaded();

	public NodePath FindDocument(DocumentPath file)
	{
		return _NodeIndex.GetItemPath(file);
	}

	/// <summary>
	/// Files found in the project tree get 2000 and all others get 0.
	/// </summary>
	public int GetOrderHint(DocumentPath file)
	{
		if (_NodeIndex.GetItemPath(file).IsValid())
			return 2000;
		return 0;
	}

	internal ProjectNode FindNode(DocumentPath file)
	{
		return _NodeIndex.FindNode(file);
	}

	/// <summary>
	/// Files that are not in the index are ignored.
	/// </summary>
	public void OnFileChanged(FileChangeNotification notification)
	{
		FindNode(((IOpenDocument)notification.Document).FullPath)?.HandleNotification(notification);
	}

	/// <summary>
	/// Undoes the host bridge and project-manager registrations made during loading, then disposes
	/// the build controller and the implementation.
	/// </summary>
	public override void Dispose()
	{
		HostEnvironment.hostBridge.SetDocumentRegistered(this, false);
		HostEnvironment.Workspace.GetProjectManager().RegisterListener(_EventSink, false);
		DisposeHelper.Dispose(ref _BackgroundTaskController);
		(_ProjectSettings as IDisposable)?.Dispose();
		base.Dispose();
	}

	internal DocumentPath CreateRootPath(ModelItemLocation location)
	{
		return new DocumentPath(location.FullPath, null);
	}

	internal void OnNodeChanged(ProjectNode node)
	{
		// The path is taken now, while the host notification is posted to the background
		// dispatcher.
		var document = node.GetPath();
		_Dispatcher.Post(false, () => Host.NotifyChanged(document, default(NodePath)));
	}

	/// <summary>
	/// For example, "Build\\Run" becomes the integrated resources path followed by
	/// "/MenuTree/Build/Run"; a null or empty input gives null.
	/// </summary>
	public string GetMenuPath(string origUrl)
	{
		if (string.IsNullOrEmpty(origUrl))
			return null;
		return VisualGDBServices.GetIntegratedResourcesPath() + "/MenuTree/" + origUrl.Replace('\\', '/');
	}

	internal DocumentPath CreateItemPath(ModelItemLocation location)
	{
		return new DocumentPath(location.FullPath, null);
	}

	internal void SetBuildSession(BuildWindowController controller)
	{
		DisposeHelper.Dispose(ref _BackgroundTaskController);
		_BackgroundTaskController = controller;
	}

	public LanguageInfo GetLanguageInfo(IDocument document)
	{
		string fn = ((IOpenDocument)document).FullPath.FileName;
		// "Makefile", *.txt (so also CMakeLists.txt) and *.cmake files get the default language
		// info; every other file is treated as "cpp".
		if (fn == "Makefile" || fn.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) || fn.EndsWith(".cmake", StringComparison.OrdinalIgnoreCase))
			return default(LanguageInfo);
		return new LanguageInfo("cpp", 0);
	}

	public OwnerInfo GetDocumentSettings(DocumentPath file)
	{
		return _NodeIndex.FindOwnerInfo(file);
	}

	public QuickActionDescriptor CreateReconfigureCommand()
	{
		// Offered only for the generic implementation; the action calls ReconfigureProject(true).
		if (_ProjectSettings is VisualGDBProjectSettingsImpl set)
			return new QuickActionDescriptor("reload", "Clean and Reconfigure project", PostBuildLinkIcon.Reload, () => set.ReconfigureProject(true), ShortcutID.PrimaryQuickAction);
		return null;
	}

	public void RequestVirtualDocument(NodePath item)
	{
		// Only a connected host can open virtual documents; the item path is sent as relative so
		// PropertiesNodeFactory opens item properties.
		if (!(Host is ProjectHosts.ConnectedHost))
			throw new Exception("The project is not connected to the project host");

		HostEnvironment.services.OpenVirtualDocument(new VirtualDocumentRequest.ProjectBased(ProjectPath, VirtualDocumentRequest.ProjectBased.ProjectOrItemProperties) { SpecificProjectItem = item.GetRelativePath() });
	}

	public void Refresh()
	{
		(_ProjectSettings as IReloadableProjectImplementation)?.Reload(null, false);
	}

	public GdbSessionControllerBase CreateDebugSession(GDBHandlerCallbackSet callbacks, DebugSessionStartMode startMode)
	{
		// The session is bound to this project and the requested start mode.
		return new GdbDebugSession(this, startMode);
	}

	public DocumentPath[] FindDocuments(IPathRecognitionOptions options)
	{
		// The directory listing runs through HostEnvironment.Options.Invoke, and each matching
		// file becomes an item path through CreateItemPath.
		string path = options?.GetPath();
		if (string.IsNullOrEmpty(path))
			return null;
		string directory = SourceFileUtils.GetDirectory(path);
		string extension = SourceFileUtils.GetSourceFileExtension(path);
		// Returns only files in the same directory with the same source extension as the
		// recognized path. A null or empty path, or a project without a build service, yields null.
		return HostEnvironment.Options.Invoke(() => BuildService?.GetFilesInDirectory(directory))?.Where(x => SourceFileUtils.GetSourceFileExtension(x) == extension).ArraySelect(x => CreateItemPath(new ModelItemLocation(x)));
	}

	public ProjectItemDescriptor[] Items
	{
		get
		{
			// Without a BuildService the list stays empty, so an empty array is returned, not
			// null.
			var items = new List<ProjectItemDescriptor>();
			BuildService?.FillItems(items);
			return items.ToArray();
		}
	}

	public string Description => BuildService?.GetDescription();

	/// <summary>
	/// Null for implementations that are not ProjectConfiguration; then Items is empty, Description
	/// and FindDocuments return null, and AddItem does nothing.
	/// </summary>
	internal ProjectConfiguration BuildService => _ProjectSettings as ProjectConfiguration;

	public void AddItem(ProjectItemDescriptor item)
	{
		BuildService?.AddItem(item);
	}

	public IToolbarCommand[] ToolbarCommands
	{
		get { return _ToolbarCommands; }
		private set { _ToolbarCommands = value; }
	}

	public GdbSession CreateDebugLauncher(DebugSessionStartMode startMode, LiveWatchSession liveWatch)
	{
		// Throws InvalidOperationException unless the implementation is a ProjectConfiguration;
		// the launch options point at this project's settings file.
		var configuration = _ProjectSettings as ProjectConfiguration ?? throw new InvalidOperationException(string.Format("{0} does not support launching debug sessions", ProjectPath));
		return new GdbSession(new GDBSessionLaunchOptions { MainSettingsFile = new ProjectSettingsFileInfo(ProjectPath.FullPath), ProjectInfo = configuration.GetProjectInfo(), SpecialStartMode = startMode }, configuration.CreateDebugEngine(), liveWatch);
	}

	public PlatformStatus GetPlatformStatus()
	{
		return (_ProjectSettings as VisualGDBProjectSettingsImpl)?.GetPlatformStatus();
	}

	private void OnConfigFileChanged(string path)
	{
		// Forwards the change to the config-file tracker through the workspace dispatcher at
		// Normal priority instead of calling the tracker directly.
		HostEnvironment.Workspace.GetDispatcher().BeginInvoke(() => HostEnvironment.Workspace.GetConfigFileTracker().OnFileChanged(path, null), DispatchPriority.Normal);
	}

	private ProjectConfigurationItem CreateConfigurationItem(IBuildConfiguration configuration)
	{
		return new ProjectConfigurationItem(this, configuration);
	}

	private class LoadedSettings
	{
		public readonly VisualGDBProjectSettings2 Settings;
		public LoadedSettings(VisualGDBProjectSettings2 settings) { Settings = settings; }
	}

	/// <summary>
	/// Toolbar entry that calls RunProgramCpu(null) on the implementation that has peripheral
	/// access.
	/// </summary>
	private class FlashMemoryCommand : IToolbarCommand
	{
		private IProjectWithPeripheralAccess _Target;
		public FlashMemoryCommand(IProjectWithPeripheralAccess target) { _Target = target; }
		public string Label => "Program FLASH memory";

		public void Execute()
		{
			_Target.RunProgramCpu(null);
		}
	}

	/// <summary>
	/// GetOutput always returns null. Reset notifies the provider only if it is a
	/// CodeSenseProviderBase, and the configuration with the UserReloadedProject reason.
	/// </summary>
	private class ProviderAdapter : ICodeSenseProviderHost, IProjectCommands, IReloadableProject
	{
		private VisualGDBProject _Owner;
		public ProviderAdapter(VisualGDBProject owner) { _Owner = owner; }

		public ICodeSenseProvider Provider => (_Owner._ProjectSettings as ICodeSenseProviderOwner)?.ProvideCodeSenseProvider();
		public ProviderOutput GetOutput(bool inBackground = true) => null;

		public void Reset()
		{
			(Provider as CodeSenseProviderBase)?.NotifyReloaded();
			(_Owner._ProjectSettings as ProjectConfiguration)?.NotifyReloaded(ProjectConfiguration.ReloadReason.UserReloadedProject);
		}
	}

	private class PropertiesNodeFactory : IDocumentProvider, IGenericProjectItemService<VirtualDocumentRequest.ProjectBased>
	{
		private VisualGDBProject _Owner;
		public PropertiesNodeFactory(VisualGDBProject owner) { _Owner = owner; }

		/// <summary>
		/// Handles only the ProjectOrItemProperties kind: a non-empty SpecificProjectItem opens
		/// that item's properties editor, otherwise the project properties presenter opens; every
		/// other kind returns null.
		/// </summary>
		public IEmbeddedEditor CreateNode(VirtualDocumentRequest.ProjectBased request)
		{
			if (request.Kind == VirtualDocumentRequest.ProjectBased.ProjectOrItemProperties)
			{
				if (!request.SpecificProjectItem.IsNullOrEmpty())
					return new ItemPropertiesEditor(ProjectHelpers.CreateVirtualChildNode(_Owner.SystematicNode, "Properties"), _Owner, request.SpecificProjectItem, _Owner._Node);
				else
					return new ProjectPropertiesPresenter(ProjectHelpers.CreateVirtualChildNode(_Owner.SystematicNode, "VisualGDBSettings"), _Owner);
			}
			return null;
		}
	}

	/// <summary>
	/// Receives events from the implementation and the project manager and passes them on to the
	/// host or to the owner's events; property changes are ignored.
	/// </summary>
	private class ProjectEventSink : IProjectListener, IProjectManagerListener
	{
		VisualGDBProject _Owner;
		CanonicalDocumentPath[] _CanonicalFiles;

		public ProjectEventSink(VisualGDBProject owner) { _Owner = owner; }

		public CanonicalDocumentPath[] CanonicalFiles { get => _CanonicalFiles; private set => _CanonicalFiles = value; }

		public void OnPropertyChanged(PropertyChangeInfo change)
		{
		}

		public void OnRefreshed()
		{
			_Owner.Host.NotifyRefreshed();
		}

		public void OnReferencesChanged()
		{
			_Owner.ReferencesChanged?.Invoke();
		}

		public void OnReload()
		{
			// Rebuilds the root node from the current project tree, then notifies the host with
			// default paths for both arguments.
			_Owner._Node.SetNode(_Owner._ProjectSettings?.GetProjectTree());
			_Owner.Host.NotifyChanged(default(NodePath), default(NodePath));
		}

		public void SetDocuments(DocumentPath[] documents)
		{
			// A null array stays null; source sets are invalidated after every call, even when the
			// array is unchanged.
			CanonicalFiles = documents?.ArraySelect(x => CanonicalDocumentPath.Make(x));
			_Owner.HostEnvironment.Workspace.GetProjectManager().InvalidateSourceSets();
		}
	}

	/// <summary>
	/// Keeps the last compilation input and profile from CreateInput so that a later regeneration
	/// can be compared with them.
	/// </summary>
	private class CodeSenseUpdater : ICodeSenseProcessor<CodeSenseCompilationInput, ChangedSourceFileReasons>
	{
		private VisualGDBProject _Owner;
		private ICompilationInputSource _LastInput;
		private CodeSenseProfile _LastProfile;
		private RichICodeSenseProcessingListener<CodeSenseCompilationInput, ChangedSourceFileReasons> _Output;
		private ICodeSenseProvider _Provider;

		public RichICodeSenseProcessingListener<CodeSenseCompilationInput, ChangedSourceFileReasons> Output { get => _Output; set => _Output = value; }

		public CodeSenseUpdater(VisualGDBProject owner) { _Owner = owner; }

		/// <summary>
		/// A null provider is ignored, and a second non-null provider throws, so the provider can
		/// be set only once.
		/// </summary>
		public void SetProvider(ICodeSenseProvider provider)
		{
			if (provider == null)
				return;

			if (_Provider != null)
				throw new InvalidOperationException("CodeSenseProvider is already set");
			_Provider = provider;
			_Provider.AddRegenerationHandler(CodeSense_EngineReady);
			Output?.ReportStatus(null);
		}

		/// <summary>
		/// Example: old indexed files {a,b,c} and new files {a,b,d,e} give added {d,e} and removed
		/// {c}, 3 changes in all, which is within 10. The update is then incremental if the
		/// configuration, flags, settings and external source-set lists also match. Eleven or more
		/// changes, a forced reindex, or no earlier input or profile leads to a status reset
		/// instead.
		/// </summary>
		private void CodeSense_EngineReady(object sender, CodeSenseRegenerationEventArgs e)
		{
			var lastInput = _LastInput;
			if (lastInput != null)
			{
				var newProfile = e.CodeSenseProfile;
				if (newProfile != null)
				{
					var oldProfile = _LastProfile;
					if (oldProfile != null && !e.ForceFullReindex)
					{
						var oldFiles = ((CompilationInput)lastInput).GetSourceFiles().Where(x => x.IsIndexed).ArraySelect(x => x.Path);
						var newFiles = _Owner.HostEnvironment.Options.Invoke(GetCurrentlyIndexedFiles);
						var added = newFiles.Except(oldFiles).ToArray();
						var removed = oldFiles.Except(newFiles).ToArray();

						if (added.Length + removed.Length <= 10
							&& newProfile.ConfigurationAndPlatform == oldProfile.ConfigurationAndPlatform
							&& Equals(newProfile.DefaultCFLAGS, oldProfile.DefaultCFLAGS)
							&& Equals(newProfile.DefaultCXXFLAGS, oldProfile.DefaultCXXFLAGS)
							&& newProfile.Settings.Equals(oldProfile.Settings)
							&& (newProfile.ExternalSourceSetFiles ?? System.Array.Empty<string>()).SequenceEqual(oldProfile.ExternalSourceSetFiles ?? System.Array.Empty<string>()))
						{
							//Incrementally add/remove source files
							var changes = CodeSenseUtils.BuildReplacementReasons(Path.GetDirectoryName(_Owner.ProjectPath.FullPath), oldProfile, newProfile);
							// When nothing changed, nothing is reported, but the method still
							// returns without resetting the status.
							if (added.Length != 0 || removed.Length != 0 || changes.Count > 0)
								Output?.ReportFiles(new ChangedSourceFileReasons(added, removed, changes));
							return;
						}
					}
				}
			}

			Output?.ReportStatus(null);
			// Open documents are recolored only when reindexing finished or a dependency of the
			// configuration changed.
			if (e.EvaluationResult == EvaluationResult.ReindexingCompleted || e.ConfigurationHasDependencyChanged)
				_Owner.HostEnvironment.Options.BeginInvoke(RefreshColorsLabelingValue, DispatchPriority.Normal);
		}

		/// <summary>
		/// Returns null until SetProvider has run. The profile is read before the input, and both
		/// are stored for CodeSense_EngineReady.
		/// </summary>
		public CodeSenseCompilationInput CreateInput(CodeSenseRequest request)
		{
			if (_Provider == null)
				return null;
			var profile = _Provider.GetActiveCodeSenseProfile();
			var input = _Owner.HostEnvironment.Options.Invoke(() => _Provider.ProvideCompilationInput(true));
			_LastInput = input;
			_LastProfile = profile;
			return new CodeSenseCompilationInput(profile, (CompilationInput)input);
		}

		private DocumentPath[] GetCurrentlyIndexedFiles()
		{
			// Passing false here, unlike CreateInput's true, reads the current input without
			// replacing `_LastInput`.
			return ((CompilationInput)_Provider.ProvideCompilationInput(false)).GetSourceFiles().Where(x => x.IsIndexed).ArraySelect(x => x.Path);
		}

		void RefreshColorsLabelingValue()
		{
			// Only documents with an attached source context are refreshed.
			foreach (IDocument document in _Owner.HostEnvironment.Workspace.Documents.AllDocuments)
				((IOpenDocument)document).AttachedSourceContext?.Refresh(ReconstructSourceFileWrapping.RefreshColoredPreview);
		}
	}

	private class ProjectConfigurationItem : IProjectConfiguration
	{
		VisualGDBProject _Owner;
		public readonly IBuildConfiguration Item;
		public string Name => Item.GetName();
		public ProjectConfigurationItem(VisualGDBProject owner, IBuildConfiguration item) { _Owner = owner; Item = item; }

		public IBuildOperation CreateOperation(BuildActivityExecutionOptions options, IBuildLogger logger)
		{
			// Returns null when the implementation cannot build; a non-null result has already
			// started its session.
			return _Owner._ProjectSettings is IBuildActivityEngine engine ? new BuildOperation(this, options, logger, engine) : null;
		}

		public IBuildTask CreateBuildTask(IBuildLogger logger, EventWaitHandle cancelEvent)
		{
			// Null when the implementation cannot build or when the started session is not an
			// IBuildTask.
			return (_Owner._ProjectSettings as IBuildActivityEngine)?.StartSession(null, VirtualProjectBuildType.Build, cancelEvent, logger) as IBuildTask;
		}

		/// <summary>
		/// Lifecycle: the session starts in the constructor, TryExecute runs the build, and Dispose
		/// reports success (no captured exception) and then closes the session.
		/// </summary>
		class BuildOperation : IBuildOperation, IFixableErrorResolver, IDisposable
		{
			private readonly ProjectConfigurationItem _Configuration;
			private readonly IBuildLogger _Logger;
			private readonly IBuildActivityEngine _Engine;
			private readonly IMultiMessageBuildActivityLogger _Session;
			private Exception _Error;
			private readonly BuildActivityExecutionOptions _Request;
			public BuildActivityExecutionOptions Request => _Request;

			public BuildOperation(ProjectConfigurationItem configuration, BuildActivityExecutionOptions request, IBuildLogger logger, IBuildActivityEngine engine)
			{
				_Configuration = configuration;
				_Request = request;
				_Logger = logger;
				_Engine = engine;
				_Session = engine.StartSession(null, request.BuildType, Request.CancelEvent, _Logger);
			}

			public bool TryExecute(ITaskContext context)
			{
				var mutex = _Engine.GetMultiInstanceLock();
				// After a 500 ms timeout it waits again with no limit, so the build runs only
				// while the lock is held. With a null mutex no locking takes place, and the
				// finally block releases only a lock that was taken.
				if (mutex != null && !mutex.WaitOne(500))
					mutex.WaitOne();
				try
				{
					_Engine.BuildActivityItem(Request.BuildType, _Configuration.Item, _Session, Request.CancelEvent, Request.Context as NavigationRequestEventArgs);
				}
				catch (Exception ex)
				{
					// Stored so that Dispose reports the activity as failed.
					_Error = ex;
					return false;
				}
				finally
				{
					mutex?.ReleaseMutex();
				}
				return true;
			}

			public void Dispose()
			{
				// Also reports success when TryExecute never ran, because `_Error` is still null.
				_Session?.ReportBuildActivityStatus(Request.BuildType, _Error == null);
				_Session?.Dispose();
			}
		}
	}
}
