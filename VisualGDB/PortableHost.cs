/*
 * Wires the portable VisualGDB components into the IDE as a docked editor. The constructor takes
 * the host services and host object, builds the DebugHostBridge, reads settings and the merged
 * menu template, takes the C++ language service, makes itself HostHelpers.CurrentHost, registers
 * four tool window types with their factory methods and attaches the debug command target. It then
 * reacts to workspace and file activity events: closing the workspace disposes the command list,
 * and each file open replaces a DocumentLoadChecker that waits for all VisualGDB projects to get a
 * provider before running load-time checks once. IPortableProjectHost members mostly forward to
 * the bridge, services or host object, and several return fixed values.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using Dravidor.DockingFramework;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.ObjectSystem;
using Dravidor.ProjectSystem.VisualGDB;
using MeldeTia.Tools;

[AttachToRuntime(typeof(IPortableProjectHost))]
public class PortableHost : DockedEditorBase, IPortableProjectHost
{
    /// <summary>
    /// The one bridge instance returned both by ProjectCore and by GetHost.
    /// </summary>
    internal readonly DebugHostBridge hostBridge;
    internal readonly HostServices services;
    readonly VisualGDB.VisualGDBSettings _Settings;
    public readonly MergedMenuTemplate MergedMenus;
    private readonly CreateEmptyCommandList _DiscreteCommands;
    internal readonly CppLanguageService cppDriver;
    private PortableHostObject _HostObject;
    private SettingsStore _SettingsStore;
    private CacheStore _CacheStore;
    private readonly IResourceLocator _ResourceLocator;
    private bool _XsctAttached;

    readonly ISystematicNode _ToolWindowsNode;

    public PortableHost(VisualGDBProjectCore host) : base(host.GetUIContext().CreateChildContext("VisualGDBPortableHost", null))
    {
        // Routes notifications to this editor's reporter through NotificationSink, which splits
        // them into exception reports and info messages.
        NotificationRouter.Register(new NotificationSink(AutomaticCommandRouting.CreateReporter<ReporterKind>(this, ReporterKind.Notifications)));
        services = (HostServices)host.Host.GetServiceProvider().GetService<IHostServices>();
        _HostObject = (PortableHostObject)host.Host.GetHostObject();

        // The VisualGDB folder under the installation folder is created only when a JIT debug mode
        // is active.
        if (ExtensionDebuggingHelper.CurrentMode != JITDebugMode.None)
            HostHelpers.CreateDirectoryNoThrow(Path.Combine(Workspace.GetInstallationFolder(), "VisualGDB"));
        HostHelpers.CreateMultipleReferences(_HostObject, services.Workspace.GetOutputWindow(), services.Workspace.GetDebuggerProcess());
        hostBridge = new DebugHostBridge(this);
        _Settings = host.Host.GetSettings().Get<Dravidor.ProjectSystem.VisualGDB.ManagedVisualGDBSettings>().Value;

        // A failure to load the menu tree is swallowed and leaves MergedMenus null, so code
        // reading it has to allow for that.
        try
        {
            MergedMenus = MergedMenuTemplate.FromTextFile(HostHelpers.GetInstallationRelativeFilePath("Rules/Layout/MergedMenus.tree"), false);
        }
        catch
        {
        }

        _DiscreteCommands = new CreateEmptyCommandList(false, true, true);

        Workspace.SubscribeStateChanged(HandleWorkspaceStateChanged);
        // Construction fails with an exception if the "cpp" driver is missing or not a
        // CppLanguageService.
        var dv = host.Host.GetLanguageDriver("cpp");
        if (!(dv is CppLanguageService driver))
            throw new Exception("Failed to obtain the CppLanguageDriver");
        cppDriver = driver;
        // The previous current host is disposed before this instance takes its place.
        HostHelpers.CurrentHost.AsDisposable().Dispose();
        HostHelpers.CurrentHost = this;
        // Parent node under which each tool window factory creates its lazy child node.
        _ToolWindowsNode = SystematicNode.AddChildNode("ToolWindows", null);

        // GDBSession and PeripheralRegisters share the left half of the bottom dock,
        // CombinedOutput and XSCTSession the right half; the manager calls the given factory when
        // a window of that type is opened.
        services.ToolWindowManager.RegisterRegularPointToolWindowType<PortableVisualGDBDebugToolWindowType>(PortableVisualGDBDebugToolWindowType.GDBSession, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom).SubDock(Dock.Left, 0.5), CreateGDBDebugRemoteSessionToolWindow);
        services.ToolWindowManager.RegisterRegularPointToolWindowType<PortableVisualGDBDebugToolWindowType>(PortableVisualGDBDebugToolWindowType.PeripheralRegisters, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom).SubDock(Dock.Left, 0.5), CreatePeripheralRegisterMenu);
        services.ToolWindowManager.RegisterRegularPointToolWindowType<PortableVisualGDBToolWindowType>(PortableVisualGDBToolWindowType.CombinedOutput, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom).SubDock(Dock.Right, 0.5), CreateCombinedOutputTabWindow);
        services.ToolWindowManager.RegisterRegularPointToolWindowType<PortableVisualGDBToolWindowType>(PortableVisualGDBToolWindowType.XSCTSession, DockableObjectLocation.DockedAtMainWindow(Dock.Bottom).SubDock(Dock.Right, 0.5), CreateXSCTSessionToolWindow);

        // Attaches the command target so the debug window commands, including the
        // CanShowToolWindow check, reach this host.
        AutomaticCommandRouting.AttachTargets(services.ToolWindowManager.SystematicNode, new DebugCommandTargetImpl(services.ToolWindowManager, this), CommandRoutingFlags.None);

        services.Workspace.Documents.AddFileActivityLevelHandler(HandleFileActivityLevelChanged);
    }

    DocumentLoadChecker _OpenProjectChangeWatcher;
    /// <summary>
    /// On every file open the old checker is disposed and a new one is built over all VisualGDB
    /// projects then in the workspace, only if there is at least one; a file close disposes it with
    /// no replacement.
    /// </summary>
    private void HandleFileActivityLevelChanged(DocumentTracker sender, FileActivityLevelEventArgs e)
    {
        if (e is FileActivityLevelEventArgs.FileOpened)
        {
            DisposeHelper.Dispose(ref _OpenProjectChangeWatcher);
            var progressSources = services.Workspace.Documents.GetAllDocuments().OfType<VisualGDBProject>().ToArray();
            if (progressSources.Length > 0)
                _OpenProjectChangeWatcher = new DocumentLoadChecker(progressSources);
        }
        else if (e is FileActivityLevelEventArgs.FileClosed)
        {
            DisposeHelper.Dispose(ref _OpenProjectChangeWatcher);
        }
    }

    private void HandleWorkspaceStateChanged(ProjectWorkspace sender, WorkspaceStateEventArgs e)
    {
        // Closing the workspace disposes Notifier, which is the same object as _DiscreteCommands.
        if (e is WorkspaceStateEventArgs.Closing)
            Notifier.Dispose();
    }

    internal SettingsStore GetSettingsStore()
    {
        // Created on first call with default options and reused afterwards.
        return _SettingsStore ?? (_SettingsStore = new SettingsStore(default(SettingsStore.StoreOptions)));
    }

    internal CacheStore GetCacheStore()
    {
        return _CacheStore ?? (_CacheStore = new CacheStore(default(CacheStore.CacheOptions)));
    }

    /// <summary>
    /// Waits until all projects have finished loading and then runs the load-time checks on them
    /// </summary>
    private class DocumentLoadChecker : IDisposable
    {
        private readonly VisualGDBProject[] _AllSources;

        /// <summary>
        /// _RunningChecks is set before checking starts and not reset here, so one checker runs the
        /// checks at most once.
        /// </summary>
        private bool _IsDisposed, _RunningChecks;

        /// <summary>
        /// Subscribes only to projects still lacking a provider, then tries at once, so if all
        /// projects already have one the checks run inside the constructor.
        /// </summary>
        public DocumentLoadChecker(VisualGDBProject[] sources)
        {
            _AllSources = sources;
            foreach (var source in _AllSources)
                if (!source.HasProvider)
                    source.ConfigurationChanged += HandleProjectFinished;
            RunLoadChecks();
        }

        /// <summary>
        /// Unsubscribes the raising project and retries; the retry returns early while any project
        /// still lacks a provider.
        /// </summary>
        private void HandleProjectFinished(object sender, EventArgs e)
        {
            if (sender is VisualGDBProject source)
                source.ConfigurationChanged -= HandleProjectFinished;
            RunLoadChecks();
        }

        /// <summary>
        /// With three projects of which two have a provider, this returns early; once the third
        /// raises ConfigurationChanged and has one, the checks run.
        /// </summary>
        public void RunLoadChecks()
        {
            if (_RunningChecks || _IsDisposed)
                return;

            foreach (var source in _AllSources)
                if (!source.HasProvider)
                    return;
            _RunningChecks = true;
            ProjectStepCollection submitter = null;
            // One ProjectStepCollection is shared by all projects with a BuildService and is only
            // created if at least one has it; an exception from one project's checks is reported
            // as a warning and the remaining projects are still checked.
            foreach (var source in _AllSources)
            {
                var progress = source.BuildService;
                if (progress != null)
                {
                    if (submitter == null)
                        submitter = new ProjectStepCollection();
                    using (var checker = new BuildStepChecker.LoadTimeChecker(progress, submitter))
                    {
                        try
                        {
                            checker.RunChecks();
                        }
                        catch (Exception ex)
                        {
                            GenericIDEException.WarnOnly.ProcessException(ex, "load-time project checks failed");
                        }
                    }
                }
            }
            try
            {
                // Runs once after every project has been checked; an exception here goes to the
                // exception list instead of propagating.
                submitter?.RunCheckFinished();
            }
            catch (Exception ex)
            {
                HostHelpers.GetExceptionList().HandleExceptionSafeAsync(ex);
            }
        }

        /// <summary>
        /// A second call returns early; after disposal RunLoadChecks does nothing and the event
        /// handlers are removed from every project.
        /// </summary>
        public void Dispose()
        {
            if (_IsDisposed)
                return;
            _IsDisposed = true;
            foreach (var source in _AllSources)
                source.ConfigurationChanged -= HandleProjectFinished;
        }
    }

    public int Priority => 999;

    public bool IsReadOnly => false;

    public Dispatcher Options => Workspace.GetUIContext().GetDispatcher();

    /// <summary>
    /// Checked through the dispatcher on every read.
    /// </summary>
    public bool HasLicense => Workspace.GetUIContext().GetDispatcher().CheckLicense();

    public CreateEmptyCommandList Notifier => _DiscreteCommands;

    IPortableProjectCore IPortableProjectHost.ProjectCore => hostBridge;

    internal ProjectWorkspace Workspace => services.Workspace;

    public VisualGDB.VisualGDBSettings Settings => _Settings;

    public IRuleSet Rules
    {
        get { return null; }
    }

    public IHostUi Ui
    {
        get { return null; }
    }

    public bool IsRemote => false;

    public IResourceLocator ResourceLocator => _ResourceLocator;

    /// <summary>
    /// Set by the bridge's AttachSessionAsync and read by CanShowToolWindow to decide whether the
    /// XSCT Session window is listed.
    /// </summary>
    internal bool XsctAttached
    {
        get { return _XsctAttached; }
        set { _XsctAttached = value; }
    }

    /// <summary>
    /// Command target under the Debug Windows menu that opens VisualGDB tool windows through the
    /// manager.
    /// </summary>
    [DebugCommandTarget("ToolWindows.VisualGDB.Debug", MenuPath = "_Debug/_Windows")]
    public class DebugCommandTargetImpl : ISystematicCommandTargetWithNewCommands, ISystematicCommandTarget
    {
        readonly ToolWindowManager _Manager;
        readonly PortableHost _Host;

        public DebugCommandTargetImpl(ToolWindowManager manager, PortableHost host)
        {
            _Manager = manager;
            _Host = host;
        }

        public void ShowDebugToolWindow(IDocumentContext context, PortableVisualGDBDebugToolWindowType windowType)
        {
            _Manager.RunOpeningHandler<PortableVisualGDBDebugToolWindowType, object>(windowType, OpeningReason.UserActivation, null);
        }

        [VisibleCommand(null, CommandStatusPropertyName = nameof(CanShowToolWindow))]
        public void ShowToolWindow(IDocumentContext context, PortableVisualGDBToolWindowType windowType)
        {
            _Manager.RunOpeningHandler<PortableVisualGDBToolWindowType, object>(windowType, OpeningReason.UserActivation, null);
        }
            
        public VisualCommandStatus CanShowToolWindow(PortableVisualGDBToolWindowType windowType)
        {
            // The XSCT Session window stays hidden until an XSCT session has been attached; every
            // other window type is enabled.
            if (windowType == PortableVisualGDBToolWindowType.XSCTSession && !_Host.XsctAttached)
                return VisualCommandStatus.HiddenUnconditionally;
            return VisualCommandStatus.Enabled;
        }
    }

    private class NotificationSink : INotificationSink
    {
        private IReporter _Reporter;

        public NotificationSink(IReporter reporter)
        {
            _Reporter = reporter;
        }

        public void OnNotify(Notification notification)
        {
            // Notifications carrying an exception are reported as exceptions with their message;
            // all others become info messages.
            if (notification.Exception != null)
                _Reporter.ReportException(notification.Exception, notification.Message, ExceptionReportFlags.None);
            else
                _Reporter.ReportMessage(notification.Message, MessageKind.Info);
        }
    }

    public IRemoteView CreateRemoteView(IRerunActionDescriptor descriptor)
    {
        throw new NotSupportedException();
    }

    public void OnStateChanged(HostState state, string message, bool isError)
    {
    }

    public void ShowErrorMessage(string message)
    {
        // Posted through BeginInvoke, so this returns before the message box appears.
        _HostObject.BeginInvoke(() => _HostObject.MessageBoxProvider.ShowMessageBox(message, CommonMessageBoxImageType.Error));
    }

    public IPortableProjectCore GetHost()
    {
        return hostBridge;
    }

    public T1 ExecuteTask<T1>(BlockingAction<T1> action, string inProgressText, DebuggerAccessRequestFlags flags, params string[] tags)
    {
        // Runs the blocking action through BlockingActionRunner with the host object and the
        // caller's text, flags and tags, returning its result.
        return BlockingActionRunner.Run<T1>(_HostObject, action, inProgressText, flags, tags);
    }

    public string GetHostVersion()
    {
        return HostHelpers.GetVersionString();
    }

    /// <summary>
    /// A new model is built on each opening and bound to the bridge, so the bridge's Progress
    /// tracks the most recently created session window.
    /// </summary>
    private IToolWindowContent CreateGDBDebugRemoteSessionToolWindow(ToolWindowContext context)
    {
        var ctrl = new VisualGDB.GUI.Portable.Debugging.GDBSessionToolControl.ModelImpl(_ToolWindowsNode.CreateChildLazy("GDBSession", null), services, services.DebugSessionProvider);
        hostBridge.BindProgressModel(ctrl);
        return ctrl;
    }

    private IToolWindowContent CreatePeripheralRegisterMenu(ToolWindowContext context)
    {
        return new VisualGDB.GUI.Portable.Embedded.PeripheralRegisters.HardwareRegistersToolControl.ControllerImpl(_ToolWindowsNode.CreateChildLazy("PeripheralRegisters", null), services);
    }

    private IToolWindowContent CreateCombinedOutputTabWindow(ToolWindowContext context)
    {
        return new VisualGDB.GUI.Portable.ToolWindows.CombinedOutputToolControl.ControllerImpl(_ToolWindowsNode.CreateChildLazy("CombinedOutput", null), services.Workspace.DebugEnvironment);
    }

    private IToolWindowContent CreateXSCTSessionToolWindow(ToolWindowContext context)
    {
        // Its child node is named "XSCT Session" with a space, unlike the other node names.
        return new VisualGDB.GUI.Portable.ToolWindows.XSCTSessionToolControl.ControllerImpl(_ToolWindowsNode.CreateChildLazy("XSCT Session", null));
    }
}
