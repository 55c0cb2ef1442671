/*
 * Supplies the live-watch sources that are not single watched expressions: a base class that
 * tracks activation and publishes a node array, a source that lists the symbol store's top-level
 * variables, and a source that hosts node sources supplied by plugins. The owning LiveWatchSession
 * calls Attach to hand each source the debug session, and it sets Activation to switch a source on
 * or off. It calls Start from the variable updater's callback and Refresh from its poll timer.
 * Nodes are announced through NodesChanged only when the array reference changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MeldeTia;
using MeldeTia.Tasks;
using MeldeTia.Tools;
using VisualGDBExtensibility.LiveWatch;

abstract class LiveWatchSource : NotifyPropertyChangedImpl, ILiveWatchSource
{
    private readonly string m_Title;
    protected DebugSession session;
    protected readonly LiveWatchSession owner;
    WatchNode[] m_Nodes;
    LiveWatchActivation m_Activation;
    bool m_IsActive;

    protected abstract void OnActivated();
    protected abstract void OnDeactivated();

    protected readonly SourceCommands commands = new SourceCommands();

    public LiveWatchSource(string title, LiveWatchSession owner)
    {
        m_Title = title;
        this.owner = owner;
    }

    public virtual IRunningTask RunningTask => null;

    public virtual WatchNode[] Nodes
    {
        get => m_Nodes;
        protected set
        {
            // The comparison is by reference: assigning the same array raises nothing, while a new
            // array with identical contents still raises NodesChanged.
            if (m_Nodes == value) return;
            m_Nodes = value;
            NodesChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string SourceName => m_Title;

    public event EventHandler NodesChanged;

    public LiveWatchActivation Activation
    {
        get
        {
            return m_Activation;
        }
        set
        {
            // Only null/non-null transitions act; replacing one non-null activation with another
            // just stores it, without running hooks or touching the owner.
            bool wasActive = m_Activation != null;
            bool isActive = value != null;
            m_Activation = value;
            if (wasActive != isActive)
            {
                // IsActive is updated before the hooks run, so OnActivated code that checks
                // IsActive (the CurrentSource setter, MaybeForceReadGlobals) already sees the new
                // state.
                IsActive = isActive;
                if (isActive)
                    OnActivated();
                else
                    OnDeactivated();
                owner.UpdatePollingState(); //The variable might've been the last active one, so we might need to cancel the timer.
            }
        }
    }

    public bool IsActive
    {
        get
        {
            return m_IsActive;
        }
        set
        {
            m_IsActive = value;
        }
    }

    public virtual ICommandSet CommandSet => commands;

    internal virtual void Attach(DebugSession session, DebugTarget target, TargetSource source)
    {
        // Derived overrides call this first, so session is set before they query its symbol store.
        this.session = session;
    }

    public virtual void Start()
    {
    }

    public virtual void Refresh()
    {
    }

    /// <summary>
    /// Holds the status banner and the commands that are exposed through CommandSet; each setter
    /// raises PropertyChanged with its property name so bound views refresh.
    /// </summary>
    protected class SourceCommands : NotifyPropertyChangedImpl, ISourceCommandHost, ICommandSet
    {
        GlobalStatus m_GlobalStatus;
        SourceCommand[] m_GlobalCommands;

        public GlobalStatus GlobalStatus
        {
            get => m_GlobalStatus;
            set
            {
                m_GlobalStatus = value;
                OnPropertyChanged("GlobalStatus");
            }
        }

        public SourceCommand[] GlobalCommands
        {
            get => m_GlobalCommands;
            set
            {
                m_GlobalCommands = value;
                OnPropertyChanged("GlobalCommands");
            }
        }
    }
}

class GlobalsSource : LiveWatchSource
{
    /// <summary>
    /// m_IsUpdating marks that the first activation has run and is never cleared here;
    /// m_HasPendingUpdateRequest records a module-list change that arrived while the source was
    /// inactive.
    /// </summary>
    bool m_IsUpdating, m_HasPendingUpdateRequest;
    bool m_SomeWatchjobShown;
    readonly Dispatcher m_UIThread;
    Dictionary<DebugVariable, FileAnnotations> m_Annotations = new Dictionary<DebugVariable, FileAnnotations>();

    public GlobalsSource(LiveWatchSession owner, Dispatcher UIThread) : base("Globals", owner)
    {
        m_UIThread = UIThread;
    }

    public bool IsEnumerated { get; set; }

    protected override void OnActivated()
    {
        if (!m_IsUpdating)
        {
            // The module-list handler is registered only on this first activation, so repeated
            // activations do not add it twice.
            m_IsUpdating = true;
            var symbols = session?.GetSymbolStore();
            if (symbols != null)
                symbols.AddModuleListChangedHandler(OnModulesChanged);
            // When the symbol store is a GlobalsEngine, no nodes are built; a status message and a
            // command are shown instead.
            IsEnumerated = session?.GetSymbolStore() is GlobalsEngine;
            if (!IsEnumerated)
            {
                UpdateNodes();
            }
            else
            {
                commands.GlobalStatus = new GlobalStatus(StatusReportType.Info, "The global variables have not been enumerated yet", null);
                commands.GlobalCommands = new SourceCommand[] { new UserFriendlyCommand(null, "Load Global Symbols", UnloadGlobals) };
            }
        }
        else if (m_HasPendingUpdateRequest)
        {
            m_HasPendingUpdateRequest = false;
            UpdateNodes();
        }
        // Runs on every activation after the branch above, so a RequestEnumeration made while
        // inactive takes effect here.
        MaybeForceReadGlobals();
    }

    protected override void OnDeactivated()
    {
    }

    private void OnModulesChanged(object sender, EventArgs e)
    {
        // Module-list notifications are marshalled to the UI thread before Nodes is touched.
        m_UIThread.BeginInvoke(OnModuleFileListChanged, DispatchPriority.Normal);
    }

    /// <summary>
    /// Builds one view model per top-level variable, skipping non-DebugVariable entries of size
    /// zero and entries for which CreateLiveWatchNode returns null. For example, a DebugVariable a,
    /// a size-0 entry b and a 4-byte entry c yield nodes for a and c. Any exception is logged and
    /// leaves Nodes unchanged.
    /// </summary>
    void UpdateNodes()
    {
        try
        {
            var nodes = session?.GetSymbolStore().TopLevelVariables;
            var annotations = new FileAnnotations();
            var newNodes = new List<LiveWatchViewModel>();

            foreach (var node in nodes)
            {
                ILiveWatchNode newNode;
                if (node is DebugVariable)
                {
                    newNode = ExpressionEngineExtensions.CreateLiveWatchNode(node, session, default, 0);
                }
                else
                {
                    if (node.Size == 0)
                        continue;
                    newNode = ExpressionEngineExtensions.CreateLiveWatchNode(node, session, default, 0);
                }

                if (newNode != null)
                    newNodes.Add(new LiveWatchViewModel(owner, newNode, null, null, VariableFlags.None, node.Expression.AsEntered));
            }

            Nodes = newNodes.ToArray();

            DiagnosticLog.Instance.Log(string.Format("Updated Live Watch annotation sources: {0} files found", annotations.Count));
        }
        catch (Exception ex)
        {
            DiagnosticLog.Instance.LogException(ex, "failed to parse globals in the ELF file");
        }
    }

    internal void AddFileAnnotation(DebugVariable key, SourceAnnotation[] sources)
    {
        // Each call stores a fresh FileAnnotations, replacing any earlier entry for the same
        // variable.
        var annotations = new FileAnnotations();
        m_Annotations[key] = annotations;
    }

    public void UnloadGlobals()
    {
        (session.GetSymbolStore() as GlobalsEngine)?.LoadAll(null);
        IsEnumerated = false;
        commands.GlobalStatus = null;
        commands.GlobalCommands = null;
    }

    public void RequestEnumeration()
    {
        m_SomeWatchjobShown = true;
        MaybeForceReadGlobals();
    }

    private bool IsVisible
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// All four conditions must hold; IsVisible always returns true, so in practice the check
    /// depends on enumeration state, a prior RequestEnumeration and activity.
    /// </summary>
    void MaybeForceReadGlobals()
    {
        if (IsEnumerated && m_SomeWatchjobShown && IsActive && IsVisible)
            UnloadGlobals();
    }

    void OnModuleFileListChanged()
    {
        // While active the list is rebuilt at once; otherwise the flag defers the rebuild to the
        // next OnActivated.
        if (IsActive)
        {
            UpdateNodes();
            m_HasPendingUpdateRequest = false;
            return;
        }
        m_HasPendingUpdateRequest = true;
    }
}

/// <summary>
/// Keeps every node source found at Attach and shows the Variables of exactly one current source as
/// Nodes.
/// </summary>
class PluginSource : LiveWatchSource, IDisposable
{
    Dispatcher m_UIThread;
    PluginNodeSource m_CurrentSource;
    List<PluginNodeSource> m_Sources = new List<PluginNodeSource>();

    public PluginSource(LiveWatchSession owner, Dispatcher UIThread) : base("Globals", owner)
    {
        m_UIThread = UIThread;
    }

    PluginNodeSource CurrentSource
    {
        get => m_CurrentSource;
        set
        {
            // Switching deactivates the old source. The new one is activated and republished only
            // while this source is active; otherwise OnActivated does that later.
            if (m_CurrentSource == value)
                return;
            m_CurrentSource?.Deactivate();
            m_CurrentSource = value;
            if (IsActive)
            {
                m_CurrentSource?.Activate();
                UpdateNodes();
            }
        }
    }

    void UpdateNodes()
    {
        Nodes = CurrentSource?.Variables;
    }

    internal override void Attach(DebugSession debugSession, DebugTarget target, TargetSource source)
    {
        base.Attach(debugSession, target, source);
        // Both blocks use the same switch with a default of false, so without it no plugin source
        // is created and CurrentSource stays null.
        if (FeatureSwitches.IsEnabled(Feature.LiveWatchPlugins, false))
        {
            var plugin = target.GetLiveWatchPlugin();
            if (plugin != null)
                m_Sources.Add(new PluginNodeSource(this, plugin));
        }

        if (FeatureSwitches.IsEnabled(Feature.LiveWatchPlugins, false))
        {
            var cache = source.GetModuleCache();
            // The module cache is filled from the symbol store only when a name or checksum is
            // missing and the store is a ModuleSource.
            if (cache.FileName == null || !cache.Checksum.HasValue)
            {
                if (session.GetSymbolStore() is ModuleSource module)
                {
                    cache.FileName = module.FileName;
                    cache.Checksum = module.ComputeChecksum();
                }
            }

            if (cache.FileName != null && cache.Checksum.HasValue)
            {
                foreach (var plugin in LiveWatchPluginLoader.LoadPlugins(cache.FileName, cache.Checksum.Value))
                    m_Sources.Add(new PluginNodeSource(this, plugin));
            }
        }

        // The target's own plugin, if any, was added first, so it becomes current ahead of
        // file-loaded plugins.
        CurrentSource = m_Sources.FirstOrDefault();
    }

    protected override void OnActivated()
    {
        CurrentSource?.Activate();
        UpdateNodes();
    }

    protected override void OnDeactivated()
    {
        CurrentSource?.Deactivate();
    }

    public override void Start()
    {
        // Collects plugin results during the updater's callback; Refresh, run from the poll timer,
        // applies them.
        CurrentSource?.PollBackground();
    }

    public override void Refresh()
    {
        CurrentSource?.ApplyUpdates();
    }

    public void Dispose()
    {
        foreach (var source in m_Sources)
            source.Dispose();
    }

    /// <summary>
    /// Wraps one plugin. The node source is created lazily on first Activate, and results pass from
    /// PollBackground to ApplyUpdates through m_PendingResolvedNodes.
    /// </summary>
    class PluginNodeSource : IDisposable
    {
        readonly ILiveWatchPlugin m_Plugin;
        ILiveWatchNodeSource m_Updater;
        ILiveWatchNode[] m_PendingResolvedNodes, m_ResolvedNodes;
        PluginSource m_Owner;

        /// <summary>
        /// Returns a new array on each read, so every UpdateNodes call gives Nodes a new reference
        /// and raises NodesChanged.
        /// </summary>
        public LiveWatchViewModel[] Variables => m_WatchNodes.ToArray();
        readonly List<LiveWatchViewModel> m_WatchNodes = new List<LiveWatchViewModel>();

        public PluginNodeSource(PluginSource owner, ILiveWatchPlugin plugin)
        {
            m_Owner = owner;
            m_Plugin = plugin;
        }

        public override string ToString() => m_Plugin.Name;

        public void Activate()
        {
            // If creation throws, including for missing symbols, the error is logged and m_Updater
            // stays null, so the next Activate tries again and PollBackground stores null.
            if (m_Updater == null)
            {
                try
                {
                    if (m_Owner.session?.Symbols == null)
                        throw new Exception("Global symbols are not available for this session");
                    m_Updater = m_Plugin.CreateNodeSource(m_Owner.session);
                    m_Owner.session.Memory?.StartPrefetching();
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Instance.LogException(ex, "failed to activate the Live Watch plug-in " + m_Plugin.Name);
                }
            }

            // Only ILiveWatchNodeSource2 implementations are told about activity; plain node
            // sources keep running.
            if (m_Updater is ILiveWatchNodeSource2 nodeSource)
                nodeSource.IsActive = true;
        }

        public void Deactivate()
        {
            if (m_Updater is ILiveWatchNodeSource2 nodeSource)
                nodeSource.IsActive = false;
        }

        public void Dispose()
        {
            DisposeHelper.Dispose(ref m_Updater);
        }

        public void PollBackground()
        {
            // Overwrites any result not yet applied, so only the newest poll reaches ApplyUpdates.
            m_PendingResolvedNodes = m_Updater?.PerformPeriodicUpdatesFromBackgroundThread();
        }

        public void ApplyUpdates()
        {
            // The pending array is taken and cleared atomically, so each polled result is applied
            // at most once even while a poll is writing a new one.
            var newNodes = Interlocked.Exchange(ref m_PendingResolvedNodes, null);
            if (newNodes != null)
                if (m_ResolvedNodes == null || !ArrayExtensions.AreEqual(m_ResolvedNodes, newNodes, null))
                {
                    VariableUpdater.SyncNodes<LiveWatchViewModel, LiveWatchViewModel>(newNodes, m_WatchNodes, ConvertNode);
                    m_ResolvedNodes = newNodes;
                    // Only the current source republishes; a non-current one just keeps its list
                    // up to date.
                    if (this == m_Owner.CurrentSource)
                        m_Owner.UpdateNodes();
                }
        }

        private LiveWatchViewModel ConvertNode(ILiveWatchNode variable)
        {
            return new LiveWatchViewModel(m_Owner.owner, variable, null, null, VariableFlags.None, null);
        }
    }
}
