/*
 * Manages the ordered, filtered tree of top-level watch expressions for one debug session. It
 * listens to the session's output and state events to mark nodes stale or refresh them, reuses
 * existing nodes when the watch set is replaced, and normally keeps a trailing placeholder node
 * for entering new expressions. Evaluation goes through the evaluator set by SetEvaluator in live
 * mode, or through the session's AddWatch otherwise. CaptureState and RestoreState persist
 * expressions by name and keep entries that are not currently shown, so they survive a save and
 * load. Nested classes supply the type column toggle, the text search filter and the favorites
 * filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using MeldeTia.Tasks;
using MeldeTia.Tools;
using ZalmeZa.Debugging;

public class ExpressionWatchList : IDisposable
{
    private readonly TaskDispatcher dispatcher;
    public readonly EngineContext Context;

    /// <summary>
    /// Set while a delayed update is queued, so repeated ScheduleRefresh calls collapse into one
    /// dispatch.
    /// </summary>
    bool isSuspended;

    public readonly GraphSheetManager Provider;
    public readonly bool UsesDefaultList;

    public readonly FavoritesFilter Favorites;
    public readonly TextFilter NameFilter;

	Action<Exception> exceptionHandler;
    ExportOptions columnFlags;
    IWatchEvaluator evaluationContext;
    bool isLiveMode;
    TypeColumnSettings typeColumnSettings;

    private readonly FilteredTree<DebugExpressionNode> nodes = new FilteredTree<DebugExpressionNode>(false);
    public FilteredTree<DebugExpressionNode> Nodes => nodes;
    /// <summary>
    /// Group whose toggle callback pins a node when it is expanded and unpins it otherwise;
    /// QueueExpansion replaces its members.
    /// </summary>
    private readonly ExpansionAwareNodeList expansionList = new ExpansionAwareNodeList();

    public ExportOptions ColumnFlags
    {
        get => columnFlags;
        set
        {
            // Skipping an equal value avoids asking every node to recompute its requested fields.
            if (value == columnFlags)
                return;

            columnFlags = value;
            // Only top-level nodes are notified here.
            foreach (DebugExpressionNode node in Nodes.Nodes)
                node.UpdateRequestedFields();
        }
    }

    /// <summary>
    /// Saved top-level expressions keyed by name, including ones not currently shown; filled by
    /// RestoreState and GetOrCreateTopLevel and read by CaptureState.
    /// </summary>
    private Dictionary<string, DebuggerExpressionSheet.TopLevelExpressionNode> remainingExpressions = new Dictionary<string, DebuggerExpressionSheet.TopLevelExpressionNode>();

    public ExpressionWatchList(TaskDispatcher dispatcher, EngineContext context, GraphSheetManager provider, Action<Exception> exceptionHandler, IDebugNode[] initialExpressions = null)
	{
        this.dispatcher = dispatcher;
        Context = context;
        this.exceptionHandler = exceptionHandler;
        Provider = provider;
        // These subscriptions are removed only in Dispose, so the list keeps receiving session
        // events until it is disposed.
        Context.Session.OutputReceived += Session_OutputReceived;
        Context.Session.StateChanged += Session_StateChanged;

        // A null initial set starts the list with only the placeholder; a given set, even an empty
        // one, is loaded as is and gets no placeholder.
        UsesDefaultList = initialExpressions == null;
        // Both filters are attached before any node is added.
        Nodes.AddFilter(NameFilter = new TextFilter(context.Settings));
        Nodes.AddFilter(Favorites = new FavoritesFilter());
        Nodes.Source = new ExpansionScopeManager();

        NameFilter.FilterTextChanged += Filters_FilterChanged;

        if (initialExpressions != null)
			ReplaceWatches(initialExpressions);
        else
            AddPlaceholder();
	}

    private void Filters_FilterChanged(object sender, EventArgs e)
    {
        // Only clearing the filter text makes every top-level node reset its child state.
        if (string.IsNullOrEmpty(NameFilter?.FilterText))
            foreach (DebugExpressionNode node in Nodes.Nodes)
                node.ResetChildState();
    }

    private void Session_StateChanged(object sender, LogEventArgs e)
	{
        foreach (DebugExpressionNode node in Nodes.Nodes)
            node.HandleRefresh(e);
	}

	public void ReplaceWatches(IDebugNode[] watches)
	{
        // One scope groups all the list changes below.
        using(Nodes.BeginScope(false))
        {
            // Maps each current watch to its node so a watch that stays keeps its existing node
            // and state.
            var oldNodesByWatch = new Dictionary<IDebugNode, DebugExpressionNode>();
            foreach (DebugExpressionNode node in Nodes.Nodes)
            {
                IDebugNode watch = node.Source;
                if (watch != null)
                    oldNodesByWatch[watch] = node;
            }

            // Clearing also drops the placeholder, and this method does not add it back.
            Nodes.Nodes.Clear();

            // Add the expressions in the new order
            foreach(IDebugNode expr in watches ?? new IDebugNode[0])
            {
                if(expr != null)
                {
                    // Removing the entry means a watch listed twice gets the reused node once and
                    // a new node the second time.
                    if (oldNodesByWatch.TryGetValue(expr, out DebugExpressionNode reusedNode))
                    {
                        Nodes.Nodes.Add(reusedNode);
                        oldNodesByWatch.Remove(expr);
                        continue;
                    }

                    Nodes.Nodes.Add(new DebugExpressionNode(this, null, expr));
                }
            }

            //Dispose all expressions that had been open previously, but are no longer present
            foreach (DebugExpressionNode extra in oldNodesByWatch.Values)
                extra.Shutdown();
        }
	}

    private void Session_OutputReceived(object sender, ToggleArgs e)
    {
        // Only flag output clears the filter and marks nodes stale; each node is told whether
        // register data is available.
        if (e is ToggleArgs.FlagArgs)
        {
            NameFilter.FilterText = null;
            IItemSource registers = Context.Session.Registers;
            foreach (DebugExpressionNode node in Nodes.Nodes)
                node.MarkStale(registers != null);
        }
    }

    public void QueueExpansion(DebugExpressionNode[] nodes)
	{
        expansionList.SetMembers(nodes);
	}

    public void ScheduleRefresh()
    {
        if (isSuspended)
            return;
        
        isSuspended = true;
        dispatcher.InvokeOrDispatch(DoDelayedUpdate, ViewMode.Detailed);
    }

    public void AddPlaceholder()
    {
        //The expression bar always has a placeholder node at the end to let the user to create new expressions
        Nodes.Nodes.Add(new DebugExpressionNode(this, null) { IsPlaceholder = true });
    }

    public void RemoveNodes(DebugExpressionNode[] nodes)
	{
        using (Nodes.BeginScope(false))
        {
            // Holds the index of the last removed node so selection can move to the item now at
            // that spot, or to the one before it when the last item was removed.
            int index = -1;
            foreach (DebugExpressionNode node in nodes)
            {
                // Child nodes and the placeholder cannot be removed this way.
                if (!node.IsRoot || node.IsPlaceholder)
                    continue;

                int oldIndex = Nodes.Nodes.IndexOf(node);
                if (oldIndex >= 0)
                {
                    index = oldIndex;
                    Nodes.Nodes.RemoveAt(oldIndex);
                    node.Shutdown();
                }
            }

            //Try to select an adjacent expression, same as Visual Studio
            if (index >= 0)
                Nodes.SelectedNode = Nodes.Nodes.TryGet(index) ?? Nodes.Nodes.TryGet(index - 1);
        }
    }

    public void Dispose()
	{
        Context.Session.OutputReceived -= Session_OutputReceived;
        Context.Session.StateChanged -= Session_StateChanged;

        // Also releases the type column settings so they stop listening to preference changes.
        DisposeHelper.Dispose(ref typeColumnSettings);
    }

    public void CaptureState(WatchStateStore.WatchListState sheet)
    {
        // Rebuilds the saved list from scratch: shown nodes first in display order, then saved
        // entries no longer shown, marked as not present.
        sheet.AllExpressions.Clear();

        // Works on a copy so the stored map stays intact while visited names are struck off.
        var unvisitedExpresions = new Dictionary<string, DebuggerExpressionSheet.TopLevelExpressionNode>(remainingExpressions);
        foreach (DebugExpressionNode node in Nodes.Nodes)
        {
            if (node.IsPlaceholder)
                continue;

            // Nodes that yield no top-level expression entry are left out of the saved list.
            if (node.GetExpressionNode(true) is DebuggerExpressionSheet.TopLevelExpressionNode newNode)
            {
                newNode.IsPresent = true;
                newNode.PreprocessedValue = node.PreprocessedExpression;
                sheet.AllExpressions.Add(newNode);

                // Nameless entries are saved but cannot be matched against the map.
                if (newNode.Name != null)
                    unvisitedExpresions.Remove(newNode.Name);
            }
        }

        foreach (var remaining in unvisitedExpresions)
        {
            remaining.Value.IsPresent = false;
            sheet.AllExpressions.Add(remaining.Value); //Re-add the remaining expressions
        }
    }

    public void RestoreState(WatchStateStore.WatchListState sheet)
	{
        using(Nodes.BeginScope(false))
        { 
            remainingExpressions.Clear();

            // Existing nodes, the placeholder included, are shut down before the list is cleared.
            foreach (DebugExpressionNode node in Nodes.Nodes)
                node.Shutdown();
            Nodes.Nodes.Clear();

            //Load all saved expressions
            List<DebuggerExpressionSheet.TopLevelExpressionNode> availableExpressions = sheet?.AllExpressions ?? new List<DebuggerExpressionSheet.TopLevelExpressionNode>();

            foreach (DebuggerExpressionSheet.TopLevelExpressionNode request in availableExpressions)
            {
                if (request.Name != null)
                {
                    // For duplicate names the first entry stays in the map, yet each present
                    // duplicate still gets its own node.
                    if (!remainingExpressions.ContainsKey(request.Name))
                        remainingExpressions[request.Name] = request;

                    // Entries not marked present stay only in the map, so a later capture writes
                    // them back.
                    if (request.IsPresent)
                    {
                        DebugExpressionNode expr = new DebugExpressionNode(this, null);
                        expr.SetName(request.Name, request.PreprocessedValue);
                        Nodes.Nodes.Add(expr);
                    }
                }
            }

            AddPlaceholder();
        }
    }

    internal DebuggerExpressionSheet.ExpressionNode GetOrCreateTopLevel(string name, bool createIfNotFound)
    {
        if (name == null)
            return null;

        if (remainingExpressions.TryGetValue(name, out var found))
            return found;

        if (!createIfNotFound)
            return null;

        // Records the new entry under its name so later lookups return the same object.
        return remainingExpressions[name] = new DebuggerExpressionSheet.TopLevelExpressionNode { Name = name };
    }
    
    internal void ReportError(Exception ex)
    {
        exceptionHandler?.Invoke(ex);
    }

    public static DebugExpressionNode CreateSingleNode(EngineContext context, string userExpression, TaskDispatcher dispatcher, Action<Exception> exceptionHandler, GraphSheetManager provider)
	{
		if (string.IsNullOrEmpty(userExpression))
			return null;

        // The text is preprocessed against the session before the watch is added.
        var request = WatchExpressionRequest.PreprocessIfNeeded(userExpression, context.Session);
        var watch = context.Session.AddWatch(request, PermissionFlags.Immediate);
        if (watch == null)
            return null;

        // A one-watch list gives the node its owner; with an explicit set there is no placeholder,
        // so the first node is the watch.
        var list = new ExpressionWatchList(dispatcher, context, provider, exceptionHandler, new IDebugNode[] { watch });
        if (!(list.Nodes.Nodes.FirstOrDefault() is DebugExpressionNode n))
            return null;

        n.SetPinned(true);
        return n;
	}

    public void RefreshNodes()
    {
		foreach (DebugExpressionNode n in Nodes.Nodes)
			n.InvalidateValue();
	}

    public IDebugNode Evaluate(PreResolvedLiveExpressionRequest request)
    {
        return evaluationContext?.EvaluateInScope(request);
    }

    public IDebugNode EvaluateWatch(WatchExpressionRequest request, IDebugNode initialWatch)
    {
        // Reads the mode once so the error type chosen in the catch matches the path that was
        // taken.
        bool isLive = isLiveMode;
        try
        {
            if (isLive)
            {
                // A missing evaluator in live mode throws, and the catch below turns that into a
                // WatchErrorResult.
                if (evaluationContext == null)
                    throw new EngineNotInitializedException();

                return evaluationContext.EvaluateExpression(request, ParseOptions.None);
            }

            // Without register data, an existing watch is returned instead of adding a new
            // blocking one.
            if (Context.Session.Registers == null && initialWatch != null)
            {
                return initialWatch;
            }
            else
            {
                return Context.Session.AddWatch(request, PermissionFlags.Blocking);
            }
        }
        catch(Exception ex)
        {
            // Exceptions become result nodes that carry the user's expression text, so evaluation
            // failures come back as nodes, not as thrown exceptions.
            if (isLive)
                return new WatchErrorResult(request.UserFriendlyExpression, ex);
            else
                return new ExpressionErrorResult(request.UserFriendlyExpression, ex);
        }
    }

    public void SetEvaluator(IWatchEvaluator context, bool isLive)
    {
        evaluationContext = context;
        isLiveMode = isLive;
    }

    public TypeColumnSettings GetTypeColumnSettings()
    {
        // Created on first use; creating it subscribes to preference changes and immediately syncs
        // ColumnFlags.
        return typeColumnSettings ?? (typeColumnSettings = new TypeColumnSettings(this));
    }

    internal IDisposable BeginUpdateScope(BatchContext batch)
    {
        // With a batch, the nodes scope is registered once per batch for Nodes and this returns
        // null; without a batch, the caller must dispose the returned scope.
        if (batch != null)
        {
            batch.AddOnce(Nodes, BeginNodesScope);
            return null;
        }

        return Nodes.BeginScope(false);
    }

    public void ApplyFilter()
    {
        foreach (DebugExpressionNode node in Nodes.Nodes)
            NameFilter.RefreshNodeFilter(node);
    }

    private void DoDelayedUpdate()
    {
        // A dispatch that finds no pending request does nothing.
        if (!isSuspended)
            return;

        isSuspended = false;
        // The update is the scope itself: the block is empty, and the work is the opening and
        // disposing of a scope created with true.
        using (Nodes.BeginScope(true))
        {
        }
    }

	private IDisposable BeginNodesScope()
	{
        return Nodes.BeginScope(false);
    }

    public class ExpansionAwareNodeList : ToggleGroup<DebugExpressionNode>
    {
        public ExpansionAwareNodeList()
            : base((node, expanded) => node.SetPinned(expanded))
        {
            Enabled = true;
        }
    }

    /// <summary>
    /// Keeps the ShowTypeColumn preference and the IncludeHeaders bit of the owner's ColumnFlags in
    /// step, in both directions.
    /// </summary>
    public class TypeColumnSettings : NotifyPropertyChangedImpl, IDisposable
    {
        private IEditableValue<DebuggerExpressionPreferences> preferences;
        private ExpressionWatchList owner;

        public TypeColumnSettings(ExpressionWatchList owner)
        {
            this.owner = owner;
            preferences = owner.Context.Preferences;
            preferences.ValueChanged += Preferences_ValueChanged;
            UpdateColumnFlags();
        }

        private void UpdateColumnFlags()
        {
            // Sets or clears the bit to match the preference, so repeated calls are harmless and
            // ColumnFlags ignores an unchanged value.
            if (preferences.Value.Tooltips.ShowTypeColumn)
            {
                owner.ColumnFlags |= ExportOptions.IncludeHeaders;
                return;
            }

            owner.ColumnFlags &= ~ExportOptions.IncludeHeaders;
        }

        private void Preferences_ValueChanged(IObservableValue<DebuggerExpressionPreferences> sender, ValueChangedEventArgs<DebuggerExpressionPreferences> e)
        {
            OnPropertyChanged(nameof(ShowTypeColumn));
            UpdateColumnFlags();
        }

        public void Dispose()
        {
            preferences.ValueChanged -= Preferences_ValueChanged;
        }

        public bool ShowTypeColumn
        {
            get => preferences.Value.Tooltips.ShowTypeColumn;
            set
            {
                // Edits the preference in place after marking it unsaved, then raises the change,
                // which returns through Preferences_ValueChanged to update ColumnFlags.
                preferences.MarkUnsaved().Tooltips.ShowTypeColumn = value;
                preferences.NotifyValueChanged();
            }
        }
    }

    /// <summary>
    /// Filters nodes by a search term built from the text, with a depth limit taken from the
    /// settings, and turns the progress of each filtering pass into a status message.
    /// </summary>
    public class TextFilter : NotifyPropertyChangedImpl, IFilterableTree<DebugExpressionNode>, IFilterPassListener
    {
        private string filterText;
        private SearchTerm searchTerm;
        private StatusMessage filteringStatus;
        private IObservableValue<DebuggerExpressionSettings> settings;
        private SearchTerm.SearchProgress lastProgress;

        public TextFilter(IObservableValue<DebuggerExpressionSettings> settings)
        {
            this.settings = settings;
        }

        public string FilterText
        {
            get => filterText;
            set
            {
                filterText = value;
                // Empty or null text clears the term, the saved progress and the status.
                if (string.IsNullOrEmpty(value))
                {
                    searchTerm = null;
                    lastProgress = null;
                    FilteringStatus = null;
                }
                else
                    searchTerm = new SearchTerm(value, settings.Value.MaximumExpressionSearchDepth);

                OnPropertyChanged(nameof(FilterText));
                if (searchTerm == null)
                    FilteringStatus = null;

                // FilterChanged re-filters the tree, while FilterTextChanged reports text edits
                // only; batched raises fire FilterChanged alone.
                FilterChanged?.Invoke(this, EventArgs.Empty);
                FilterTextChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool ShowAllNodes => searchTerm == null;

        public event EventHandler FilterChanged;
        public event EventHandler FilterTextChanged;

        public FilterOutcome ApplyFilterToNode(DebugExpressionNode node)
        {
            // Reads the field once so the whole check uses a single term.
            SearchTerm term = searchTerm;
            if (term == null)
                return FilterOutcome.FromResult(StatusCode.Ok);

            return node.Evaluate(term);
        }

        public StatusMessage FilteringStatus
        {
            get => filteringStatus;
            private set
            {
                filteringStatus = value;
                OnPropertyChanged(nameof(FilteringStatus));
            }
        }

        public void OnFilteringStarted()
        {
            // Each pass starts with fresh progress, which OnFilteringFinished turns into the
            // status.
            if (searchTerm != null)
                searchTerm.Progress = new SearchTerm.SearchProgress();
        }

        public void OnFilteringFinished()
        {
            lastProgress = searchTerm?.Progress;
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            FilteringStatus = lastProgress?.BuildStatus();
        }

        internal void ApplyFilterChangeScope(BatchContext batch)
        {
            // Registers the raise once per batch; it fires when the returned helper is disposed.
            batch.AddOnce(this, CreateFilterChangeScope);
        }

        internal void RefreshNodeFilter(DebugExpressionNode node)
        {
            // A null term is passed on when no filter text is set.
            node.ExpandIfMatch(searchTerm);
        }

        private IDisposable CreateFilterChangeScope()
        {
            return new DisposeHelper(RaiseFilterChanged);
        }

        private void RaiseFilterChanged()
        {
            FilterChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class FavoritesFilter : NotifyPropertyChangedImpl, IFilterableTree<DebugExpressionNode>
    {
        private bool showFavoritesOnly;

        public bool ShowFavoritesOnly
        {
            get => showFavoritesOnly;
            set
            {
                showFavoritesOnly = value;
                OnPropertyChanged(nameof(ShowFavoritesOnly));
                FilterChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool ShowAllNodes => !showFavoritesOnly;

        public event EventHandler FilterChanged;

        public FilterOutcome ApplyFilterToNode(DebugExpressionNode node)
        {
            // Non-favorites get Warning instead of Ok, but only while favorites-only mode is on.
            if (!showFavoritesOnly || node.IsFavorite)
                return FilterOutcome.FromResult(StatusCode.Ok);

            return FilterOutcome.FromResult(StatusCode.Warning);
        }
    }
}
