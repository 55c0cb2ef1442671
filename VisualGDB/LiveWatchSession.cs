/*
 * Coordinates live watch for one debug target. Initialize gets the live memory manager, creates
 * the DebugSession and VariableUpdater, and attaches the globals and plugin sources. A 100 ms
 * dispatcher timer runs only while some variable is subscribed or a source is active. Each tick
 * hands the watched set to the updater and lets sources apply pending results, while the updater's
 * callback drives the sources' polling. The class also turns expressions into view models, trying
 * the symbol store before the engine, and provides completions and status text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Debugging;
using ZalmeZa.Tools;
using VisualGDBExtensibility.LiveWatch;

public class LiveWatchSession : ILiveWatchManager, IDisposable, ILiveExpressionEvaluator, ISymbolCompletionProvider
{
	DebugSession m_Session;
	VariableUpdater m_Updater;
	Refresher m_Refresher;
	LiveMemoryManager m_Memory;
	DebugTarget m_DebugTarget;
	public readonly Dispatcher dispatcher;
	readonly TaskScheduler m_Scheduler;
	readonly SettingsProvider m_Settings;
	public readonly SessionHost host;
	IService m_PollTimer;
	LiveWatchViewModel[] m_LastNotifiedVariables;
	bool m_bDisposed;
	bool m_bActive;
	EngineState m_EngineState;
	GlobalsSource m_Globals;
	PluginSource m_Plugins;
	int m_RunsSinceLastPriorityRefresh;

	public ILiveWatchSource Globals
	{
		get { return m_Globals; }
	}

	public ILiveWatchSource Plugins
	{
		get { return m_Plugins; }
	}

	readonly HashSet<LiveWatchViewModel> m_WatchedVariables = new HashSet<LiveWatchViewModel>();

	public LiveWatchSession(Dispatcher dispatcher, TaskScheduler scheduler, SettingsProvider settings, SessionHost host)
	{
		this.dispatcher = dispatcher;
		m_Scheduler = scheduler;
		m_Settings = settings;
		this.host = host;
		// The timer is only started and stopped by UpdatePollingState.
		m_PollTimer = dispatcher.CreateTimer(100, OnTimer, false);
		m_Globals = new GlobalsSource(this, dispatcher);
		m_Plugins = new PluginSource(this, dispatcher);
	}

	void PollSources()
	{
		m_Globals.Start();
		m_Plugins.Start();
	}

	void OnTimer(object sender, EventArgs args)
	{
		// After Dispose a stray tick only stops polling.
		if (m_bDisposed)
		{
			UpdatePollingState();
			return;
		}

		// Each tick resets the budget that ScheduleVariableUpdate spends.
		m_RunsSinceLastPriorityRefresh = 0;
		// The snapshot of watched variables is rebuilt only after SetVariableWatched clears it.
		if (m_LastNotifiedVariables == null)
			m_LastNotifiedVariables = m_WatchedVariables.ToArray();

		m_Updater?.UpdateVariables(m_LastNotifiedVariables);
		m_Globals.Refresh();
		m_Plugins.Refresh();
	}

	internal void UpdatePollingState()
	{
		// Acts only on transitions. Starting runs one tick at once, and stopping runs a final tick
		// first. m_bActive is already false by then, so a re-entrant call from that tick returns
		// early.
		bool active = !m_bDisposed && (m_WatchedVariables.Count > 0 || m_Globals.IsActive || m_Plugins.IsActive);

		if (active == m_bActive)
			return;
		m_bActive = active;

		if (active)
		{
			m_PollTimer.Start();
			OnTimer(m_PollTimer, EventArgs.Empty);
		}
		else
		{
			OnTimer(m_PollTimer, EventArgs.Empty);
			m_PollTimer.Stop();
		}
	}

	internal void SetVariableWatched(LiveWatchViewModel obj)
	{
		// After Dispose a variable is always removed, never added.
		if (obj.IsSubscribed && !m_bDisposed)
			m_WatchedVariables.Add(obj);
		else
			m_WatchedVariables.Remove(obj);
		m_LastNotifiedVariables = null;
		UpdatePollingState();
	}

	private IPinnedVariable EvaluateExpressionWithFallback(PinnedVariableExpression expression, VariableFlags flags)
	{
		// The symbol store is tried first when GDB is disallowed or the setting asks for it. With
		// GDB disallowed, a failed lookup returns null rather than falling through to the engine.
		bool nonGDB = (flags & VariableFlags.DisallowGDBEvaluation) != 0;
		if (nonGDB || SettingsManager.Instance.GetSettings().Embedded.LiveVariables.TryELFSymbolsForExpressions)
		{
			if (m_Session == null)
				throw new LiveSessionClosedException();
			var memResult = m_Session.GetSymbolStore()?.TryEvaluate(expression);
			if (memResult != null)
				return memResult;
		}

		if (nonGDB)
			return null;

		var cache = m_Session?.Engine;
		if (cache == null)
			throw new Exception("GDB Session is not active");

		return cache.Evaluate(expression) ?? throw new Exception("Failed to evaluate expression");
	}

	public bool IsMemoryAvailable => m_Memory != null;

	public WatchNode EvaluateExpression(WatchExpressionRequest expression, VariableFlags flags)
	{
		ExpressionValue2? range;
		if ((range = ExpressionValue2.Create(expression)) != null)
		{
			var r = range.Value;
			// Memory ranges skip evaluation. BitCount/8 truncates, so 32 bits give 4 bytes and 12
			// bits give 1.
			return CreateNode(new NodeRequest(r.Expression, r.BaseAddress, r.BitCount / 8, r.IsLittleEndian()));
		}

		var node = EvaluateExpressionWithFallback(new PinnedVariableExpression(expression.EvaluatableExpression, null), flags);
		var eng = m_Session;
		var defaultRadix = m_Settings.GetExpressionSpec().PrimaryRadix;
		var node2 = ExpressionEngineExtensions.CreateLiveWatchNode(node, eng, default, defaultRadix);
		if (node2 == null)
			return null;

		return new LiveWatchViewModel(this, node2, null, null, flags, expression.Expression);
	}

	public WatchNode CreateNode(NodeRequest memoryRange)
	{
		var cache = m_Session?.Engine;
		if (cache == null)
			throw new Exception("GDB Session is not active");

		var node = cache.EvaluateRange(memoryRange);
		var eng = m_Session;
		var radix = m_Settings.GetExpressionSpec().PrimaryRadix;
		var node2 = ExpressionEngineExtensions.CreateLiveWatchNode(node, eng, default, radix);
		if (node2 == null)
			return null;

		return new LiveWatchViewModel(this, node2, null, null, VariableFlags.None, memoryRange.GetDescription());
	}

	internal void Initialize(DebugTarget target)
	{
		// Initialize runs once. If the target has no LiveMemoryManager it returns with no session,
		// so IsMemoryAvailable stays false and engine evaluation throws.
		if (m_Session != null)
			throw new Exception("The live memory engine has already been initialized");
		var source = target.GetTargetSource();
		var memory = source?.GetLiveMemory() as LiveMemoryManager;
		if (memory == null)
			return;

		memory.AddStateChangedHandler(OnEngineStateChanged);
		m_Session = DebugSession.Create(source, memory.GetMemoryManager());
		m_Updater = new VariableUpdater(memory, m_Session, null, null);
		m_Updater.AddUpdateCallback(PollSources);
		m_Refresher = m_Scheduler.CreateRenderingJob(GetStatus, 1);
		m_Memory = memory;
		m_DebugTarget = target;
		// Sources are attached last, after the session and updater exist.
		m_Globals.Attach(m_Session, target, source);
		m_Plugins.Attach(m_Session, target, source);
	}

	/// <summary>
	/// True before any engine state arrives; false only while the reported state is NotStarted.
	/// </summary>
	public bool HasEngineState
	{
		get
		{
			if (m_EngineState != null)
			{
				var st = m_EngineState?.State;
				return st != EngineState.StateKind.NotStarted;
			}
			return true;
		}
	}

	/// <summary>
	/// Priority order: engine not started, then no watched variables, then the updater's text.
	/// </summary>
	StatusMessage GetStatus()
	{
		var st = m_EngineState?.State;

		if (st == EngineState.StateKind.NotStarted)
			return new StatusMessage(MeldeTia.StatusReportType.Progress, "Starting live memory engine...");

		if (m_WatchedVariables.Count == 0)
			return new StatusMessage(MeldeTia.StatusReportType.Progress, "No active live variables");

		return new StatusMessage(MeldeTia.StatusReportType.Progress, m_Updater?.GetStatusText());
	}

	public void Dispose()
	{
		// The flag is set first, so UpdatePollingState stops the timer before the objects it uses
		// are disposed.
		m_bDisposed = true;
		UpdatePollingState();

		m_Plugins?.Dispose();
		DisposeHelper.Dispose(ref m_Refresher);
		DisposeHelper.Dispose(ref m_Updater);
		DisposeHelper.Dispose(ref m_Session);
	}

	internal void ScheduleVariableUpdate(LiveWatchViewModel obj)
	{
		// The counter is post-incremented, so values 0 to 4 pass: at most five GUI updates are
		// queued between timer ticks, and later calls are dropped.
		if (m_RunsSinceLastPriorityRefresh++ < 5)
			dispatcher.BeginInvoke(() => obj.PerformPeriodicUpdatesFromGUIThread(), DispatchPriority.Normal);
	}

	public CompletionResult GetCompletions(CompletionRequest request)
	{
		var symbols = m_Session?.Symbols;
		if (symbols == null)
			return null;

		// Completions are offered only when the typed character is 0 or an identifier character
		// and the whole filter is identifier characters. The list then holds every top-level
		// variable, unfiltered.
		if (request.UserEnteredFilter == 0 || CodeHelpers.IsIdentifier(request.UserEnteredFilter))
		{
			var filter = request.FilterString ?? "";
			for (int i = 0; i < filter.Length; i++)
				if (!CodeHelpers.IsIdentifier(filter[i]))
					return null;

			return new CompletionList(symbols.TopLevelVariables.Select(CreateCompletionItem).ToList());
		}

		return null;
	}

	static CompletionItem CreateCompletionItem(IPinnedVariable variable)
	{
		var item = new CompletionItem();
		item.SetText(variable.UserFriendlyName);
		item.SetDisplayText(variable.UserFriendlyName);
		return item;
	}

	private void OnEngineStateChanged(object sender, EngineState state)
	{
		// The state is stored at once, but the status refresh is marshalled to the dispatcher.
		m_EngineState = state;
		dispatcher.BeginInvoke(RefreshStatus, DispatchPriority.Normal);
	}

	void RefreshStatus()
	{
		m_Refresher?.UpdateStatus();
	}
}
