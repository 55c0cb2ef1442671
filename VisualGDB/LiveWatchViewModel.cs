/*
 * Wraps one live watch node as a tree item that a watch window can show, edit, filter and expand.
 * A background pass (PerformPeriodicUpdatesFromBackgroundThread) asks the node for its state. It
 * then either hands the value to attached watchers or parks it in _PendingState, and asks the
 * session to schedule a GUI update. The GUI pass (PerformPeriodicUpdatesFromGUIThread) takes
 * whatever was parked, rebuilds the displayed value and child view models, and raises Changed
 * events. Visibility requested by the view (RequestedFields) drives subscription and the node's
 * suspend state. Value formats are exposed as string keys with a "v1:" or "v2:" prefix.
 */
using MeldeTia;
using MeldeTia.Tools;
using ZalmeZa.Debugging;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Suggestions;
using ZalmeZa.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VisualGDBExtensibility.LiveWatch;

class LiveWatchViewModel : WatchNode, IPeriodicallyUpdatedItem, IEditableValue, IDefinitionSource, IFormattedWatchValue, SourceAnnotation, IDisposable, IFilterableWatchNode, IHighlightableNode, ISuspendableNode, IWatchedValueProvider
{
    /// <summary>
    /// The wrapped node; disposed exactly once from Shutdown.
    /// </summary>
    private readonly ILiveWatchNode _Node;
    /// <summary>
    /// Tree depth, derived from the parent in the constructor.
    /// </summary>
    private readonly int _Level;
    private readonly SourceAnnotationTracker _AnnotationTracker;
    private readonly VariableFlags _Flags;
    private readonly string _FullName;
    /// <summary>
    /// Session that dispatches background work and schedules GUI updates for this item.
    /// </summary>
    private LiveWatchSession _Session;
    private readonly LiveWatchCapabilities _Capabilities;
    /// <summary>
    /// Counts background passes since the last GUI tick; only the first increment schedules an
    /// update, and the GUI pass resets it to zero.
    /// </summary>
    private int _NumberOfRecentChildren;
    private TreeItemDisplayFlags _DisplayFlags;
    /// <summary>
    /// Backing store for Value, replaced with a new object on every displayed change.
    /// </summary>
    private TreeItemValueBase _StoredValue;
    private bool _IsSubscribed;
    private TreeItemRequestedFields _RequestedFieldsFlags;
    /// <summary>
    /// State produced on the background thread and taken (and cleared) by the GUI thread through
    /// Interlocked.Exchange.
    /// </summary>
    LiveWatchNodeState _PendingState;
    /// <summary>
    /// Children fetched on the first background pass that requested them, waiting for the GUI
    /// thread to turn them into view models.
    /// </summary>
    ILiveWatchNode[] _NodesAwaitingNewChildren;
    LiveWatchNodeVisibility _CurrentVisibility;
    bool _ShouldRefreshChildren;
    string _StringValue;
    LiveWatchNodeIcon _CurrentIconType;
    DateTime _LastValueChangeTime;
    bool _HasRecentValueChange;
    private readonly WatchValueKind _ValueKind;
    private bool _IsHighlighted;
    private readonly bool _CanChangeValueForced;
    /// <summary>
    /// Set after the first children load so the background pass fetches children only once per view
    /// model.
    /// </summary>
    bool _PreviouslyLoadedChildren;
    /// <summary>
    /// Number of displayed value changes; the first applied state makes it 1, and recent-change
    /// marking needs more than 1.
    /// </summary>
    private int _TimesUpdated;
    /// <summary>
    /// Child node array used last time, compared by contents to decide whether the child view
    /// models can be reused.
    /// </summary>
    ILiveWatchNode[] _RelevantChildren;
    readonly ChildrenSource _Children;
    /// <summary>
    /// 0 until Shutdown runs, then 1; guards the single disposal of _Node.
    /// </summary>
    private int _ShutdownStarted;
    private bool _IsSuspended;
    /// <summary>
    /// Copy-on-write array of watchers, or null when none are attached.
    /// </summary>
    private IValueWatcher[] _Watchers;
    /// <summary>
    /// Child view models currently exposed through Children.
    /// </summary>
    private readonly List<LiveWatchViewModel> _ExposedLiveItems = new List<LiveWatchViewModel>();

    /// <summary>
    /// Depth, display flags and value kind are fixed here from the node's capabilities and
    /// location. The initial Value is a progress message while the session has no engine state yet,
    /// otherwise an empty placeholder.
    /// </summary>
    public LiveWatchViewModel(LiveWatchSession session, ILiveWatchNode node, LiveWatchViewModel parent, SourceAnnotationTracker annotationTracker, VariableFlags flags = default, string fullName = null)
    {
        _Session = session;
        _Children = new ChildrenSource(this);
        _Node = node;
        _Capabilities = node.Capabilities;

        // Root items get depth 0, their children 1, grandchildren 2, and so on.
        _Level = parent != null ? parent._Level + 1 : 0;
        _AnnotationTracker = annotationTracker;
        _Flags = flags;
        _FullName = fullName;
        // These flags are computed once and reused for every value built later, so capability
        // changes on the node after construction are not reflected.
        if (HasCapability(LiveWatchCapabilities.HasChildren))
            _DisplayFlags |= TreeItemDisplayFlags.HasSubItems;
        if (HasCapability(LiveWatchCapabilities.NeedsValueManipulation))
            _DisplayFlags |= TreeItemDisplayFlags.IsEditable;
        if (_Node.Location.File != null)
            _DisplayFlags |= TreeItemDisplayFlags.CanNavigate;

        if (!session.HasEngineState)
            Value = new TreeItemValue("starting live memory engine...", _DisplayFlags | TreeItemDisplayFlags.StatusMessage, StatusReportType.Progress, null);
        else
            Value = new TreeItemValue("", _DisplayFlags | TreeItemDisplayFlags.IsEditIntercepted, StatusReportType.Progress, null);

        _CanChangeValueForced = HasCapability(LiveWatchCapabilities.CanChangeValueForced);
        // Expression nodes are excluded even though they are scalar, so they keep the default
        // value kind.
        if (_Node is IScalarLiveWatchNode scalar && !(scalar is ExpressionLiveNode))
            _ValueKind = WatchValueKind.Scalar;
    }

    public string Name => _Node.Name;
    public string Type => _Node.RawType;

    public TreeItemValueBase Value
    {
        get { return _StoredValue; }
        private set { _StoredValue = value; }
    }

    public bool IsSubscribed
    {
        get { return _IsSubscribed; }
        private set
        {
            // The session is notified only on an actual transition, not on repeated assignments of
            // the same value.
            if (_IsSubscribed == value)
                return;
            _IsSubscribed = value;
            _Session.SetVariableWatched(this);
        }
    }

    public TreeItemRequestedFields RequestedFields
    {
        get { return _RequestedFieldsFlags; }
        // Translates the view's request bits into visibility, children refresh and subscription,
        // then pushes the combined suspend state to the node. Assigning the current value does
        // nothing at all.
        set
        {
            if (value == _RequestedFieldsFlags)
                return;
            _RequestedFieldsFlags = value;
            // ItemVisible takes precedence over ItemOffscreen when both bits are set.
            if ((value & TreeItemRequestedFields.ItemVisible) != 0)
                _CurrentVisibility = LiveWatchNodeVisibility.Visible;
            else if ((value & TreeItemRequestedFields.ItemOffscreen) != 0)
                _CurrentVisibility = LiveWatchNodeVisibility.Offscreen;
            else
                _CurrentVisibility = LiveWatchNodeVisibility.Invisible;
            _ShouldRefreshChildren = (value & TreeItemRequestedFields.ChildrenRequested) != 0;
            // Offscreen items stay subscribed; only fully invisible items unsubscribe.
            IsSubscribed = _CurrentVisibility != LiveWatchNodeVisibility.Invisible;
            _Node.SetSuspendState(new LiveWatchNodeSuspendState(_CurrentVisibility, _IsSuspended, false, _ShouldRefreshChildren));
        }
    }

    public event EventHandler<TreeItemRepresentationUpdatedEventArgs> Changed;

    public AsyncOperation<T> BeginLoadingDetail<T>(DetailedContentDescriptor<T> descriptor)
    {
        return null;
    }

    public AsyncOperation<DebuggerSourceLocation> BeginLocatingDefinition()
    {
        string file = _Node?.Location.File;
        if (file != null)
            return new CompletedAsyncOperation<DebuggerSourceLocation>(new DebuggerSourceLocation(new DocumentPath(file), _Node.Location.ZeroBasedLine + 1));
        return null;
    }

    public string FullName => _FullName;

    public void RequestValueChange(string str, Action<Exception> onError = null)
    {
        // The node's setter runs as a background task; a failure is logged with this item's name.
        _Session.dispatcher.RunBackgroundTaskWithInvokedCompleter(arg => { _Node.SetValueAsString(str); return true; }, _ => { }, ex => DiagnosticLog.Instance.LogException(ex, "failed to set the value of " + Name));
    }

    /// <summary>
    /// Clearing RequestedFields first drops visibility, subscription and children refresh through
    /// its setter, and the explicit IsSubscribed assignment covers the case where the fields were
    /// already zero. Interlocked.Exchange makes disposal happen once even if Shutdown and Dispose
    /// both run, or run concurrently.
    /// </summary>
    public void Shutdown()
    {
        RequestedFields = 0;
        IsSubscribed = false;
        if (Interlocked.Exchange(ref _ShutdownStarted, 1) == 0)
            _Node.Dispose();
    }

    public IWatchChildren Children => _Children;

    private bool HasCapability(LiveWatchCapabilities p)
    {
        return (_Capabilities & p) != 0;
    }

    public void PerformPeriodicUpdatesFromBackgroundThread(bool forceRefresh = false)
    {
        // Filtered children are requested only when the item is visible or offscreen, can have
        // children and the view asked for them; otherwise the node's child set is left unchanged.
        var getOnlyVisibleChildren = _CurrentVisibility != LiveWatchNodeVisibility.Invisible && HasCapability(LiveWatchCapabilities.HasChildren) && _ShouldRefreshChildren;
        var context = new LiveWatchUpdateContext(getOnlyVisibleChildren ? LiveWatchUpdateMode.RequestFilteredChildren : LiveWatchUpdateMode.DoNotChange, forceRefresh);
        try
        {
            var newState = Node.UpdateState(context);
            // On the first pass that wants children, the state's new children are used if present,
            // otherwise the node is asked directly with the first-update reason.
            if (_ShouldRefreshChildren && !_PreviouslyLoadedChildren)
            {
                _NodesAwaitingNewChildren = newState.NewChildren ?? Node.GetChildren(LiveWatchChildrenRequestReason.FirstUpdateChildrenRequest);
                _PreviouslyLoadedChildren = true;
            }

            bool assignedToWatchers = false;
            // The pattern match both null-checks and copies the array reference, so a concurrent
            // AddWatcher or removal does not affect this loop.
            if (_Watchers is IValueWatcher[] watchers)
            {
                if (newState is DebuggerValueLiveWatchState valueState)
                {
                    var value = SelectedValueFormatter?.ResolveValue(valueState.RawValue);
                    if (value != null)
                        foreach (var item in watchers)
                            assignedToWatchers |= item.AssignValue(this, new DebuggerValueRef(value, null));
                }
            }

            // When any watcher accepted the value, nothing is parked for the GUI, but an update is
            // still scheduled below so pending children are processed.
            if (!assignedToWatchers)
                _PendingState = newState;

            // Only the first pass after a GUI tick schedules an update; later passes just
            // overwrite _PendingState. The GUI tick clears the counter.
            if (Interlocked.Increment(ref _NumberOfRecentChildren) == 1)
                _Session.ScheduleVariableUpdate(this);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Instance.LogException(ex, "failed to update Live Watch node (" + Name + ")");
            // A failed update is shown as an error icon with the exception message instead of
            // propagating.
            _PendingState = new LiveWatchNodeState() { Icon = LiveWatchNodeIcon.Error, Value = ex.Message };
        }
    }

    public ILiveWatchNode Node => _Node;

    public int Depth => _Level;

    public string DisplayName => Name;

    /// <summary>
    /// Returns false without touching children when the node has no children capability.
    /// </summary>
    public bool TryRefreshChildren()
    {
        if (!HasCapability(LiveWatchCapabilities.HasChildren))
            return false;
        RequestChildren(LiveWatchChildrenRequestReason.UserInitiatedExpansion);
        return true;
    }

    public bool IsExpandable => true;

    public string StringValue => _StringValue;

    /// <summary>
    /// Resetting the counter first lets the next background pass schedule a new update. Each
    /// Exchange with null takes ownership, so every batch of children and every state is applied
    /// only once.
    /// </summary>
    public void PerformPeriodicUpdatesFromGUIThread()
    {
        Interlocked.Exchange(ref _NumberOfRecentChildren, 0);
        var nodesAwaitingChildren = System.Threading.Interlocked.Exchange(ref _NodesAwaitingNewChildren, null);
        if (nodesAwaitingChildren != null)
            RequestChildren(LiveWatchChildrenRequestReason.UserInitiatedExpansion, nodesAwaitingChildren);

        var state = System.Threading.Interlocked.Exchange(ref _PendingState, null);
        if (state != null)
        {
            // The first state is always applied, even if its text and icon match the defaults, so
            // the placeholder value gets replaced.
            if (_StringValue != state.Value || state.Icon != _CurrentIconType || _TimesUpdated == 0)
            {
                ++_TimesUpdated;
                _StringValue = state.Value;
                _CurrentIconType = state.Icon;
                _LastValueChangeTime = DateTime.Now;

                // With a raw debugger value and a resolvable selected formatter, a rich debugger
                // value is shown. Otherwise the plain text of the state is used.
                if (state is DebuggerValueLiveWatchState valueState && valueState.RawValue != null)
                {
                    var value = SelectedValueFormatter?.ResolveValue(valueState.RawValue);
                    if (value != null)
                        Value = new DebuggerValueTreeItemValue(value, _DisplayFlags, ConvertIcon(state.Icon), new TreeItemValueDecoration[] { new DebuggerValueDecoration() });
                    else
                        Value = new TreeItemValue(state.Value, _DisplayFlags, ConvertIcon(state.Icon), null);
                }
                else
                    Value = new TreeItemValue(state.Value, _DisplayFlags, ConvertIcon(state.Icon), null);
                Changed?.Invoke(this, new TreeItemRepresentationUpdatedEventArgs(TreeItemRepresentationUpdatedEventArgs.ChangeKind.DisplayedValueChanged, null));
            }

            if (state.NewChildren != null)
                RequestChildren(LiveWatchChildrenRequestReason.UserInitiatedExpansion, state.NewChildren);
            // Highlight is recomputed only when a state arrives; derived nodes are always
            // highlighted.
            IsHighlighted = (state.Flags & LiveWatchNodeStateFlags.Highlighted) != 0 || Node is DerivedLiveNode;
        }

        // Runs on every GUI tick, even without a new state, so the recent-change marker turns off
        // once the timeout passes.
        IsRecentlyChanged = IsRecentValueChange();
    }

    /// <summary>
    /// Example: with a 500 ms timeout, a change 200 ms ago and 2 updates, returns true. With a
    /// timeout of 0 or only the first update applied, it returns false.
    /// </summary>
    private bool IsRecentValueChange()
    {
        var timeout = SettingsManager.Instance.GetSettings().Embedded.LiveVariables.RecentlyChangedTimeout;
        return timeout > 0 && (DateTime.Now - _LastValueChangeTime).TotalMilliseconds < timeout && _TimesUpdated > 1;
    }

    /// <summary>
    /// Raises RecentlyChangedStateChanged only when the flag actually flips.
    /// </summary>
    public bool IsRecentlyChanged { get => _HasRecentValueChange; set
        {
            if (value == _HasRecentValueChange)
                return;
            _HasRecentValueChange = value;
            Changed?.Invoke(this, new TreeItemRepresentationUpdatedEventArgs(TreeItemRepresentationUpdatedEventArgs.ChangeKind.RecentlyChangedStateChanged, null));
        }
    }

    public WatchValueKind ValueKind => _ValueKind;

    public bool IsHighlighted
    {
        get => _IsHighlighted;
        set
        {
            if (value == _IsHighlighted)
                return;
            _IsHighlighted = value;
            Changed?.Invoke(this, new TreeItemRepresentationUpdatedEventArgs(TreeItemRepresentationUpdatedEventArgs.ChangeKind.HighlightChanged, null));
        }
    }

    public bool IsWritable => _CanChangeValueForced;

    /// <summary>
    /// Keeps visibility and children refresh as they are and only changes the suspended bit sent to
    /// the node.
    /// </summary>
    public void SetSuspended(bool suspended)
    {
        _IsSuspended = suspended;
        _Node.SetSuspendState(new LiveWatchNodeSuspendState(_CurrentVisibility, _IsSuspended, false, _ShouldRefreshChildren));
    }

    public ulong? Address => _Node?.Location.Address;
    public long? Size => (_Node as ILiveWatchNodeWithSize)?.Size;

    public IValueFormat[] SupportedFormats
    {
        get
        {
            // When every formatter exposes an ID, v2 keys are offered. If any one lacks it, all
            // formatters fall back to v1 keys built from their string IDs. A non-scalar node
            // yields an empty v2 list.
            var formatters = GetValueFormatters();
            if (formatters != null)
                return formatters.ArraySelect(f => new FormatterKey(f));
            return ((_Node as IScalarLiveWatchNode)?.SupportedFormatters ?? Array.Empty<ILiveWatchFormatter>()).ArraySelect(f => new LegacyFormatterKey(f));
        }
    }

    /// <summary>
    /// Returns null as soon as one formatter is not a wrapper with an ID, so callers treat the
    /// whole set as legacy; otherwise returns the collected IDs.
    /// </summary>
    private HashSet<LiveFormatterID> GetValueFormatters()
    {
        var formatters = (_Node as IScalarLiveWatchNode)?.SupportedFormatters ?? Array.Empty<ILiveWatchFormatter>();
        var res = new HashSet<LiveFormatterID>();
        foreach (var f in formatters)
        {
            var id = (f as LiveWatchFormatterWrapper)?.GetFormatterId();
            if (id == null)
                return null;
            res.Add(id);
        }
        return res;
    }

    private LiveFormatterID SelectedValueFormatter => ((_Node as IScalarLiveWatchNode)?.SelectedFormatter as LiveWatchFormatterWrapper)?.GetFormatterId();

    /// <summary>
    /// The getter uses the same v2-or-v1 choice as SupportedFormats. Null is returned when the node
    /// is not scalar or has no selection.
    /// </summary>
    public string SelectedFormat
    {
        get
        {
            var node = _Node as IScalarLiveWatchNode;
            if (node?.SelectedFormatter == null)
                return null;

            if (GetValueFormatters() != null)
                return FormatterKey.ToKey((node.SelectedFormatter as LiveWatchFormatterWrapper)?.GetFormatterId()?.GetKey());

            return LegacyFormatterKey.ToLegacyKey(node.SelectedFormatter.ID);
        }
        set
        {
            var node = _Node as IScalarLiveWatchNode;
            if (node?.SupportedFormatters == null)
                return;
            // The v1 prefix is tried first and matched against formatter IDs, then v2 against
            // wrapper keys, e.g. "v2:abc" looks for key "abc". An unknown prefix or no match
            // leaves the selection unchanged.
            if (LegacyFormatterKey.TryParseLegacyKey(value, out var str))
            {
                var found = node.SupportedFormatters.FirstOrDefault(x => x.ID == str);
                if (found != null)
                    node.SelectedFormatter = found;
            }
            else if (FormatterKey.TryParseKey(value, out str))
            {
                var found = node.SupportedFormatters.FirstOrDefault(x => (x as LiveWatchFormatterWrapper)?.GetFormatterId()?.GetKey() == str);
                if (found != null)
                    node.SelectedFormatter = found;
            }
        }
    }

    /// <summary>
    /// Builds or reuses child view models for the given or freshly fetched child nodes and returns
    /// them.
    /// </summary>
    private List<LiveWatchViewModel> RequestChildren(LiveWatchChildrenRequestReason reason, ILiveWatchNode[] newChildren = null)
    {
        var res = new List<LiveWatchViewModel>();
        // A busy background node returns an empty list without raising ChildrenChanged.
        if (Node is IBackgroundTaskBasedLiveWatchNode bg && bg.IsBusy())
            return res;
        var currentChildren = newChildren ?? Node.GetChildren(reason) ?? Array.Empty<ILiveWatchNode>();
        // Identical contents reuse the existing view models. Otherwise the list is rebuilt from
        // the current children, with _ExposedLiveItems as the existing items and NodeToLiveItem as
        // the factory.
        if (_RelevantChildren != null && ArrayExtensions.EqualContents<ILiveWatchNode>(_RelevantChildren, currentChildren, null))
            res.AddRange(_ExposedLiveItems);
        else
        {
            _RelevantChildren = currentChildren;
            res.AddRange(VariableUpdater.CreateCorrespondingSortedSubset<LiveWatchViewModel, LiveWatchViewModel>(currentChildren, _ExposedLiveItems, NodeToLiveItem));
            if (Node is IBackgroundTaskBasedLiveWatchNode bgNode)
                _AnnotationTracker?.RegisterAnnotations(bgNode.Variable, _ExposedLiveItems.ToArray());
        }
        // Raised in both branches, even when the children were reused unchanged.
        _Children.RaiseChildrenChanged(new ArrayChangeDescriptor(Children.Items, 0, GenericChangeType.PartiallyChanged, null));
        return res;
    }

    private LiveWatchViewModel NodeToLiveItem(ILiveWatchNode x)
    {
        // Children inherit the session, tracker and flags; their full name is the child node's
        // UniqueID.
        return new LiveWatchViewModel(_Session, x, this, _AnnotationTracker, _Flags, x.UniqueID);
    }

    /// <summary>
    /// Maps node icons to the icon enums of the tree view. Variable and OtherItem share the
    /// variable icon, and unknown values give null.
    /// </summary>
    private Enum ConvertIcon(LiveWatchNodeIcon icon)
    {
        switch (icon)
        {
            case LiveWatchNodeIcon.Variable:
                return GetVariableIcon();

            case LiveWatchNodeIcon.Error:
                return StatusReportType.Error;

            case LiveWatchNodeIcon.Treeview:
                return DebugArtifactIcon.Treeview;

            case LiveWatchNodeIcon.OtherItem:
                return GetVariableIcon();

            case LiveWatchNodeIcon.Function:
                return GeneralizedSymbolType.Function;

            case LiveWatchNodeIcon.Namespace:
                return GeneralizedSymbolType.Namespace;

            case LiveWatchNodeIcon.Class:
                return DebugArtifactIcon.Class;

            case LiveWatchNodeIcon.Structure:
                return DebugArtifactIcon.Structure;

            case LiveWatchNodeIcon.Struct:
                return DebugArtifactIcon.Struct;

            case LiveWatchNodeIcon.Enumeration:
                return DebugArtifactIcon.Enumeration;

            case LiveWatchNodeIcon.Union:
                return DebugArtifactIcon.Union;

            case LiveWatchNodeIcon.Concept:
                return DebugArtifactIcon.Concept;

            case LiveWatchNodeIcon.Delegate:
                return DebugArtifactIcon.Delegate;

            case LiveWatchNodeIcon.EnumItem:
                return DebugArtifactIcon.EnumItem;

            case LiveWatchNodeIcon.Register:
                return DebugArtifactIcon.Register;

            default:
                return null;
        }
    }

    /// <summary>
    /// Variables flagged for hardware breakpoints get the hardware breakpoint icon instead of the
    /// plain variable icon.
    /// </summary>
    private Enum GetVariableIcon()
    {
        if ((_Flags & VariableFlags.UseHardwareBreakpoint) != 0)
            return SpecialCategoryIcon.HardwareBreakpoint;
        return GeneralizedSymbolType.Variable;
    }

    public void AttachAnnotationLabel(ExpressionNameAnnotation annotation, bool beforeName)
    {
    }

    public void Dispose()
    {
        Shutdown();
    }

    /// <summary>
    /// The parsed request is cached in data.ViewFilter, so later items sharing the same filter data
    /// reuse it rather than parsing the text again.
    /// </summary>
    public FilterMatchResult? GetFilterResult(EditorFilterText data)
    {
        var filter = (data.ViewFilter as LiveWatchFilterRequest);
        if (filter == null)
        {
            // A detected filter language produces a language-specific request; otherwise the raw
            // text becomes a plain filter.
            var language = FilterLanguageDetector.Detect(data.Text);
            if (language != null)
                data.ViewFilter = filter = new LiveWatchLanguageFilterRequest(language, data.Text);
            else
                data.ViewFilter = filter = new LiveWatchFilterRequest() { Filter = data.Text };
        }
        return GetMatchResult(filter);
    }

    public bool? MatchesFilter(EditorFilterText data)
    {
        // Only an exact match returns true; ChildrenMayMatch counts as false. Null means there is
        // no parsed filter yet or the node cannot be searched.
        if (data.ViewFilter is LiveWatchFilterRequest filter && Node is ISearchableLiveWatchNode searchable)
            return searchable.MatchesFilter(filter) == LiveWatchSearchResult.Matches;
        return null;
    }

    private FilterMatchResult? GetMatchResult(LiveWatchFilterRequest filter)
    {
        // An empty filter is neutral for every item, searchable or not; a non-searchable node with
        // a real filter yields null.
        if (string.IsNullOrEmpty(filter?.Filter))
            return FilterMatchResult.FromKind(FilterMatchKind.Neutral);

        if (Node is ISearchableLiveWatchNode searchable)
        {
            FilterMatchKind kind;
            switch (searchable.MatchesFilter(filter))
            {
                case LiveWatchSearchResult.ChildrenMayMatch:
                    kind = FilterMatchKind.Neutral;
                    break;
                case LiveWatchSearchResult.Matches:
                    kind = FilterMatchKind.Match;
                    break;
                default:
                    kind = FilterMatchKind.NoMatch;
                    break;
            }
            return FilterMatchResult.FromKind(kind);
        }
        return null;
    }

    public string GetFullName() => _FullName;

    public IDisposable AddWatcher(IValueWatcher watcher)
    {
        // The array is replaced rather than modified, so readers on the background thread keep a
        // consistent snapshot.
        _Watchers = _Watchers.EnsureNotNull().Concat(new SingleItemList<IValueWatcher>(watcher)).ToArray();
        // Disposing the returned wrapper removes the watcher and sets the array back to null when
        // it becomes empty.
        return new FinalizableWrapper(() => _Watchers = _Watchers.EnsureNotNull().Except(new SingleItemList<IValueWatcher>(watcher)).ToArray().NullIfEmpty());
    }

    /// <summary>
    /// Exposes the owner's child view models to the view and raises change events with the owner as
    /// sender.
    /// </summary>
    private class ChildrenSource : IWatchChildren
    {
        private readonly LiveWatchViewModel _Owner;

        public bool? HasPendingResult => null;

        public event EventHandler<ArrayChangeDescriptor> ChildrenChanged;

        public ChildrenSource(LiveWatchViewModel owner)
        {
            _Owner = owner;
        }

        /// <summary>
        /// Returns a fresh copy, so callers cannot alter the owner's list.
        /// </summary>
        public WatchNode[] Items => _Owner._ExposedLiveItems.ToArray();

        internal void RaiseChildrenChanged(ArrayChangeDescriptor args)
        {
            ChildrenChanged?.Invoke(_Owner, args);
        }
    }

    /// <summary>
    /// Format key based on the formatter's string ID, tagged with the "v1:" prefix.
    /// </summary>
    private class LegacyFormatterKey : IValueFormat
    {
        public const string LegacyPrefix = "v1:";
        public readonly ILiveWatchFormatter formatter;

        public LegacyFormatterKey(ILiveWatchFormatter formatter)
        {
            this.formatter = formatter;
        }

        public string Label => formatter.Name;

        public string Key => ToLegacyKey(formatter.ID);

        /// <summary>
        /// A null ID yields a null key rather than a bare prefix.
        /// </summary>
        public static string ToLegacyKey(string id)
        {
            if (id != null)
                return LegacyPrefix + id;
            return null;
        }

        /// <summary>
        /// On success, id holds the text after the prefix; on failure it is null.
        /// </summary>
        public static bool TryParseLegacyKey(string key, out string id)
        {
            if (key != null && key.StartsWith(LegacyPrefix))
            {
                id = key.Substring(LegacyPrefix.Length);
                return true;
            }
            id = null;
            return false;
        }
    }

    /// <summary>
    /// Format key based on a formatter ID object, tagged with the "v2:" prefix; it parses and
    /// builds keys the same way as the legacy key.
    /// </summary>
    private class FormatterKey : IValueFormat
    {
        public const string Prefix = "v2:";
        public readonly LiveFormatterID formatter;

        public FormatterKey(LiveFormatterID formatter)
        {
            this.formatter = formatter;
        }

        public string Label => formatter.GetDisplayName();

        public string Key => ToKey(formatter.GetKey());

        public static string ToKey(string id)
        {
            if (id != null)
                return Prefix + id;
            return null;
        }

        public static bool TryParseKey(string key, out string id)
        {
            if (key != null && key.StartsWith(Prefix))
            {
                id = key.Substring(Prefix.Length);
                return true;
            }
            id = null;
            return false;
        }
    }
}
