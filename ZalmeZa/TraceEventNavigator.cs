/*
 * Keeps the current tracepoint and event selection for a trace viewer, raising property-change
 * notifications and change events whenever SetSelectedTracepoints or SetSelectedEvents replaces
 * it. Selecting events also selects the first event's tracepoint group if it is not already
 * selected. It also starts or stops a timer that keeps refreshing the event label while an event
 * is current. Navigate finds a related event by key in a lookup built lazily from the current
 * event and cached until a selection comes from outside the tracepoint list. Attaching an event
 * list makes it read-only and replays the existing selection.
 */
using MeldeTia.Tools;
using ZalmeZa.FileFormats.TraceFiles;
using System;
using System.Linq;
using ZalmeZa.Debugging.Tracing;

public class TraceEventNavigator : NotifyPropertyChangedImpl, ITraceEventNavigator
{
	private ITracepointGroup[] selectedTracepointsValue;
	private ITraceEvent[] selectedEvents;
	private readonly TaskDispatcher TimestampNavigator;
	ITextField attachedEventList;
	IService m_updateTimer;
	private bool m_SelectedTracepointsHaveNoEvents;

	public TraceEventNavigator(TaskDispatcher timestampLogic, bool includeTimestampForYLabel)
	{
		TimestampNavigator = timestampLogic;
		m_includeTimestampForYLabel = includeTimestampForYLabel;
		// Ticks only re-raise CurrentEventLabel; SetSelectedEvents starts and stops the timer.
		m_updateTimer = timestampLogic.CreateTimer(500, Tick_UpdateTimer, false);
	}

	void Tick_UpdateTimer(object sender, EventArgs e)
	{
		if (CurrentEvent != null)
			OnPropertyChanged("CurrentEventLabel");
	}

	private ITraceEvent CurrentEvent
	{
		get
		{
			var e = selectedEvents;
			if (e == null)
				return null;
			return e.FirstOrDefault();
		}
	}

	bool m_includeTimestampForYLabel;

	public string CurrentEventLabel {
		get {
			var e = CurrentEvent;
			ITracepointGroup tp = e != null ? e.Tracepoint?.LogicalTracepoint : null;
			if (tp == null)	
				return null;
			// Serial numbers start at 0, so LocalSerialNumber 4 of 10 events reads "5/10 events".
			// With timestamps on, the origin's StartTime plus the event's ProcessingTimestamp is
			// appended.
			string label = string.Format("{0}/{1} events", e.LocalSerialNumber + 1, tp.EventCount);
			if (m_includeTimestampForYLabel)
			{
				var z = e.Tracepoint?.LogicalTracepoint?.Origin;
				if (z != null) label = label + ", " + TimeFormatter.FormatTimestampDifferenceWithDefaultUnits(z.StartTime + e.ProcessingTimestamp);
			}
			return label;
		}
	}

	public bool CanNavigate => CurrentEvent != null;

	ISizedItem m_eventsByProgramCounter;
	ISizedItem m_eventsByStackPointer;

	/// <summary>
	/// Both lookups are resolved by the group's Origin for the current event; this one uses an
	/// empty filter, the stack pointer one a filter holding only the event's own group.
	/// </summary>
	ISizedItem GetEventsByProgramCounter()
	{
		var tp = CurrentEvent;
		ITracepointGroup d = tp != null ? tp.Tracepoint?.LogicalTracepoint : null;
		if (d == null || tp == null)
			return null;
		return d?.Origin?.Resolve(new EventFilterFactory.Empty(), tp, null);
	}

	ISizedItem GetEventsByStackPointer()
	{
		var tp = CurrentEvent;
		ITracepointGroup d = tp != null ? tp.Tracepoint?.LogicalTracepoint : null;
		if (d == null || tp == null)
			return null;
		return d?.Origin?.Resolve(new EventFilterFactory.ArrayBacked(new ITracepointGroup[] { d }), tp, null);
	}

	/// <summary>
	/// The hit is selected as TracepointListView, which keeps the cached lookups alive for the next
	/// step. Returns false when there is no current event or no match.
	/// </summary>
	public bool Navigate(OnOffState view, PowerState key)
	{
		ISizedItem dict;
		if (view == OnOffState.StackPointerView)
			dict = m_eventsByStackPointer ?? (m_eventsByStackPointer=GetEventsByStackPointer());
		else
			dict = m_eventsByProgramCounter ?? (m_eventsByProgramCounter = GetEventsByProgramCounter());
		ITraceEvent trace = dict != null ? dict.Find(key) : null;
		if (trace != null)
			SetSelectedEvents(GreekStage.TracepointListView, false, trace);
		return trace != null;
	}

	public ITracepointGroup[] SelectedTracepoints => selectedTracepointsValue;

	public void SetSelectedTracepoints(DiagnosticLevel origin, GreekStage views, params ITracepointGroup[] tracepoints)
	{
		selectedTracepointsValue = tracepoints;
		OnPropertyChanged(nameof(SelectedTracepoints));

		SelectedTracepointsChanged?.Invoke(this, new TracepointsChangedEventArgs(tracepoints, origin, views));
	}

	public ITraceEvent[] SelectedEvents => selectedEvents;
	public bool SelectedTracepointsHaveNoEvents { get => m_SelectedTracepointsHaveNoEvents; private set => m_SelectedTracepointsHaveNoEvents = value; }

	public void SetSelectedEvents(GreekStage views, bool tracepointHasNoEvents, params ITraceEvent[] sel)
	{
		// The flag is stored before the equality check, so it updates even when the events are
		// unchanged and nothing is raised.
		SelectedTracepointsHaveNoEvents = tracepointHasNoEvents;
		if (EnumerableExtensions.SequenceEqual(selectedEvents, sel, null))
			return;

		selectedEvents = sel;
		OnPropertyChanged(nameof(SelectedEvents));

		SelectedEventsChanged?.Invoke(this, new TraceEventsChangedEventArgs(sel, views));

		OnPropertyChanged(nameof(CurrentEventLabel));
		OnPropertyChanged(nameof(CanNavigate));
		// The first event's group is pulled into the tracepoint selection unless it is already
		// there.
		var newTarget = sel?.TryGet(0)?.Tracepoint?.LogicalTracepoint;
		if (newTarget != null && !(SelectedTracepoints?.Contains(newTarget) == true))
			SetSelectedTracepoints(views == GreekStage.TracepointListView ? DiagnosticLevel.Medium : DiagnosticLevel.Low, views, newTarget);

		// A selection from elsewhere may land on another tracepoint, so the cached lookups are
		// dropped and rebuilt on the next Navigate.
		if (views != GreekStage.TracepointListView)
			m_eventsByStackPointer = m_eventsByProgramCounter = null;
		// Starting or stopping the timer is passed through TimestampNavigator rather than done
		// directly here.
		TimestampNavigator.InvokeOrDispatch(() => {
			if (CurrentEvent == null)
				m_updateTimer.Stop();
			else
				m_updateTimer.Start();
			}, ViewMode.Default);
	}

	public event EventHandler<TracepointsChangedEventArgs> SelectedTracepointsChanged;
	public event EventHandler<TraceEventsChangedEventArgs> SelectedEventsChanged;

	public ITextField AttachedEventList { get => attachedEventList;
		set {
			if (attachedEventList == value)
				return;
			var oldSelection = SelectedEvents;
			// The previous list is made writable again before it is replaced.
			attachedEventList?.SetReadOnly(false);
			attachedEventList = value;
			OnPropertyChanged(nameof(AttachedEventList));
			AttachedEventListChanged?.Invoke(this, EventArgs.Empty);
			// Clearing first makes the replay differ from the stored selection, so
			// SetSelectedEvents does not return early and handlers receive the selection again
			// with InitialSelection.
			if (!oldSelection.IsNullOrEmpty())
			{
				SetSelectedEvents(GreekStage.InitialSelection, false);
				SetSelectedEvents(GreekStage.InitialSelection, false, oldSelection);
			}
			value?.SetReadOnly(true);
		}
	}

	public event EventHandler AttachedEventListChanged;

}
