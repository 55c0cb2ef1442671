/*
 * Presents an opened trace file reader as a viewing session. It creates a navigator, tracks the
 * serial number of the first selected event and, when a tracepoint selection arrives with level
 * Medium, asks the host to go fuzzily to the first tracepoint's source location. The initial event
 * is built once from the starting serial. Stop, Start, AddListener, CreateReport,
 * GlobalStatusReporter, UpdateStatus and GetStatistics do nothing or return null or default
 * values. Dispose releases the reader only when ownership was granted, then raises Started.
 */
using System;
using System.Linq;
using ZalmeZa.Debugging.Tracing;
using ZalmeZa.FileFormats.TraceFiles;
using MeldeTia;

public class TraceViewingSession : ISimplifiedTraceViewingSession, ITracingSession, IDisposable
{
	TraceFileReader _traceFile;

	public string TraceFilePath
	{
		get { return _traceFile.filePath; }
	}

	public void Stop()
	{
	}

	public DefaultContext CreateReport()
	{
		return null;
	}

	readonly bool OwnsSourceTracepoints;
	protected int selectedEventSerial;
	readonly ITraceEventNavigator m_Navigator;
	ITracingGUIHost m_GUIHost;
	readonly ITraceSessionStopper m_Stopper;
	readonly ITraceEvent m_FirstEvent;

	/// <summary>
	/// takeOwnership decides whether Dispose releases the trace file reader; initialEventSerial
	/// seeds both the tracked selection and InitialEvent.
	/// </summary>
	public TraceViewingSession(TraceFileReader traceFile, TaskDispatcher dispatcher, bool takeOwnership, int initialEventSerial, ITraceSessionStopper stopper)
	{
		_traceFile = traceFile;
		OwnsSourceTracepoints = takeOwnership;
		selectedEventSerial = initialEventSerial;
		m_Stopper = stopper;

		m_Navigator = new TraceEventNavigator(dispatcher, false) ;
		
		m_Navigator.SelectedTracepointsChanged +=m_Navigator_SelectedTracepointGroupChanged;
		m_Navigator.SelectedEventsChanged += Navigator_SelectedEventsChanged;
		// Built once from the starting serial; later selection changes update selectedEventSerial
		// but not this event.
		m_FirstEvent = TraceNavigator.CreateEventAt(_traceFile, selectedEventSerial);
	}
	void Navigator_SelectedEventsChanged(object sender, TraceEventsChangedEventArgs e)
	{
		// An empty or null selection resets the tracked serial to 0.
		selectedEventSerial = e.FirstEvent?.SerialNumber ?? 0;
	}
	void m_Navigator_SelectedTracepointGroupChanged(object sender, TracepointsChangedEventArgs e)
	{
		// Only a change reported with level Medium triggers navigation, and nothing happens while
		// Host is unset.
		if(e.Action == DiagnosticLevel.Medium)
		{
			// Uses the first tracepoint of the first group; a null group or tracepoint list skips
			// navigation.
			var sourceTracepoint = e.FirstTracepoint?.Tracepoints?.FirstOrDefault();
			if(sourceTracepoint != null)
				Host?.GoToLocation(sourceTracepoint.SourceLocation, SearchMode.Fuzzy);
		}
	}


	public ITraceEventNavigator Navigator
	{ 
		get { return m_Navigator; }
	}

	public ITracingGUIHost Host
	{
		get { return m_GUIHost; }
		set { m_GUIHost = value; }
	}
	public ITraceSessionStopper Stopper
	{
		get { return m_Stopper; }
	}

	public ITraceEvent InitialEvent
	{
		get{ return m_FirstEvent; }
	}

	public OperationStatusReporter GlobalStatusReporter
	{
		get {return null;}
	}

	public IAddressResolver DataAnnotator
	{
		// The trace file header acts as the address resolver.
		get { return _traceFile.Header; }
	}

	public event EventHandler TracingStarted;

	public event EventHandler Started;
	public virtual void Dispose()
	{
		if (OwnsSourceTracepoints)
			DisposeHelper.Dispose(ref _traceFile);

		if (Started != null)
			Started(this, EventArgs.Empty);
	}

	public ISizedItem IterateAllEvents()
	{
		return _traceFile.Resolve(new EventFilterFactory.Empty(), null, null);
	}

	public void Start(bool forced)
	{
	}

	public StatusInfo UpdateStatus()
	{
		return default(StatusInfo);
	}

	public SourceLineSet GetStatistics()
	{
		return default(SourceLineSet);
	}

	public void AddListener(BaseHandler handler)
	{
	}
}

public class TraceEventsChangedEventArgs : EventArgs
{
	readonly ITraceEvent[] m_Events;
	readonly GreekStage m_Mode;

	public TraceEventsChangedEventArgs(ITraceEvent[] events, GreekStage mode)
	{
		m_Events = events;
		m_Mode = mode;
	}

	public ITraceEvent[] Events
	{
		get{ return m_Events; }
	}
	public ITraceEvent FirstEvent
	{
		// Returns null both when Events is null and when it is empty.
		get { return Events?.FirstOrDefault(); }
	}
	public GreekStage Context
	{
		get { return m_Mode; }
	}
}

public class TracepointsChangedEventArgs : EventArgs
{
	readonly ITracepointGroup[] m_Tracepoints;
	readonly DiagnosticLevel m_ChangeReason;
	readonly GreekStage m_Context;
	public TracepointsChangedEventArgs(ITracepointGroup[] tracepoints, DiagnosticLevel changeReason, GreekStage context)
	{ 
		m_Tracepoints = tracepoints;
		m_ChangeReason = changeReason;
		m_Context=context;
	}
	public ITracepointGroup[] Tracepoints
	{
		get { return m_Tracepoints; }
	}

	public ITracepointGroup FirstTracepoint
	{
		get
		{
			// A null tracepoint array yields null instead of throwing.
			var t = Tracepoints;
			if (t == null)
				return null;
			return t.FirstOrDefault();
		}
	}

	public DiagnosticLevel Action
	{
		get { return m_ChangeReason; }
	}

	public GreekStage Context
	{
		get { return m_Context; }
	}
}
public class LocatorChangedEventArgs : EventArgs
{
	public readonly AlternateMode Target;
	public readonly ConnectionMode Value;
	public LocatorChangedEventArgs(AlternateMode target, ConnectionMode value)
	{
		Target = target;
		Value = value;
	}
}
public struct StatusInfo
{
	public string Message;
	public DateTime Timestamp;
	public StatusInfo(string text, DateTime ts)
	{
		Message = text;
		Timestamp = ts;
	}
	public override string ToString()
	{
		// Only the message is shown; the timestamp is left out.
		return Message;
	}
}
