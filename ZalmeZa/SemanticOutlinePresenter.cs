/*
 * Turns a semantic outline snapshot into an array of presentable nodes for a view, and keeps the
 * selected node in step with the editor caret. LoadOutline wraps the snapshot, clones the
 * coordinate translator, flattens the visible nodes, optionally builds them through a diff
 * session, raises NodeUpdates and then replays the last caret location. Caret moves from the
 * editor go through CaretLocationChanged into UpdateCursorLocation, which resolves a selection and
 * records hint nodes in the expansion store. BeginSession installs an OutlineSession; while it is
 * current, only the first LoadOutline call is applied, and disposing it clears the session and
 * comparison highlights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Text;
using MeldeTia.Tools;
using MeldeTia.Trees.Presentable;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Tools;

public class SemanticOutlinePresenter : IDisposable
{
	/// <summary>
	/// Null until the first LoadOutline, so GetPresentedNodes and FindNode give empty or null
	/// results before then.
	/// </summary>
	WrappedSemanticOutline _semanticOutline;
	/// <summary>
	/// A clone of the scope given to LoadOutline, owned and disposed here; used as a line matcher
	/// for caret moves and by MapCoordinates.
	/// </summary>
	ICloneable _coordinatesTranslator;
	readonly IEditorEvents _editor;
	readonly IEditorDocument _file;
	readonly IEventSink2 _view;
	public readonly IEditableValue<SemanticOutlinePreferences> preferences;
	public PresentableSemanticOutlineNode[] PresentedNodes { get; private set; }
	IMarkerSet _previousNodeHints;
	PresentableSemanticOutlineNode _currentNode;
	PresentationBuilder _viewState;
	INodeChangeHost _rowUpdater;
	OutlineSession _session;
	bool _sessionApplied;
	/// <summary>
	/// Stays Invalid until the editor reports a caret move; kept so LoadOutline and the RowUpdater
	/// setter can replay it.
	/// </summary>
	SourceCoordinates _lastKnownCaretLocation=SourceCoordinates.Invalid;
	public event EventHandler CaretMoved;
	/// <summary>
	/// Builds the blocks in order, e.g. added 2 and removed 1 give " (", "+2", ", ", "-1", ")";
	/// added 3 and removed 0 give " (", "+3", ")". Returns null when both counts are zero.
	/// </summary>
	public static ColoredTextBlockCollection BuildDiffSummary(int added, int removed)
	{
		if (added==0 && removed==0)
			return null;
		var l=new List<ColoredTextBlock>{new ColoredTextBlock(" (", 0, 0)};
		if(added>0)
			l.Add(new ColoredTextBlock(string.Format("+{0}", added), 1, 0));
		if(added>0 && removed>0)
			l.Add(new ColoredTextBlock(", ", 0, 0));
		if(removed>0)
			l.Add(new ColoredTextBlock(string.Format("-{0}", removed), 2, 0));
		l.Add(new ColoredTextBlock(")", 0, 0));
		return new ColoredTextBlockCollection(typeof(DiffTextKind), l.ToArray());
	}

	public readonly ExpansionStateStore stateStore=new ExpansionStateStore();
	readonly ObservableSlot<SemanticOutlinePresenter, PresentableNodesEventArgs, ExportFormat3>
		_nodeUpdates =
			new ObservableSlot<SemanticOutlinePresenter, PresentableNodesEventArgs, ExportFormat3>();

	/// <summary>
	/// Held while SetCaret writes the editor caret, so the echoed CaretMoved neither reselects nor
	/// updates the remembered location.
	/// </summary>
	ReferenceCounter _coordsChangeSuppressor = new ReferenceCounter();
	public SemanticOutlinePresenter(IEditorEvents editor, IEditorDocument file, IEventSink2 view, IEditableValue<SemanticOutlinePreferences> outlinePrefs)
	{
		_editor=editor;
		_file=file;
		_view=view;
		preferences = outlinePrefs;
		_editor.CaretMoved+=CaretLocationChanged;
	}

	void CaretLocationChanged(SourceCoordinates value)
	{
		if (_coordsChangeSuppressor.IsHeld)
			return;
		_lastKnownCaretLocation = value;
		UpdateCursorLocation(value);
	}

	public PresentableSemanticOutlineNode SelectedNode {
		get => _currentNode;
		private set => _currentNode = value;
	}
	public event EventHandler<SelectionChangedArgs<PresentableSemanticOutlineNode, NodeChangeArgsBase>> SelectionChanged;
	public void SetSelectedNode(PresentableSemanticOutlineNode value, NodeChangeArgsBase changeArgs)
	{
		// Assigning the same instance raises no event; otherwise the old node is passed in the
		// args.
		if(ReferenceEquals(SelectedNode, value))
			return;
		var old = SelectedNode;
		SelectedNode=value;
		SelectionChanged?.Invoke(this,new SelectionChangedArgs<PresentableSemanticOutlineNode, NodeChangeArgsBase>(value,changeArgs, old));
	}

	void UpdateCursorLocation(SourceCoordinates value)
	{
		// A null translator makes the comparison false, so the update goes on; it stops only when
		// a translator exists and rejects the location, which it may also adjust.
		if (((ILineMatcher)_coordinatesTranslator)?.TryMoveToNext(ref value, false, ITextMoveListener.ChangeMode.Default) == false)
			return;
		// Selection is resolved only when a row updater or a SelectionChanged handler exists.
		if (RowUpdater != null || SelectionChanged != null)
		{
			var selection = NodeSelector.ResolveSelection(value, SelectedNode, PresentedNodes);
			selection.ToSpan();
			using (RowUpdater?.HoldRowUpdating())
			{
				var lucBag = stateStore.NameDocument("caret");
				if (selection.Primary !=null)
				{
					PresentableSemanticOutlineNode firstParent = null;
					// Ancestors are skipped until the first one flagged CanAutoSelectFromRange;
					// every node after it is kept. If the chain yields A, B, C and B is the first
					// flagged node, B becomes the selection and C goes into the hint bag.
					foreach (var p in selection.Primary.WalkParentChain(true).SkipWhile(static x =>
						         (x.InnerNode.Flags & SemanticOutlineNodeFlags.CanAutoSelectFromRange) == 0))
					{
						if (firstParent == null)
							firstParent = p;
						if (!ReferenceEquals(p, firstParent)) // Don't bother highlighting the parent since it is essentially the current node already
							lucBag.Add3(p);
					}
					// The primary node is hinted again only when the previous bag already held it.
					if (_previousNodeHints?.Contains2(selection.Primary) ?? false)
					{
						lucBag.Add3(selection.Primary);
					}
					// The old bag is disposed before the new one takes its place, so only one bag
					// is held at a time.
					DisposeHelper.Dispose(ref _previousNodeHints);
					_previousNodeHints = lucBag;
					// With no flagged node in the chain, firstParent stays null and the selection
					// is cleared.
					SetSelectedNode(firstParent, new SelectionChangeArgs());
				}
				else
				{
					DisposeHelper.Dispose(ref _previousNodeHints);
					_previousNodeHints = lucBag;
					SetSelectedNode(null, new SelectionChangeArgs());
				}
			}
		}
	}

	/// <summary>
	/// Lazily flattens the tree: a node with InlineChildren is replaced by its own flattened
	/// children, a HideFromGUI node is dropped with its subtree, and null input yields nothing.
	/// </summary>
	internal static IEnumerable<RootedSemanticOutlineNode> FlattenVisible(IEnumerable<RootedSemanticOutlineNode> top_level)
	{
		if(top_level!=null)
			foreach (var node in top_level)
				if ((node.Flags & (SemanticOutlineNodeFlags.InlineChildren)) != 0)
				{
					foreach (var child in FlattenVisible(node.ChildNodes.AllNodes))
						yield return child;
				}
				else if ((node.Flags & SemanticOutlineNodeFlags.HideFromGUI) == 0)
					yield return node;
	}

	public PresentableSemanticOutlineNode[] GetPresentedNodes()
	{
		return FlattenVisible(_semanticOutline?.TopLevelNodes.AllNodes).Select(WrapNode).ToArray();
	}

	public INodeUpdateSource<SemanticOutlinePresenter, PresentableNodesEventArgs, ExportFormat3> NodeUpdates=> _nodeUpdates;

	public void LoadOutline(IOutlineSnapshot a_data, ICloneable a_scope, int a_updatedCaretLocation)
	{
		// While a session is current, the first call sets the flag and later calls return at once
		// until the session is cleared.
		if (_session != null)
		{
			if (_sessionApplied)
				return;
			else
				_sessionApplied = true;
		}
		
		_semanticOutline = WrappedSemanticOutline.Wrap(a_data);
		// The previous translator is disposed before a new clone is taken; a null scope leaves
		// none.
		DisposeHelper.Dispose(ref _coordinatesTranslator);
		_coordinatesTranslator = a_scope != null ? a_scope.Clone() : null;
		SourceKind = (a_data as IRestoredOutline)?.Outline;
		using (RowUpdater?.HoldRowUpdating())
		{
			stateStore.ClearOverrides();
			
			// Null when there is no session or the session has no root nodes; the nodes are then
			// wrapped directly.
			var deltaDecorator = _session?.CreateBatch();
			var rest = FlattenVisible(_semanticOutline?.TopLevelNodes.AllNodes);
			PresentableSemanticOutlineNode [] newNodes;
			if (deltaDecorator != null)
				newNodes = deltaDecorator.BuildPresentableNodes(rest, null);
			else
				newNodes = rest.Select(WrapNode).ToArray();
			// With a session, the patched line from BuildPatchedOutline is appended and a
			// PresentationBuilder is made; otherwise ViewState is cleared.
			if(newNodes!=null && _session!=null)
			{
				var firstLine=SemanticOutlinePatcher.BuildPatchedOutline(_session.token,this,newNodes);
				if (firstLine != null)
					newNodes = newNodes.AppendSlow(firstLine).ToArray();
				ViewState=new PresentationBuilder(newNodes, _session.token, _coordinatesTranslator, a_updatedCaretLocation);
			}
			else
				ViewState=null;

			// A lone top-level node is expanded so the outline does not show a single collapsed
			// row.
			if (newNodes != null && newNodes.Length == 1 && !newNodes[0].IsExpanded)
				newNodes[0].SetIsExpandedFromGUIThread(true, ExpansionChangeSource.Program);

			// Handlers run before PresentedNodes is assigned, so reading the property inside them
			// gives the previous array.
			_nodeUpdates.Raise(this, new PresentableNodesEventArgs(newNodes));
			PresentedNodes = newNodes;
			UsesExternalNodes = deltaDecorator != null;
			RowUpdater?.OnNodesChanged();
		}
		// The caret is replayed after the nodes are replaced, so the selection points at the new
		// nodes.
		if(_lastKnownCaretLocation.Valid)
			UpdateCursorLocation(_lastKnownCaretLocation);

		UpdateColorBag?.Invoke();
	}

	event Action UpdateColorBag;
	/// <summary>
	/// The setter publishes only when the instance changes.
	/// </summary>
	public PresentationBuilder ViewState
	{
		get => _viewState;
		private set
		{
			if (ReferenceEquals(value, _viewState))
				return;
			_viewState = value;
			PublishViewState();
		}
	}

	/// <summary>
	/// Each assignment replays the last caret location, so a new updater gets the current
	/// selection.
	/// </summary>
	public INodeChangeHost RowUpdater
	{
		get => _rowUpdater;
		set
		{
			_rowUpdater = value;
			if (_lastKnownCaretLocation.Valid)
				UpdateCursorLocation(_lastKnownCaretLocation);
		}
	}

	/// <summary>
	/// Unsubscribes from the editor and disposes owned hint bag and translator; a current session
	/// is left in place.
	/// </summary>
	public void Dispose()
	{
		_editor.CaretMoved-=CaretLocationChanged;
		DisposeHelper.Dispose(ref _previousNodeHints);
		DisposeHelper.Dispose(ref _coordinatesTranslator);
	}


	/// <summary>
	/// Writes the editor caret without reselecting, then raises CaretMoved for this presenter's
	/// listeners.
	/// </summary>
	public void SetCaret(SourceCoordinates value)
	{
		using(_coordsChangeSuppressor.Acquire())
			_editor.CaretPosition = value;
		CaretMoved?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Returns null before any load; nodes reported by IsSyntheticRoot are dropped.
	/// </summary>
	public RootedSemanticOutlineNode[] GetRootedNodes()
	{
		var nodes = PresentedNodes;
		if (nodes == null)
			return null;
		return nodes.Select(static x => x.InnerNode).Where(static x =>
			!SemanticOutlinePatcher.IsSyntheticRoot(x)).ToArray();
	}

	void ClearSession()
	{
		_session = null;
		_sessionApplied = false;
		// EnsureNotNull lets this run when nothing has been presented yet.
		foreach (var node in PresentedNodes.EnsureNotNull())
			node.StripComparisonHighlightsRecursively();
	}

	/// <summary>
	/// Replaces any current session; with null targets the present rooted nodes are diffed against.
	/// The returned session ends it only while it is still current.
	/// </summary>
	public IDisposable BeginSession(TextDiffer a_differ, RootedSemanticOutlineNode[] a_targetNodes)
	{
		var session = new OutlineSession(this, a_targetNodes ?? GetRootedNodes(), a_differ);
		_session = session;
		_sessionApplied = false;
		return session;
	}

	public OutlineNodeState[] ExpansionStates
	{
		// Copies ID and IsExpanded between the public and store state types; a null value is
		// stored as null.
		get => stateStore.ExpandedStates.ArraySelect(static x => new OutlineNodeState()
			{ID = x.ID, IsExpanded = x.IsExpanded});
		set => stateStore.ExpandedStates=value?.ArraySelect(static x => new ExpandableNodeState(){ID = x.ID, IsExpanded = x.IsExpanded});
	}

	public bool UsesExternalNodes { get; private set; }

	public ISelectionHandler NodeFilter { get; set; }

	/// <summary>
	/// A change is written through MarkUnsaved and republished, because the view gets the builder
	/// only while this is true and null otherwise.
	/// </summary>
	public bool CollapseUnchangedItems
	{
		get => preferences.Value.CollapseUnchangedItems;
		set
		{
			if (value == preferences.Value.CollapseUnchangedItems)
				return;
			preferences.MarkUnsaved().CollapseUnchangedItems = value;
			PublishViewState();
		}
	}

	void PublishViewState()
	{
		_view?.Publish(CollapseUnchangedItems ? _viewState : null);
	}

	/// <summary>
	/// Invalid coordinates pass through unchanged; without a translator the input is returned as
	/// is.
	/// </summary>
	public SourceCoordinates MapCoordinates(SourceCoordinates coords, ITextMoveListener.ChangeMode a_callerOverrides = ITextMoveListener.ChangeMode.Default)
	{
		if (!coords.Valid)
			return coords;
		if(_coordinatesTranslator!=null)
			coords=_coordinatesTranslator.MoveBy(coords, a_callerOverrides, false, false);
		return coords;
	}

	/// <summary>
	/// Returns the outline only when its EditGeneration matches; a stale generation or no outline
	/// gives null.
	/// </summary>
	public WrappedSemanticOutline GetOutlineIfCurrent(int a_generation)
	{
		var outline = _semanticOutline;
		return a_generation==outline?.EditGeneration ? outline : null;
	}

	public RootedSemanticOutlineNode FindNode(VisitableNodeReference outlineToken)
	{
		return _semanticOutline?.LookupNode(outlineToken);
	}
	public OutlineDocument CreateScope(RootedSemanticOutlineNode node)
	{
		var basePath = _file?.FullPath ?? default(DocumentPath);
		return WrappedSemanticOutline.MakeScope(node, basePath);
	}

	public PresentableSemanticOutlineNode[] ClonePresentedNodes()
	{
		return PresentedNodes.ArraySelect(CloneNode);
	}

	public SymbolItem CurrentScope { get; private set; }

	public event ItemHandler<SemanticOutlinePresenter, SymbolItem> CurrentScopeChanged;
	public void SetCurrentScope(SymbolItem newScope)
	{
		CurrentScope = newScope;
		CurrentScopeChanged?.Invoke(this, newScope);
	}

	/// <summary>
	/// A node from another outline is replaced by the lookup result in the current one; null input
	/// or no outline leaves it as is.
	/// </summary>
	public void RefreshNodeReference(ref RootedSemanticOutlineNode node)
	{
		if (node == null || _semanticOutline == null)
			return;
		if (!ReferenceEquals(node.OptionalOutline, _semanticOutline))
			node = _semanticOutline.LookupNode(node.ToLookup());
	}

	public bool SkipRefresh { get; set; }

	public IValueConverter2 SourceKind { get; private set; }

	PresentableSemanticOutlineNode WrapNode(RootedSemanticOutlineNode a_node)
	{
		return new PresentableSemanticOutlineNode(null, this, a_node, null);
	}

	/// <summary>
	/// Wraps the same inner node in a fresh presentable node, so the copy shares the outline data
	/// but not the presentation state.
	/// </summary>
	PresentableSemanticOutlineNode CloneNode(PresentableSemanticOutlineNode node)
	{
		return new PresentableSemanticOutlineNode(null, this, node.InnerNode, null);
	}

	public class SelectionChangeArgs : NodeChangeArgsBase
	{
	}

	public class OutlineSession : IDisposable
	{
		readonly SemanticOutlinePresenter _owner;
		public readonly RootedSemanticOutlineNode[] rootNodes;
		public readonly TextDiffer token;

		public OutlineSession(SemanticOutlinePresenter owner, RootedSemanticOutlineNode[] nodes, TextDiffer differ)
		{
			_owner = owner;
			rootNodes = nodes;
			token = differ;
		}

		public void Dispose()
		{
			// Only the current session clears the owner, so disposing a replaced session has no
			// effect.
			if (ReferenceEquals(_owner._session, this))
				_owner.ClearSession();
		}

		/// <summary>
		/// Null when there are no root nodes, which makes LoadOutline wrap nodes without diffing.
		/// </summary>
		internal OutlineDiffer CreateBatch()
		{
			if (rootNodes == null)
				return null;
			return new OutlineDiffer(_owner, token, rootNodes);
		}
	}
}
