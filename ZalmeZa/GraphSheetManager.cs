/*
 * Keeps a name-sorted list of graph sheets, each split into bands of expression nodes, and
 * converts them to and from DebuggerExpressionGraph arrays. LoadGraphs disposes every current
 * node, rebuilds sheets, bands and nodes from saved data, sorts, and then raises SheetsLoaded.
 * SaveGraphs walks the same tree back out. Each GraphNode owns a session made by the shared
 * grapher factory and registers that session's rows as a record on its band's layout handle.
 * SetGrapherFactory rebinds every node when the factory changes. Each sheet feeds the first delay
 * policy found among its nodes into its time-label formatter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using MeldeTia.Tools;
using ZalmeZa.Debugging;
using ZalmeZa.Debugging.Recording;

public class GraphSheetManager : NotifyPropertyChangedImpl
{
	/// <summary>
	/// Shared by every node's Bind. While it is null, nodes are built with no session.
	/// </summary>
	IGrapherFactory _Evaluator;
	GraphOverlaySettings _Settings;
	/// <summary>
	/// SortAndNotify keeps this ordered by name, case-insensitively, after loads, adds and renames.
	/// </summary>
	readonly List<GraphSheet> _Sheets = new List<GraphSheet>();

	public GraphSheetManager(GraphOverlaySettings settings)
	{
		_Settings = settings;
	}

	public GraphSheet[] Sheets
	{
		// Returns a copy, so callers cannot alter the list.
		get { return _Sheets.ToArray(); }
	}
	public event EventHandler SheetsLoaded;

	/// <summary>
	/// Each node drops its old record and session before asking the new factory. Passing null only
	/// tears them down.
	/// </summary>
	public void SetGrapherFactory(IGrapherFactory evaluator)
	{
		_Evaluator = evaluator;
		foreach (var sheet in _Sheets)
			foreach (var node in sheet.Nodes)
				node.Bind(evaluator);
	}

	public void LoadGraphs(DebuggerExpressionGraph[] states)
	{
		// Old nodes are disposed first so their sessions and band records are released before the
		// list is cleared.
		foreach (var oldNode in _Sheets.SelectMany(s => s.Nodes))
			oldNode.Dispose();
		_Sheets.Clear();
		// A null array at any level counts as empty. Nodes with empty expression text are skipped,
		// so they disappear after a load and save.
		foreach (var state in states ?? new DebuggerExpressionGraph[0])
		{
			// Sheets are added directly, with no duplicate-name check, and are sorted once at the
			// end.
			var sheet = new GraphSheet(this, state.Name);
			foreach (var band in state.Bands ?? new DebuggerExpressionGraph.DebuggerGraphBand[0])
			{
				var bandImpl = sheet.CreateBand();
				foreach (var node in band.Nodes ?? new DebuggerExpressionGraph.GraphVariableNode[0])
					if (!string.IsNullOrEmpty(node.Expression.Expression))
						bandImpl.AddNode(new GraphNode(bandImpl, node, _Evaluator));
			}
			_Sheets.Add(sheet);
		}
		SortAndNotify();
		SheetsLoaded?.Invoke(this, EventArgs.Empty);
	}

	public DebuggerExpressionGraph[] SaveGraphs()
	{
		// Each saved node is the live node's own GraphVariableNode object, so edits to expression,
		// GrapherID and Style appear in the result. Empty bands are saved with empty Nodes arrays.
		return _Sheets.Select(s => new DebuggerExpressionGraph {Name = s.Name, Bands = s.Bands.Select(b => new DebuggerExpressionGraph.DebuggerGraphBand {Nodes = b.Nodes2.Select(n => n.Variable).ToArray()}).ToArray()}).ToArray();
	}

	/// <summary>
	/// No duplicate check happens here; GetOrAddSheet adds one through FindSheet.
	/// </summary>
	public GraphSheet AddSheet(string name)
	{
		var s = new GraphSheet(this, name);
		_Sheets.Add(s);
		SortAndNotify();
		return s;
	}

	public GraphSheet GetOrAddSheet(string name)
	{
		var existing = FindSheet(name);
		if (existing != null)
			return existing;
		return AddSheet(name);
	}

	public GraphSheet FindSheet(string name)
	{
		// Matching is ordinal and case-insensitive, so "main" finds "Main". Returns the first
		// match or null.
		return _Sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
	}

	public void RemoveSheet(GraphSheet sheet)
	{
		// Removing a sheet that is not listed does nothing and raises no notification.
		if (_Sheets.Remove(sheet))
		{
			foreach (var node in sheet.Nodes)
				node.Dispose();
			OnPropertyChanged(nameof(Sheets));
		}
	}

	void SortAndNotify()
	{
		// List.Sort is not stable, so names that differ only in case may swap places.
		_Sheets.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
		OnPropertyChanged(nameof(Sheets));
	}

	/// <summary>
	/// Returns null when no factory is set or the factory returns no child session. Otherwise the
	/// binding takes the session and disposes it later.
	/// </summary>
	internal IWorkspaceServices CreateGrapher(IDebugNode node)
	{
		var session = _Evaluator?.CreateChildSession(node, null);
		if (session == null)
			return null;
		return new GrapherBinding(this, session);
	}

	public static readonly int[] TimeRangeStepsSeconds = new[] { 0, 10, 30, 60, 300 };
	public static readonly int[] TimeRangeStepsMs = new[] { 0, 100, 200, 500, 1000, 5000 };
	public static readonly int[] SampleIntervalsMs = new[] { 100, 200, 500, 1000, 5000 };

	/// <summary>
	/// Session used when the factory throws. It exposes only the error status and no rows, context
	/// or delay policy, so the node shows the error and records nothing.
	/// </summary>
	class ErrorGrapher : ISession, IDocumentSession, IDisposable
	{
		readonly StatusMessage _Status;

		public IRowSource Document => null;
		public IXmlSource Context2 => null;
		public StatusMessage Context => _Status;
		public IDelayPolicy Status2 => null;

#pragma warning disable 0067
		public event EventHandler<GrapherChangedEventArgs> StateChanged;
#pragma warning restore 0067

		public void Apply(GrapherSettings settings)
		{
		}

		public void ApplyStyle(XmlNode style)
		{
		}

		public ErrorGrapher(StatusMessage status)
		{
			_Status = status;
		}

		public void Dispose()
		{
		}

		public void Finish()
		{
		}
	}

	/// <summary>
	/// Holds one band's nodes and the layout handle their records go on. Every change notifies the
	/// band and its sheet and refreshes the sheet's time source.
	/// </summary>
	public class GraphBand : NotifyPropertyChangedImpl
	{
		internal readonly GraphSheet sheet;
		public readonly BandCollection.Band handle;

		public GraphNode[] Nodes2 => _Nodes.ToArray();

		readonly List<GraphNode> _Nodes = new List<GraphNode>();

		public GraphBand(GraphSheet sheet, BandCollection.Band handle)
		{
			this.sheet = sheet;
			this.handle = handle;
		}

		internal void AddNode(GraphNode node)
		{
			_Nodes.Add(node);
			OnPropertyChanged("Nodes");
			sheet.UpdateTimeSource(node);
			sheet.NotifyNodesChanged();
		}

		/// <summary>
		/// Disposes the node. DetachNode below keeps it alive so it can join another band.
		/// </summary>
		internal bool RemoveNode(GraphNode node)
		{
			if (!_Nodes.Remove(node))
				return false;
			node.Dispose();
			// The sheet rescans all remaining nodes, so no node needs to be passed.
			sheet.UpdateTimeSource(null);
			OnPropertyChanged("Nodes");
			sheet.NotifyNodesChanged();
			return true;
		}

		internal bool DetachNode(GraphNode node)
		{
			if (!_Nodes.Remove(node))
				return false;
			sheet.UpdateTimeSource(null);
			OnPropertyChanged("Nodes");
			sheet.NotifyNodesChanged();
			return true;
		}
	}

	/// <summary>
	/// Live counterpart of one saved GraphVariableNode. It owns a session and, unless hidden, a
	/// record on its band's handle, and writes grapher ID and style changes back into the saved
	/// node.
	/// </summary>
	public class GraphNode : NotifyPropertyChangedImpl, IDisposable
	{
		readonly DebuggerExpressionGraph.GraphVariableNode _Node;
		GraphBand _Band;
		ISession _Grapher;
		bool _HideFromGraph;
		StatusMessage _LastStatus;
		IDisposable _RecordHandle;
		IRowSource _Rows;
		object _Configurator;

		/// <summary>
		/// Follows _Band, so after a move it refers to the target band's sheet.
		/// </summary>
		GraphSheet Sheet => _Band.sheet;

		public DebuggerExpressionGraph.GraphVariableNode Variable => _Node;

		public IDelayPolicy GrapherInfo { get; private set; }

		public ISession Grapher
		{
			get => _Grapher;
			// Events are detached before the old session is disposed, so a dying session cannot
			// call back into this node. The new session receives the sheet's current settings, and
			// the cached configurator is cleared so it is read again.
			private set
			{
				if (_Grapher == value)
					return;

				if (_Grapher != null)
					_Grapher.StateChanged -= OnGrapherStateChanged;
				var oldContext = _Grapher?.Context2;
				if (oldContext != null)
					oldContext.ValueChanged -= OnContextValueChanged;

				_Configurator = null;
				DisposeHelper.Dispose(ref _Grapher);
				_Grapher = value;

				if (_Grapher != null)
					_Grapher.StateChanged += OnGrapherStateChanged;
				var newContext = _Grapher?.Context2;
				if (newContext != null)
					newContext.ValueChanged += OnContextValueChanged;

				_Grapher?.Apply(Sheet.GrapherSettings);
				OnPropertyChanged(nameof(Configurator));
				UpdateStatus();
			}
		}

		public bool HideFromGraph
		{
			get => _HideFromGraph;
			set
			{
				if (_HideFromGraph == value)
					return;
				_HideFromGraph = value;
				OnPropertyChanged(nameof(HideFromGraph));
				// Hiding drops the band record; showing adds it again.
				UpdateRecording();
			}
		}

		/// <summary>
		/// Read from the session's context and cached until the session changes. A null result is
		/// not cached and is read again on the next access.
		/// </summary>
		public object Configurator => _Configurator ?? (_Configurator = _Grapher?.Context2?.GetValue());

		public StatusMessage Status => _Grapher?.Context;

		void UpdateStatus()
		{
			var status = Status;
			// Status change is raised only when StatusMessage.AreEqual reports a difference.
			if (StatusMessage.AreEqual(status, _LastStatus))
				return;
			_LastStatus = status;
			OnPropertyChanged(nameof(Status));
		}

		void OnContextValueChanged(object sender, EventArgs e)
		{
			// Copies the session's style into the saved node so SaveGraphs keeps it. A null style
			// leaves the previous one in place.
			var style = _Grapher?.Context2?.GetXmlNode("Style");
			if (style != null)
				_Node.Style = style;
		}

		public string EditableName
		{
			get => _Node.Expression.Expression;
			set
			{
				// Rebinds at once with the sheet's current factory. Empty text leaves the node
				// with no session.
				_Node.Expression = new WatchExpressionRequest(value);
				Bind(Sheet.GrapherFactory);
				OnPropertyChanged(nameof(EditableName));
			}
		}

		public bool EditOnLoad => !_Node.Expression.IsValid;

		public GraphNode(GraphBand band, DebuggerExpressionGraph.GraphVariableNode node, IGrapherFactory evaluator)
		{
			_Band = band;
			_Node = node;
			Bind(evaluator);
		}

		/// <summary>
		/// Always tears down record, rows and session first, so Bind(null) is also the disposal
		/// path. A throwing factory yields an ErrorGrapher, so one bad expression does not stop
		/// LoadGraphs from building the rest.
		/// </summary>
		public void Bind(IGrapherFactory evaluator)
		{
			DisposeHelper.Dispose(ref _RecordHandle);
			_Rows = null;
			Grapher = null;
			if (evaluator == null)
				return;

			try
			{
				if (!string.IsNullOrEmpty(_Node.Expression.Expression))
				{
					// Passes the non-null contexts of the sheet's other nodes. During LoadGraphs
					// this node is not yet in its band, so only nodes loaded earlier are seen.
					var otherContexts = DataExtensions.WhereNotNullArray(Sheet.Nodes.Where(n => n != this).Select(n => n.Grapher?.Context2));
					Grapher = evaluator.CreateSession(_Node.Expression, _Node.GrapherID, _Node.Style, otherContexts);
				}
			}
			catch (Exception ex)
			{
				Grapher = new ErrorGrapher(new StatusMessage(ex));
			}

			if (Grapher != null)
				UpdateRecording();
		}

		/// <summary>
		/// When the session reports a new delay policy, its Name becomes the saved GrapherID and
		/// the sheet's time source is refreshed. The record is replaced only if the row source
		/// changed or force is set.
		/// </summary>
		void UpdateRecording(bool force = false)
		{
			var info = Grapher?.Status2;
			if (info != null && info != GrapherInfo)
			{
				_Node.GrapherID = info.Name;
				GrapherInfo = info;
				Sheet.UpdateTimeSource(this);
			}

			var rows = _HideFromGraph ? null : Grapher?.Document;
			// A hidden node gets null rows. If it already had none, nothing more happens.
			if (rows == _Rows && !force)
				return;

			DisposeHelper.Dispose(ref _RecordHandle);
			_Rows = rows;
			if (_Rows != null)
			{
				var context = Grapher.Context2;
				if (context != null)
					_RecordHandle = _Band.handle.AddRecord(_Rows, context);
			}
		}

		void OnGrapherStateChanged(object sender, GrapherChangedEventArgs e)
		{
			UpdateRecording();
			UpdateStatus();
		}

		public void Dispose()
		{
			Bind(null);
		}

		public void Remove() => _Band.RemoveNode(this);

		/// <summary>
		/// At either end, the target is a newly inserted band. The record belongs to the old band's
		/// handle, so it is dropped first and rebuilt on the target. Empty bands, including the one
		/// left behind, are then removed.
		/// </summary>
		public void MoveToAdjacentBand(bool forward)
		{
			var target = Sheet.GetAdjacentBand(_Band, forward);
			if (target == _Band)
				return;

			// Clearing _Rows makes UpdateRecording see a change and add the record on the new
			// handle.
			DisposeHelper.Dispose(ref _RecordHandle);
			_Rows = null;
			_Band.DetachNode(this);
			_Band = target;
			target.AddNode(this);
			UpdateRecording();
			Sheet.RemoveEmptyBands();
		}
	}

	/// <summary>
	/// Ordered bands whose handles live in Layout. Each change to _Bands here makes the matching
	/// change to Layout, keeping the two in step.
	/// </summary>
	public class GraphSheet : NotifyPropertyChangedImpl, INamed2
	{
		readonly GraphSheetManager _Manager;
		string _Name;
		public readonly BandCollection Layout;
		readonly TimeFormatSource _TimeSource;

		public GrapherSettings GrapherSettings { get; private set; }

		public string Name
		{
			get => _Name;
			set
			{
				if (_Name == value)
					return;
				// Rejects a case-insensitive clash with another sheet. Changing only the case of
				// this sheet's own name is allowed, and the manager then re-sorts.
				var existing = _Manager.FindSheet(value);
				if (existing != null && existing != this)
					throw new InvalidOperationException("A preset named '" + value + "' already exists.");
				_Name = value;
				OnPropertyChanged(nameof(Name));
				_Manager.SortAndNotify();
			}
		}

		public GraphBand[] Bands => _Bands.ToArray();
		public GraphNode[] Nodes => _Bands.SelectMany(b => b.Nodes2).ToArray();
		public bool HasNodes => _Bands.Any(b => b.Nodes2.Length != 0);
		/// <summary>
		/// Always the manager's current factory, so edited expressions bind with the latest one.
		/// </summary>
		internal IGrapherFactory GrapherFactory => _Manager._Evaluator;
		readonly List<GraphBand> _Bands = new List<GraphBand>();

		public GraphSheet(GraphSheetManager manager, string name)
		{
			_Manager = manager;
			_Name = name;
			_TimeSource = new TimeFormatSource();
			Layout = new BandCollection(_TimeSource, false);
		}

		public GraphBand CreateBand()
		{
			var handle = Layout.AddBand();
			var band = new GraphBand(this, handle);
			_Bands.Add(band);
			return band;
		}

		/// <summary>
		/// With the existing band at index 2, after=true puts the new band at 3; otherwise it goes
		/// to 2 and the existing band shifts to 3.
		/// </summary>
		public GraphBand InsertBand(GraphBand existingBand, bool after)
		{
			int index = _Bands.IndexOf(existingBand);
			if (index < 0)
				throw new ArgumentException("Existing band not found in sheet", nameof(existingBand));
			var handle = Layout.InsertBand(existingBand.handle, after);
			var band = new GraphBand(this, handle);
			_Bands.Insert(after ? index + 1 : index, band);
			return band;
		}

		/// <summary>
		/// Stepping past either end creates a band there; for example, backward from index 0
		/// inserts a new first band. An unknown band returns itself, which makes a move a no-op.
		/// </summary>
		internal GraphBand GetAdjacentBand(GraphBand band, bool forward)
		{
			int index = _Bands.IndexOf(band);
			if (index < 0)
				return band;
			int newIndex = forward ? index + 1 : index - 1;
			if (newIndex < 0)
				return InsertBand(band, false);
			if (newIndex >= _Bands.Count)
				return InsertBand(band, true);
			return _Bands[newIndex];
		}

		/// <summary>
		/// New expressions go into the last band; an empty sheet gets its first band.
		/// </summary>
		GraphBand EnsureBand()
		{
			if (_Bands.Count == 0)
				return CreateBand();
			return _Bands[_Bands.Count - 1];
		}

		/// <summary>
		/// The legacy ID is only the starting GrapherID. UpdateRecording replaces it once the
		/// session reports a policy.
		/// </summary>
		public void AddExpression(WatchExpressionRequest expression, string legacyGrapherID)
		{
			var node = new DebuggerExpressionGraph.GraphVariableNode { Expression = expression, GrapherID = legacyGrapherID };
			var band = EnsureBand();
			band.AddNode(new GraphNode(band, node, _Manager._Evaluator));
		}

		/// <summary>
		/// Stops at the first band that held the node.
		/// </summary>
		public void RemoveNodeFromBands(GraphNode node)
		{
			foreach (var band in _Bands)
				if (band.RemoveNode(node))
					return;
		}

		/// <summary>
		/// Stored so that sessions created later receive these settings through the Grapher setter.
		/// </summary>
		public void ApplySettings(GrapherSettings settings)
		{
			GrapherSettings = settings;
			foreach (var node in Nodes)
				node.Grapher?.Apply(settings);
		}

		internal void NotifyNodesChanged()
		{
			OnPropertyChanged(nameof(Nodes));
			OnPropertyChanged(nameof(HasNodes));
		}

		internal void UpdateTimeSource(GraphNode node)
		{
			// The node argument is not read. Every current node is scanned, and the first non-null
			// GrapherInfo is used, or null if there is none.
			_TimeSource.GrapherInfo = DataExtensions.EnsureNotNull(Nodes).Select(n => n.GrapherInfo).FirstOrDefault(i => i != null);
		}

		internal void RemoveEmptyBands()
		{
			// Walks backwards so RemoveAt does not shift indices still to be visited.
			for (int i = _Bands.Count - 1; i >= 0; i--)
			{
				if (_Bands[i].Nodes2.Length == 0)
				{
					Layout.RemoveBand(_Bands[i].handle);
					_Bands.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Formats X-axis grid labels as elapsed time from the current delay policy.
		/// </summary>
		internal class TimeFormatSource : NotifyPropertyChangedImpl, IClockSource
		{
			IDelayPolicy _GrapherInfo;

			public string FormatTime(GridLabelFormattingRequest request)
			{
				// Returns null for Y-axis labels and whenever no delay is available.
				if (request.IsY)
					return null;

				TimeSpan? delay = GrapherInfo?.GetDelay(request.Value);
				if (!delay.HasValue)
					return null;

				var time = delay.Value;
				// Steps under one scaled second show tenths: a 75.3 s delay gives "1:15.3",
				// otherwise "1:15". Minutes are not wrapped, so 3700 s gives "61:40".
				if (request.EstimatedStep < WatchValueFactory.HistoricalScalarTimeline.ToScaledMilliseconds(TimeSpan.FromSeconds(1)))
					return string.Format("{0}:{1:D2}.{2:D}", (int)time.TotalMinutes, time.Seconds, time.Milliseconds / 100);
				return string.Format("{0}:{1:D2}", (int)time.TotalMinutes, time.Seconds);
			}

			public bool IsTimeBased => _GrapherInfo?.IsEnabled ?? false;

			public IDelayPolicy GrapherInfo
			{
				get => _GrapherInfo;
				set
				{
					if (_GrapherInfo == value)
						return;
					_GrapherInfo = value;
					// Only IsTimeBased is announced, since it is the sole value derived from the
					// policy.
					OnPropertyChanged(nameof(IsTimeBased));
				}
			}
		}
	}

	/// <summary>
	/// Wraps a child session with its own BandCollection and time source. The session's rows are
	/// attached once both rows and context exist, and the check is retried on each state change.
	/// </summary>
	class GrapherBinding : IWorkspaceServices, IDisposable
	{
		readonly GraphSheet.TimeFormatSource _TimeSource;
		IDisposable _RecordHandle;
		readonly BandCollection _Store;
		readonly ISession _Session;
		readonly GraphOverlaySettings _Options;

		public BandCollection Store => _Store;
		public ISession Session => _Session;
		public GraphOverlaySettings Options => _Options;

		public GrapherBinding(GraphSheetManager manager, ISession session)
		{
			_TimeSource = new GraphSheet.TimeFormatSource();
			_Options = manager._Settings;
			_Store = new BandCollection(_TimeSource, true);
			_Session = session;
			session.StateChanged += OnStateChanged;
			TryAttach();
		}

		void OnStateChanged(object sender, EventArgs e)
		{
			TryAttach();
		}

		void TryAttach()
		{
			// At most one record is kept. Once attached, later state changes do not re-attach.
			if (_RecordHandle != null)
				return;
			if (Session?.Document != null && Session.Context2 != null)
			{
				_RecordHandle = Store.FirstBand.AddRecord(Session.Document, Session.Context2);
				_TimeSource.GrapherInfo = Session.Status2;
			}
		}

		/// <summary>
		/// Unsubscribes first, then releases the record and the session it owns.
		/// </summary>
		public void Dispose()
		{
			if (Session != null)
				Session.StateChanged -= OnStateChanged;
			_RecordHandle?.Dispose();
			Session?.Dispose();
		}
	}
}
