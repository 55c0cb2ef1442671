/*
 * Connects one GDB session to the IDE's debugger front end and turns GDB session events into
 * StateChanged notifications. The constructor creates the launcher and the GDB session and output
 * tool windows, and it subscribes to session events. StartSession must run next, because it starts
 * GDB and sets _Process, which most other members use. While the target is stopped, GetStopState
 * returns a cached StopState and rebuilds it whenever the shared _StopCounter changes. That state
 * serves threads, frames, memory, disassembly, stepping and expressions, and the nested classes
 * provide breakpoints, evaluation and stop descriptions. _Lock guards the stopped flag, the
 * counter snapshot and the last stop event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BSPEngine;
using MeldeTia;
using MeldeTia.Tools;
using Dravidor.IDE.GUI.ToolWindows;
using Dravidor.ProjectSystem.VisualGDB;
using DravidorDevGUI;
using ZalmeZa.Debugging;
using ZalmeZa.Documents;
using ZalmeZa.FileFormats.TraceFiles;
using ZalmeZa.Tools;
using VisualGDB.GUI.Portable.Debugging;
using VisualGDBExpressions;
using VisualGDBExtensibility;

public class GdbDebugSession : GdbSessionControllerBase, IDisposable
{
	VisualGDBProject _Project;
	GdbSession _Session;
	VisualGDB.GUI.Portable.Debugging.GDBSessionToolControl.ModelImpl _GDBSessionModel;
	readonly Dispatcher _Dispatcher;
	readonly LiveWatchSession _LiveWatchSession;
	/// <summary>
	/// Set on the first stop event. CreateErrorInfo attaches a session log report only while
	/// neither this flag nor _SteppingConfigured is set, or when the session failed or an exception
	/// was passed.
	/// </summary>
	bool _StopEventReceived;
	/// <summary>
	/// Set once SetStepping has run. Until then, RefreshState forces source-line stepping on every
	/// refresh.
	/// </summary>
	bool _SteppingConfigured;
	/// <summary>
	/// Set when the process exits with a positive exit code. RefreshState folds it into
	/// _SessionFailed.
	/// </summary>
	bool _ExitedWithError;
	bool _AsyncModeRequested;
	/// <summary>
	/// The StopState last handed out, tagged with the counter value it was built for. It is cleared
	/// whenever GetStopState finds the target running or exited.
	/// </summary>
	StopState _StopState;
	GdbProcess _Process;
	StopEvent _LastStopEvent;
	/// <summary>
	/// Version number for stop state. It rises on every stop, on invalidating refreshes and in
	/// PrepareStepTo, so a StopState whose stored value differs is stale and gets rebuilt.
	/// </summary>
	int _StopCounter;
	/// <summary>
	/// Set by PrepareStepTo. A new StopState uses it as the top frame only while its stored counter
	/// still equals the current one.
	/// </summary>
	StepLocation _StepLocation;
	VisualGDB.GUI.Portable.ToolWindows.CombinedOutputToolControl.ControllerImpl _OutputViewController;
	bool _DelayedThreadLoading;
	/// <summary>
	/// Computed by RefreshState and passed on to DebugSessionException by CreateErrorInfo.
	/// </summary>
	bool _SessionFailed;
	/// <summary>
	/// Only present for embedded targets. It supplies the optional stop address shown with each
	/// StopState.
	/// </summary>
	EntryPointLocator _EntryPointLocator;
	readonly object _Lock = new object();
	/// <summary>
	/// Starts as true and is flipped by OnSessionStopped and OnProcessResumed under _Lock.
	/// </summary>
	bool _IsStopped = true;

	/// <summary>
	/// All handlers are attached and the tool windows are created before StartSession calls Start,
	/// so the windows and handlers exist before GDB produces any event.
	/// </summary>
	public GdbDebugSession(VisualGDBProject project, DebugSessionStartMode startMode)
	{
		_Project = project;
		_Dispatcher = _Project.Context.Dispatcher;
		_LiveWatchSession = new LiveWatchSession(_Dispatcher, new VisualGDBExtensibility.LiveWatch.TaskScheduler(_Dispatcher), new VisualGDBExtensibility.LiveWatch.SettingsProvider(), null);
		_Session = _Project.CreateDebugLauncher(startMode, _LiveWatchSession);
		_Session.Stopped += OnSessionStopped;
		_Session.SessionEnding += OnSessionEnding;
		_Session.BreakpointsBound += OnBreakpointsBound;
		_Session.ProgramOutputReceived += OnProgramOutputReceived;
		_GDBSessionModel = _Project.Context.Host.ToolWindows.CreateToolWindow<PortableVisualGDBDebugToolWindowType, VisualGDB.GUI.Portable.Debugging.GDBSessionToolControl.ModelImpl>(PortableVisualGDBDebugToolWindowType.GDBSession, ToolWindowShowMode.Default, null);
		_GDBSessionModel.SetSessionWrapperFromGUIThread(_Session.SessionWrapper);
		_GDBSessionModel.OnSessionStarting(_Session);
		_OutputViewController = _Project.Context.Host.ToolWindows.CreateToolWindow<PortableVisualGDBToolWindowType, VisualGDB.GUI.Portable.ToolWindows.CombinedOutputToolControl.ControllerImpl>(PortableVisualGDBToolWindowType.CombinedOutput, ToolWindowShowMode.Default, null);
		_DelayedThreadLoading = _Project.Context.Configuration.Common.Debug.EnableDelayedVirtualThreadLoading;
	}

	void OnProgramOutputReceived(object sender, ProgramOutputEventArgs e)
	{
	}

	/// <summary>
	/// The breakpoint recovers its BreakpointImpl through the tag that the BreakpointImpl
	/// constructor sets on the GDB handle. Entries with no tag or with another tag type, such as a
	/// fallback breakpoint, are skipped. One BreakpointsBound event carries every refreshed
	/// breakpoint, and no event is raised when none matched.
	/// </summary>
	void OnBreakpointsBound(object sender, BreakpointBindingEventArgs e)
	{
		List<IDebuggerBreakpoint> updated = new List<IDebuggerBreakpoint>();
		var entries = e.Breakpoints ?? Array.Empty<BreakpointBindingEventArgs.Entry>();
		for (int i = 0; i < entries.Length; i++)
		{
			var breakpoint = entries[i].Breakpoint?.GetTag() as GdbBreakpointManager.BreakpointImpl;
			if (breakpoint != null)
			{
				breakpoint.RefreshBindings();
				updated.Add(breakpoint);
			}
		}
		if (updated.Count > 0)
			StateChanged?.Invoke(this, new SessionControllerEvent.BreakpointsBound(updated.ToArray()));
	}

	void OnSessionEnding(object sender, SessionEndingEventArgs e)
	{
		StateChanged?.Invoke(this, new SessionControllerEvent.SessionEnding());
	}

	/// <summary>
	/// Runs when GDB reports a stop. The flag, the event and the counter are updated together under
	/// _Lock so GetStopState reads a consistent snapshot. Interlocked is still used because
	/// PrepareStepTo and RaiseStateRefresh bump the counter without the lock. An exit stop raises
	/// ProcessExited instead of Stopped, and only a positive exit code counts as an error.
	/// </summary>
	void OnSessionStopped(object sender, StopEvent e)
	{
		lock (_Lock)
		{
			_IsStopped = true;
			_StopEventReceived = true;
			_LastStopEvent = e;
			System.Threading.Interlocked.Increment(ref _StopCounter);
		}
		if (e.Reason is GdbStopReason.Exited)
		{
			if ((e.Record as MIRecord)?.ExitCode > 0)
				_ExitedWithError = true;

			StateChanged?.Invoke(this, new SessionControllerEvent.ProcessExited());
			return;
		}
		StateChanged?.Invoke(this, new SessionControllerEvent.Stopped());
	}

	public event TypedEventHandler<GdbSessionControllerBase, SessionControllerEvent> StateChanged;

	public void Dispose()
	{
		_LiveWatchSession?.Dispose();
		DisposeHelper.Dispose(ref _Session);
	}

	/// <summary>
	/// Must run after the constructor and before any call that uses _Process. Start launches GDB,
	/// and a missing process is reported as a failed start. The resume callback keeps _IsStopped
	/// accurate, and the live watch session is bound to the same session wrapper. Non-embedded
	/// targets leave _EntryPointLocator null, so stop states then carry no stop address.
	/// </summary>
	public SessionActivationResult StartSession()
	{
		_Session.Start();
		_Process = _Session.SessionWrapper.GetProcess() ?? throw new Exception("Failed to start the GDB session");
		_Process.NotifyOnResume(OnProcessResumed);

		if (_DelayedThreadLoading)
			_Process.EnableDelayedThreadLoading(true);

		ProcessId = _Process.GetStopInfo().ProcessId;
		_LiveWatchSession.Initialize(_Session.SessionWrapper);
		_EntryPointLocator = (_Session?.SessionWrapper?.EssentialInformation?.Target as EmbeddedTargetInformation)?.CreateEntryPointLocator();
		_EntryPointLocator?.Start();
		return _Session.ActivationEvent;
	}

	/// <summary>
	/// Clearing the flag makes GetStopState return null until the next stop event, even if a stale
	/// StopState is still cached.
	/// </summary>
	void OnProcessResumed(GdbProcessControl process, ResumeReason reason)
	{
		lock (_Lock)
		{
			_IsStopped = false;
		}
		StateChanged?.Invoke(this, new SessionControllerEvent.Resumed());
	}

	public void SetStepping(SteppingMode mode)
	{
		_SteppingConfigured = true;
		_Session.SetInstructionStepping(mode == SteppingMode.Instruction);
	}

	public void RequestInterrupt()
	{
		_Session.Interrupt();
	}

	public int? ProcessId { get; private set; }

	/// <summary>
	/// Marks the session as failed when GDB is in the Failed state or the process exited with a
	/// positive code. Unless SetStepping has run, instruction stepping is switched off on each
	/// refresh.
	/// </summary>
	public void RefreshState()
	{
		_SessionFailed = _Session?.GetState() == GdbSessionState.Failed || _ExitedWithError;
		if (!_SteppingConfigured)
			_Session.SetInstructionStepping(false);
	}

	/// <summary>
	/// RebindFile passes true so the next GetStopState rebuilds its frames with the new path
	/// mapping. PrepareStepTo passes false because it has already bumped the counter itself.
	/// </summary>
	void RaiseStateRefresh(bool invalidateStopState)
	{
		if (invalidateStopState)
			System.Threading.Interlocked.Increment(ref _StopCounter);
		StateChanged?.Invoke(this, new SessionControllerEvent.Refresh());
	}

	ulong ResolveAddress(LocationRequest request)
	{
		if (request is LocationRequest.ByAddress byAddress)
			return byAddress.Address;

		if (request is LocationRequest.ByLocation byLocation)
		{
			ulong? address = byLocation.Location?.Address;
			if (address.HasValue)
				return address.Value;

			if (byLocation.Location is ISourceCodeLocation sourceCodeLocation)
			{
				DebuggerSourceLocation sourceLocation = sourceCodeLocation.Location;
				if (sourceLocation.IsValid && _Process.TryGetAddressRange(sourceLocation.File.FullPath, sourceLocation.OneBasedLine, out ulong start, out _))
					return start;
			}
		}
		else if (request is LocationRequest.ByExpression byExpression)
		{
			if (_Process.TryEvaluateULong(byExpression.Expression, out ulong value, -1, -1))
				return value;
			if (_Process.TryEvaluateULong("&(" + byExpression.Expression + ")", out value, -1, -1))
				return value;
			throw new Exception("Could not determine address of '" + byExpression.Expression + "'");
		}
		else if (request is LocationRequest.BySourceLine bySourceLine && _Process.TryGetAddressRange(bySourceLine.File.FullPath, bySourceLine.ZeroBasedLine + 1, out ulong lineAddress, out _))
		{
			return lineAddress;
		}
		throw new Exception("Could not determine address for the requested location");
	}

	/// <summary>
	/// Keeps both the host document path, for display, and the raw target path, which RebindFile
	/// uses to add a path mapping.
	/// </summary>
	FileLocation CreateFileLocation(RawSourceFilePath file, int line, ulong? address)
	{
		return new FileLocation(this, MapToDocument(file), line, address, file);
	}

	RawSourceFilePath MapToRawPath(DocumentPath path)
	{
		return _Session.MapToTargetPath(path.FullPath);
	}

	RawSourceLocation CreateRawLocation(DocumentPath path, int line)
	{
		return new RawSourceLocation(MapToRawPath(path), line);
	}

	/// <summary>
	/// An invalid raw path maps to a default DocumentPath instead of calling the path mapper.
	/// </summary>
	DocumentPath MapToDocument(RawSourceFilePath file)
	{
		if (!file.IsValid)
			return default(DocumentPath);
		return new DocumentPath(_Session.MapToHostPath(file), null, null);
	}

	/// <summary>
	/// Opens a breakpoint update scope on the process, and only the returned manager's Dispose
	/// closes it. Callers must therefore dispose the handler to end the batch. A null scope is
	/// reported as an exception.
	/// </summary>
	public IBreakpointHandler CreateBreakpointHandler(BreakpointHandlerOptions options)
	{
		BreakpointUpdateScope scope = _Session.SessionWrapper.GetProcess().BeginBreakpointUpdate(false) ?? throw new Exception("Failed to request session break");
		return new GdbBreakpointManager(this, scope);
	}

	public void SetAsyncBreak(bool enabled)
	{
		_AsyncModeRequested = true;
		_Session.SetAsyncMode(enabled);
	}

	/// <summary>
	/// Takes a snapshot under _Lock and then also asks the process itself, so a running or exited
	/// target yields null and drops the cache. Otherwise the cached state is reused while its
	/// counter matches. For example, a state built at counter 5 is replaced once a stop raises the
	/// counter to 6. Entry point locator errors are swallowed, which leaves the stop address null.
	/// </summary>
	public IStopState GetStopState(StopStateRequest request)
	{
		int counter;
		StopEvent stopEvent;
		bool stopped;
		lock (_Lock)
		{
			stopped = _IsStopped;
			counter = _StopCounter;
			stopEvent = _LastStopEvent;
		}
		if (!stopped || _Process.HasExited() || !_Process.IsStopped())
		{
			_StopState = null;
			return null;
		}

		if (_StopState?.ThreadIndex != counter)
		{
			ulong? stopAddress = null;
			try
			{
				stopAddress = _EntryPointLocator?.GetStopAddress(_Process);
			}
			catch
			{
			}
			_StopState = new StopState(this, counter, stopEvent, _StepLocation, stopAddress);
		}
		return _StopState;
	}

	/// <summary>
	/// Operator precedence groups this as (no stop and no stepping configured) or failed or
	/// exception. A log report is therefore gathered when the session never reached a stop, or
	/// whenever something went wrong. Null is returned only when there is neither an exception nor
	/// a report.
	/// </summary>
	public IErrorInfo CreateErrorInfo(Exception exception)
	{
		SessionReport report = null;
		if (!_StopEventReceived && !_SteppingConfigured || (_SessionFailed || exception != null))
			report = _Session?.SessionWrapper?.GetLog()?.CreateReport(null);

		if (exception == null && report == null)
			return null;
		return new DebugSessionException(exception, report, _SessionFailed);
	}

	/// <summary>
	/// Translates front-end breakpoint requests into GDB breakpoints within one update scope, and
	/// validates that incoming objects are its own types.
	/// </summary>
	class GdbBreakpointManager : IBreakpointHandler, IDisposable
	{
		readonly GdbProcess _Process;
		readonly GdbDebugSession _Owner;
		BreakpointUpdateScope _UpdateScope;

		public GdbBreakpointManager(GdbDebugSession owner, BreakpointUpdateScope updateScope)
		{
			_Process = owner._Session.SessionWrapper.GetProcess();
			_Owner = owner;
			_UpdateScope = updateScope;
		}

		/// <summary>
		/// Each request kind maps to one GDB spec. A source breakpoint needs a file that maps to a
		/// valid target path, or it throws. A data breakpoint watches its expression or, failing
		/// that, the dereferenced known address, so 0x2000 becomes "*0x00002000". An assembly
		/// location uses symbol plus offset, with the offset cast to int, or else a bare address.
		/// Request kinds not listed return null, and no GDB breakpoint is created for them.
		/// </summary>
		public IDebuggerBreakpoint CreateBreakpoint(PortableBreakpointRequest request, BasicBreakpointConfiguration configuration, BreakpointContext context)
		{
			BreakpointSpec spec = null;
			if (request is PortableBreakpointRequest.BySourceLocation bySource)
			{
				if (!_Owner.MapToRawPath(bySource.Location.File).IsValid)
					throw new Exception("Invalid breakpoint file: " + bySource.Location.File.ToString());

				spec = new BreakpointSpec.Source(_Owner.CreateRawLocation(bySource.Location.File, bySource.Location.OneBasedLine), bySource.Location.File.FullPath);
			}
			else if (request is PortableBreakpointRequest.BySymbol bySymbol)
			{
				spec = new BreakpointSpec.Symbol(bySymbol.SymbolName, 0, false);
			}
			else if (request is PortableBreakpointRequest.Data data)
			{
				if (data.Expression != null)
					spec = new BreakpointSpec.Watch(data.Expression);
				else
					spec = new BreakpointSpec.Watch(string.Format("*0x{0:x8}", data.KnownAddress.Value));
			}
			else if (request is PortableBreakpointRequest.ByAssemblyLocation byAssembly)
			{
				if (byAssembly.SymbolName != null)
					spec = new BreakpointSpec.Symbol(byAssembly.SymbolName, (int)byAssembly.Offset, false);
				else
					spec = new BreakpointSpec.Address(byAssembly.Offset, false);
			}

			if (spec != null)
			{
				GdbBreakpoint created = _Owner._Session.CreateBreakpoint(spec);
				BreakpointImpl impl = new BreakpointImpl(_Owner, created, request, context);
				// The initial configuration goes through the same diff-based path as later
				// updates.
				impl.ApplyConfiguration(configuration);
				return impl;
			}
			return null;
		}

		/// <summary>
		/// Deleting the GDB handle removes the breakpoint. The wrapper keeps no other registration.
		/// </summary>
		public void RemoveBreakpoint(IDebuggerBreakpoint breakpoint)
		{
			if (!(breakpoint is BreakpointImpl impl))
				throw new ArgumentException("Invalid breakpoint type: " + breakpoint?.GetType()?.Name);
			impl.Handle.Delete();
		}

		public void UpdateBreakpoint(IDebuggerBreakpoint breakpoint, BasicBreakpointConfiguration configuration)
		{
			if (!(breakpoint is BreakpointImpl impl))
				throw new ArgumentException("Invalid breakpoint type: " + breakpoint?.GetType()?.Name);
			impl.ApplyConfiguration(configuration);
		}

		public void SetBoundBreakpointState(IDebuggerBreakpoint breakpoint, IBoundBreakpoint boundBreakpoint, bool enabled)
		{
			if (!(boundBreakpoint is BoundBreakpoint bound))
				throw new ArgumentException("Invalid bound breakpoint type: " + boundBreakpoint?.GetType()?.Name);
			bound.SetEnabled(enabled);
		}

		public void Dispose()
		{
			((IDisposable)_UpdateScope).Dispose();
		}

		/// <summary>
		/// Snapshot of one resolved location of a code breakpoint. The enabled state, source or
		/// address location, description and address are read once when it is built, and
		/// RefreshBindings replaces the whole set.
		/// </summary>
		class BoundBreakpoint : IBoundBreakpoint
		{
			BreakpointImpl _Breakpoint;
			readonly BreakpointLocation _Binding;
			readonly IOffsetHolder _Location;
			readonly string _Description;
			readonly string _Detail;
			readonly ulong _Address;

			public BoundBreakpoint(BreakpointImpl breakpoint, BreakpointLocation binding)
			{
				_Breakpoint = breakpoint;
				_Binding = binding;
				IsEnabled = binding.IsEnabled();
				// Locations without valid source information are shown as a plain address.
				if (binding.GetSourceLocation().IsValid)
					_Location = breakpoint.Owner.CreateFileLocation(binding.GetSourceLocation().File, binding.GetSourceLocation().OneBasedLine, binding.GetAddress());
				else
					_Location = new AddressLocation(binding.GetAddress());
				_Description = binding.GetDescription();
				_Address = binding.GetAddress();
			}

			public IOffsetHolder Location => _Location;
			public string Description => _Description;
			public string Detail => _Detail;
			public bool IsEnabled { get; set; }
			public ulong Address => _Address;

			/// <summary>
			/// Changes GDB first, then the cached flag, so the flag follows what was sent.
			/// </summary>
			public void SetEnabled(bool enabled)
			{
				_Binding.SetEnabled(enabled);
				IsEnabled = enabled;
			}
		}

		/// <summary>
		/// Front-end view of one GDB breakpoint. Tagging the handle with this object lets stop
		/// events and binding events map back to it. Only code breakpoints have bound locations and
		/// hit counts. For other kinds, such as watches, HitCount reads 0, its setter does nothing
		/// and BoundLocations stays null.
		/// </summary>
		internal class BreakpointImpl : IDebuggerBreakpoint
		{
			GdbDebugSession _Owner;
			BasicBreakpointConfiguration _Configuration;
			GdbCodeBreakpoint _CodeBreakpoint;
			public readonly GdbBreakpoint Handle;
			readonly PortableBreakpointRequest _Request;
			readonly BreakpointContext _Context;
			BoundBreakpoint[] _BoundLocations;

			public GdbDebugSession Owner => _Owner;

			public BreakpointImpl(GdbDebugSession owner, GdbBreakpoint handle, PortableBreakpointRequest request, BreakpointContext context)
			{
				_Owner = owner;
				Handle = handle;
				_Request = request;
				_Context = context;
				handle.SetTag(this);
				_CodeBreakpoint = handle as GdbCodeBreakpoint;
				if (_CodeBreakpoint != null)
					RefreshBindings();
			}

			public PortableBreakpointRequest Request => _Request;
			public BreakpointContext Context => _Context;

			public int HitCount
			{
				get => _CodeBreakpoint?.GetHitCount() ?? 0;
				set
				{
					if (_CodeBreakpoint != null)
						_CodeBreakpoint.SetHitCount(value);
				}
			}

			public IBoundBreakpoint[] BoundLocations => _BoundLocations;

			/// <summary>
			/// Compares each setting with the previously applied configuration and sends only the
			/// changes to GDB. Condition and pass count apply only to code breakpoints, but the
			/// whole new configuration is still stored as the baseline.
			/// </summary>
			internal void ApplyConfiguration(BasicBreakpointConfiguration configuration)
			{
				if (configuration.IsDisabled != _Configuration.IsDisabled)
					Handle.SetEnabled(!configuration.IsDisabled);

				if (Handle is GdbCodeBreakpoint codeBreakpoint)
				{
					if (configuration.Condition != _Configuration.Condition)
						codeBreakpoint.SetCondition(configuration.Condition.Condition, configuration.Condition.OnlyWhenChanged);
					if (configuration.PassCount != _Configuration.PassCount)
						codeBreakpoint.SetPassCount(configuration.PassCount.Mode, configuration.PassCount.Count);
				}
				_Configuration = configuration;
			}

			/// <summary>
			/// Rebuilds every BoundBreakpoint from GDB's current locations, and a null location
			/// list yields an empty array. OnBreakpointsBound calls it again when GDB reports new
			/// bindings.
			/// </summary>
			internal void RefreshBindings()
			{
				if (_CodeBreakpoint != null)
					_BoundLocations = DataExtensions.ArraySelect<BreakpointLocation, BoundBreakpoint>(_CodeBreakpoint.GetLocations() ?? Array.Empty<BreakpointLocation>(), location => new BoundBreakpoint(this, location));
			}

			/// <summary>
			/// Matches by exact address, as read from the stop record's frame.addr. It returns null
			/// when no binding matches or when bindings were never built.
			/// </summary>
			public IBoundBreakpoint FindBoundAt(ulong address)
			{
				BoundBreakpoint[] bound = _BoundLocations;
				if (bound == null)
					return null;
				return bound.FirstOrDefault(b => b.Address == address);
			}
		}
	}

	/// <summary>
	/// Source location of a frame or breakpoint, linked to the raw GDB path it came from.
	/// </summary>
	class FileLocation : AddressLocation, IFileLocation, ISourceCodeLocation
	{
		readonly GdbDebugSession _Owner;
		readonly DebuggerSourceLocation _Location;
		RawSourceFilePath _RawPath;

		public FileLocation(GdbDebugSession owner, DocumentPath document, int line, ulong? address, RawSourceFilePath rawPath)
			: base(address)
		{
			_Owner = owner;
			_Location = new DebuggerSourceLocation(document, line);
			_RawPath = rawPath;
		}

		public DebuggerSourceLocation Location => _Location;

		public string FilePath => _RawPath.Path;

		/// <summary>
		/// Adds a mapping from the raw target path to the chosen host file, then forces a
		/// stop-state rebuild so frames pick up the new mapping.
		/// </summary>
		public void RebindFile(DocumentPath newPath)
		{
			_Owner._Session.SessionWrapper.GetPathMapper()?.AddMapping(_RawPath, newPath.FullPath);
			_Owner.RaiseStateRefresh(true);
		}
	}

	/// <summary>
	/// Target location recorded by PrepareStepTo. Its ThreadIndex holds the stop counter value from
	/// that call, not a thread number, and StopState compares it with its own counter.
	/// </summary>
	class StepLocation : FileLocation
	{
		public readonly int ThreadIndex;

		public StepLocation(GdbDebugSession owner, DocumentPath document, int line, ulong? address, int threadIndex)
			: base(owner, document, line, address, default(RawSourceFilePath))
		{
			ThreadIndex = threadIndex;
		}
	}

	/// <summary>
	/// Wraps one GDB thread together with its last known ThreadInfo. The thread may start empty and
	/// is then fetched lazily.
	/// </summary>
	class ThreadHandle : IDebuggedThread
	{
		GdbThread _Thread;
		ThreadInfo _Info;

		public ThreadHandle(GdbThread thread, ThreadInfo info = default)
		{
			_Thread = thread;
			_Info = info;
		}

		/// <summary>
		/// A handle without a GDB thread reports thread number 1.
		/// </summary>
		public int GetThreadNumber()
		{
			return _Thread?.GetId() ?? 1;
		}

		/// <summary>
		/// Compares references only, so GetThreads reuses the stop thread's handle to keep it
		/// matching.
		/// </summary>
		public bool IsSameThread(IDebuggedThread other)
		{
			return other == this;
		}

		public override string ToString()
		{
			if (_Thread != null)
				return string.Format("Thread #{0}", _Thread.GetId());
			return "Initial thread";
		}

		/// <summary>
		/// Returns the stored info, which stays default until the constructor or UpdateThreadInfo
		/// provides it.
		/// </summary>
		internal ThreadInfo GetThreadInfo(GdbSession session, IRequestTag tag)
		{
			return _Info;
		}

		/// <summary>
		/// When no thread is held, it asks the session for thread -99 and caches the result.
		/// UpdateThreadInfo later recognises that id and replaces it.
		/// </summary>
		internal GdbThread GetGdbThread(GdbSession session, IRequestTag tag)
		{
			return _Thread ?? (_Thread = session.GetThread(-99));
		}

		internal IStackFrame[] GetStackFrames(GdbSession session, StackFrameOptions options, int startFrame, int frameCount, IRequestTag tag)
		{
			return GetGdbThread(session, tag).GetStackFrames(options, startFrame, frameCount, tag);
		}

		/// <summary>
		/// Requires a held thread. A thread with id -99 is first swapped for the process's current
		/// thread, and then the matching info is stored. If the swap found no match but GDB lists
		/// exactly one thread, that thread is adopted. For example, current id 3 with a list of [1]
		/// adopts thread 1.
		/// </summary>
		internal void UpdateThreadInfo(GdbSession session, ThreadInfo[] threads, IRequestTag tag)
		{
			bool replacedPlaceholder = false;
			bool found = false;
			if (_Thread.GetId() == -99)
			{
				int currentThreadId = session.SessionWrapper.GetProcess().GetCurrentThreadId();
				_Thread = session.GetThread(currentThreadId);
				replacedPlaceholder = true;
			}

			foreach (ThreadInfo info in threads ?? Array.Empty<ThreadInfo>())
			{
				if (info.Id == _Thread?.GetId())
				{
					_Info = info;
					found = true;
					break;
				}
			}

			if (replacedPlaceholder && !found && !DataExtensions.IsNullOrEmpty(threads) && threads.Length == 1)
			{
				_Thread = session.GetThread(threads[0].Id);
				_Info = threads[0];
			}
		}

		/// <summary>
		/// Matches on the stored info's id, so it only works after the info has been filled in.
		/// </summary>
		internal bool MatchesId(int id)
		{
			return _Info.Id == id;
		}
	}

	/// <summary>
	/// Serves expression requests for one stop. Every expression object must be an ExpressionNode
	/// and every frame a StopState.StackFrameHandle, and anything else throws.
	/// </summary>
	class ExpressionEvaluator : IExpressionEvaluator
	{
		readonly GdbDebugSession _Owner;

		public ExpressionEvaluator(GdbDebugSession owner)
		{
			_Owner = owner;
		}

		public void ValidateExpression(IExpressionObject expression)
		{
			if (!(expression is ExpressionNode))
				throw new Exception("Invalid expression object");
		}

		public IChildEnumerator CreateChildEnumerator(IExpressionObject expression)
		{
			return new ChildEnumerator(this, expression as ExpressionNode ?? throw new Exception("Invalid expression object"));
		}

		/// <summary>
		/// The frame handle builds its GDB frame on first use, and that frame creates the
		/// evaluation context. A null expression from GDB becomes an exception.
		/// </summary>
		public IExpressionValue CreateExpression(IRequestTag tag, IStackFrameHandle frame, string text, ExpressionOptions options)
		{
			IStackFrame stackFrame = (frame as StopState.StackFrameHandle ?? throw new Exception("Missing stack frame")).GetFrame(_Owner._Session);
			ExpressionEvaluatorStateProvider context = _Owner._Session.CreateExpressionContext(stackFrame);
			IExpression expression = context.CreateExpression(text, 10, null, null);
			if (expression == null)
				throw new Exception("Failed to create a GDB expression");
			return ExpressionNode.Build(expression, context, null);
		}

		/// <summary>
		/// AdaptTag scopes the GDB calls to the caller's request tag. GDB's error text is used when
		/// one is given.
		/// </summary>
		public void SetExpressionValue(IExpressionObject expression, string value, IRequestTag tag)
		{
			ExpressionNode node = expression as ExpressionNode ?? throw new Exception("Invalid expression object");
			using (_Owner._Process.AdaptTag(tag))
			{
				if (!node.Expression.TrySetValue(value, out string error))
					throw new Exception(error ?? "Failed to set expression value");
			}
		}

		/// <summary>
		/// Resolves the address once and adds only the parts requested by the flags. Symbol size
		/// stays -1 unless a symbol was found and its size asked for. The memory region name comes
		/// only from an embedded target's effective memory map, and any lookup failure there leaves
		/// it null.
		/// </summary>
		public LocationInfo GetExpressionInfo(LocationRequest location, LocationInfoFlags flags, IRequestTag tag)
		{
			GdbProcess process = _Owner._Process;
			using (_Owner._Process.AdaptTag(tag))
			{
				string symbol = null;
				ulong? symbolOffset = null;
				int symbolSize = -1;
				ulong? address = null;
				string memoryName = null;
				ulong resolvedAddress = _Owner.ResolveAddress(location);

				if (flags.HasFlag(LocationInfoFlags.Symbol))
				{
					symbol = process.GetSymbolAtAddress(resolvedAddress, out ulong offset);
					symbolOffset = offset;
					if (symbol != null && flags.HasFlag(LocationInfoFlags.SymbolSize))
						symbolSize = process.GetSymbolSize(symbol, false);
				}

				if (flags.HasFlag(LocationInfoFlags.Address))
					address = resolvedAddress;

				if (flags.HasFlag(LocationInfoFlags.MemoryRegion))
				{
					if (_Owner._Session.SessionWrapper.EssentialInformation?.Target is EmbeddedTargetInformation target)
					{
						try
						{
							AdvancedMemoryMap memoryMap = ((LoadedBSP.LoadedMCU)target.MCU)?.ExpandedMCU?.GetEffectiveMemoryMap();
							memoryName = memoryMap?.FindMatchingMemory(resolvedAddress)?.Name;
						}
						catch
						{
						}
					}
				}

				return new LocationInfo(symbol, symbolOffset, address, memoryName, symbolSize);
			}
		}

		/// <summary>
		/// A null result is reported as unsupported. For non-nullable T this check never fires.
		/// </summary>
		public T GetDetail<T>(ExpressionDetail<T> detail, IRequestTag tag)
		{
			T value = detail.Fetch(tag);
			if (value != null)
				return value;
			throw new NotSupportedException("Failed to fetch expression detail");
		}

		/// <summary>
		/// Locals are returned as all of the frame's locals. For watches, each request is evaluated
		/// on its own: a null or throwing one is dropped, so the result can be shorter than the
		/// request list and its positions may not line up. Any other request kind throws.
		/// </summary>
		public IExpressionValue[] EvaluateWatches(IStackFrameHandle frame, VariableRequest request, IRequestTag tag)
		{
			IStackFrame stackFrame = (frame as StopState.StackFrameHandle ?? throw new Exception("Missing stack frame")).GetFrame(_Owner._Session);
			ExpressionEvaluatorStateProvider context = _Owner._Session.CreateExpressionContext(stackFrame);
			if (request is VariableRequest.Locals)
				return DataExtensions.ArraySelect<IExpression, IExpressionValue>(DataExtensions.EnsureNotNull(stackFrame.GetLocals()).OfType<IExpression>(), expression => ExpressionNode.Build(expression, context, null));

			if (request is VariableRequest.Watches watches)
			{
				List<IExpressionValue> results = new List<IExpressionValue>();
				foreach (WatchExpressionRequest watch in watches.Requests ?? Array.Empty<WatchExpressionRequest>())
				{
					try
					{
						IExpression expression = context.CreateExpression(watch.EvaluatableExpression, 10, null, null);
						if (expression == null)
							continue;
						results.Add(ExpressionNode.Build(expression, context, null));
					}
					catch
					{
					}
				}
				return results.ToArray();
			}
			throw new NotSupportedException("Invalid bulk variable request");
		}

		public string GetTypeName(IExpressionObject expression, IRequestTag tag)
		{
			return (expression as ExpressionNode ?? throw new Exception("Invalid expression object")).Expression.Type;
		}

		public ulong? GetAddress(IExpressionObject expression, IRequestTag tag)
		{
			return (expression as ExpressionNode ?? throw new Exception("Invalid expression object")).EvaluateAddress(tag);
		}

		public long? GetSize(IExpressionObject expression, IRequestTag tag)
		{
			return (long)(expression as ExpressionNode ?? throw new Exception("Invalid expression object")).Expression.Size;
		}

		/// <summary>
		/// Looks up the definition of the parent's type, not the expression's own type, so a struct
		/// member points at its enclosing struct's definition. The first definition is used only if
		/// it is valid. A node without a parent, or no match, yields a default location.
		/// </summary>
		public DebuggerSourceLocation GetSourceLocation(IExpressionObject expression, IRequestTag tag)
		{
			string typeName = (expression as ExpressionNode ?? throw new Exception("Invalid expression object")).Parent?.Expression?.Type;
			if (typeName != null)
			{
				FileAndOneBasedLine[] definitions = _Owner._Process.FindTypeDefinitions(typeName);
				FileAndOneBasedLine? first = definitions == null ? default(FileAndOneBasedLine?) : definitions.FirstOrDefault();
				if (first.HasValue && first.Value.IsValid)
					return new DebuggerSourceLocation(_Owner.MapToDocument(new RawSourceFilePath(first.Value.File)), first.Value.Line);
			}
			return default(DebuggerSourceLocation);
		}

		/// <summary>
		/// Combines GDB convenience variables with target-specific ones for embedded targets, and
		/// returns null when the combined list is empty.
		/// </summary>
		public ConvenienceVariableList ListVariables(IStackFrameHandle frame, string[] names, IRequestTag tag)
		{
			IStackFrame stackFrame = (frame as StopState.StackFrameHandle ?? throw new Exception("Missing stack frame")).GetFrame(_Owner._Session);
			ExpressionEvaluatorStateProvider context = _Owner._Session.CreateExpressionContext(stackFrame);
			List<ConvenienceVariableList.Entry> variables = ConvenienceVariableParser.Parse(context.ListConvenienceVariables(16), name => new ConvenienceVariable(context, name)) ?? new List<ConvenienceVariableList.Entry>();
			if (_Owner._Session.SessionWrapper.EssentialInformation?.Target is EmbeddedTargetInformation target)
				target.AddTargetVariables(variables, names);
			if (variables.Count == 0)
				return null;
			return new ConvenienceVariableList(variables);
		}

		/// <summary>
		/// Returns false for variables this evaluator did not create. Assign itself always reports
		/// success after issuing the set.
		/// </summary>
		public bool SetConvenienceVariable(IConvenienceVariable variable, string value, IRequestTag tag)
		{
			return (variable as ConvenienceVariable)?.Assign(value, tag) ?? false;
		}

		/// <summary>
		/// Pages through an expression's children 100 at a time. The child count and the first
		/// range GDB returns with it are queried once and kept.
		/// </summary>
		class ChildEnumerator : IChildEnumerator, IDisposable
		{
			ExpressionEvaluator _Evaluator;
			readonly ExpressionNode _Parent;
			IExpressionChildProvider _Children;
			readonly ExpressionEvaluatorStateProvider _Context;
			int _NextIndex;
			const int PageSize = 100;
			ExpressionChildRange _FirstRange;
			int _ChildCount = -1;

			public ChildEnumerator(ExpressionEvaluator evaluator, ExpressionNode parent)
			{
				_Evaluator = evaluator;
				_Parent = parent;
				_Children = parent.Expression.Children;
				_Context = parent.Evaluator;
			}

			public void Dispose()
			{
			}

			/// <summary>
			/// -1 marks "not yet queried". An expression without a child provider counts as having
			/// 0 children.
			/// </summary>
			int GetChildCount()
			{
				if (_ChildCount == -1)
					_ChildCount = _Children?.QueryChildrenCount(out _FirstRange) ?? 0;
				return _ChildCount;
			}

			/// <summary>
			/// Returns the next page, or null at the end or when GDB returns no children. With 250
			/// children, the first call reuses the cached first range, or else queries 0 to 99.
			/// _NextIndex then becomes FirstChildIndex plus the returned count, here 100. The next
			/// calls query 100 to 199 and then 200 to 249, because min(100, 50) is 50, and the call
			/// after that returns null.
			/// </summary>
			public IExpressionValue[] NextChildren(IRequestTag tag)
			{
				using (_Evaluator._Owner._Process.AdaptTag(tag))
				{
					int count = GetChildCount();
					if (_NextIndex >= count)
						return null;

					ExpressionChildRange range = null;
					if (_NextIndex == 0)
						range = _FirstRange;
					if (range == null)
						range = _Children.QueryChildren(_NextIndex, Math.Min(PageSize, count - _NextIndex));
					if (range?.Children == null)
						return null;

					_NextIndex = range.FirstChildIndex + range.Children.Count;
					return DataExtensions.ArraySelect<IExpression, IExpressionValue>(range.Children, child => ExpressionNode.Build(child, _Context, _Parent));
				}
			}

			public IChildPage CreateRange(IRequestTag tag)
			{
				using (_Evaluator._Owner._Process.AdaptTag(tag))
				{
					return new ChildPage(this, GetChildCount(), _FirstRange, _Context);
				}
			}

			/// <summary>
			/// Random-access child view. The cached first range is reused only when start and count
			/// match it exactly, and any other request queries GDB. A negative child count is
			/// clamped to 0.
			/// </summary>
			class ChildPage : IChildPage
			{
				readonly ChildEnumerator _Enumerator;
				readonly int _ChildCount;
				readonly ExpressionChildRange _FirstRange;
				readonly ExpressionEvaluatorStateProvider _Context;

				public int StartIndex => _ChildCount;

				public ChildPage(ChildEnumerator enumerator, int childCount, ExpressionChildRange firstRange, ExpressionEvaluatorStateProvider context)
				{
					_Enumerator = enumerator;
					_ChildCount = Math.Max(0, childCount);
					_FirstRange = firstRange;
					_Context = context;
				}

				public IExpressionValue[] GetChildren(int start, int count, IRequestTag tag)
				{
					using (_Enumerator._Evaluator._Owner._Process.AdaptTag(tag))
					{
						ExpressionChildRange range;
						if (_FirstRange != null && start == _FirstRange.FirstChildIndex && count == _FirstRange.Children.Count)
							range = _FirstRange;
						else
							range = _Enumerator._Children.QueryChildren(start, count);

						if (range?.Children == null)
							return null;
						return DataExtensions.ArraySelect<IExpression, IExpressionValue>(range.Children, child => ExpressionNode.Build(child, _Context, _Enumerator._Parent));
					}
				}
			}
		}

		class ConvenienceVariable : IConvenienceVariable
		{
			ExpressionEvaluatorStateProvider _Context;
			string _Name;

			/// <summary>
			/// The name is stored without the GDB "$" prefix, and the prefix is added here.
			/// </summary>
			public string Expression => "$" + _Name;

			public ConvenienceVariable(ExpressionEvaluatorStateProvider context, string name)
			{
				_Context = context;
				_Name = name;
			}

			internal bool Assign(string value, IRequestTag tag)
			{
				_Context.SetConvenienceVariable(Expression, value);
				return true;
			}
		}
	}

	/// <summary>
	/// Stop description for a signal. Fatal signals get the error icon, others the event icon, and
	/// activating it opens the GDB session window.
	/// </summary>
	class SignalStopEntry : IStopEntryBase, IFrameAnnotation, IStopDescriptionSource, ITraceEventSource
	{
		public readonly GdbStopReason.Signal Event;
		readonly Enum _Icon;

		public SignalStopEntry(GdbStopReason.Signal signal)
		{
			Event = signal;
			if (Event.IsFatal)
				_Icon = StatusReportType.Error;
			else
				_Icon = GeneralizedSymbolType.Event;
		}

		public string Summary => Event.Description;
		public Enum Icon => _Icon;
		public bool CanActivate => true;

		public void Activate()
		{
			GdbSessionWindowTracker.Instance.TryGetWindow()?.Activate(default(GDBSessionActivationReason?));
		}

		public TraceEvent? GetTraceEvent()
		{
			return new TraceEvent(TraceEventIcon.Signal, Summary, 0, TraceEventFlags.None);
		}
	}

	/// <summary>
	/// Stop description for a hit on a known breakpoint. Its summary comes from the original
	/// request's stop-reason text.
	/// </summary>
	class BreakpointStopEntry : IStopEntryBase, IFrameAnnotation, IStopDescriptionSource, ITraceEventSource
	{
		GdbBreakpointManager.BreakpointImpl _Breakpoint;
		readonly GdbDebugSession _Owner;
		readonly string _Summary;
		readonly Enum _Icon;

		public BreakpointStopEntry(GdbBreakpointManager.BreakpointImpl breakpoint, GdbDebugSession owner)
		{
			_Breakpoint = breakpoint;
			_Owner = owner;
			_Summary = breakpoint?.Request.FormatStopReason(false);
			_Icon = DebuggerActionIcons.Breakpoint;
		}

		public string Summary => _Summary;
		public Enum Icon => _Icon;

		/// <summary>
		/// True only for non-source-based requests, and assembly-location requests are excluded
		/// even though they count as such.
		/// </summary>
		public bool CanActivate
		{
			get
			{
				if (_Breakpoint?.Request is PortableBreakpointRequest.ByAssemblyLocation)
					return false;
				return _Breakpoint?.Request is PortableBreakpointRequest.NonSourceBased;
			}
		}

		public void ShowBreakpointsWindow()
		{
			_Owner._Project.Context.Host.ToolWindows.ShowToolWindow(DebugToolWindowType.Breakpoints, ToolWindowShowMode.Activate);
		}

		void IStopEntryBase.Activate() => ShowBreakpointsWindow();

		public TraceEvent? GetTraceEvent()
		{
			// Uses the request's long stop-reason text, or "Breakpoint" when the entry has no
			// breakpoint.
			return new TraceEvent(TraceEventIcon.Breakpoint, _Breakpoint?.Request.FormatStopReason(true) ?? "Breakpoint", 0, TraceEventFlags.None);
		}
	}

	/// <summary>
	/// Used for breakpoint stops with no BreakpointImpl tag, either a fallback breakpoint with its
	/// function name or a completely unknown one.
	/// </summary>
	class UnknownBreakpointStopEntry : IStopEntryBase, IFrameAnnotation, IStopDescriptionSource, ITraceEventSource
	{
		readonly string _Summary;
		readonly Enum _Icon;

		public UnknownBreakpointStopEntry(string summary = null)
		{
			_Summary = summary ?? "Triggered an unknown breakpoint";
			_Icon = DebuggerActionIcons.Breakpoint;
		}

		public string Summary => _Summary;
		public Enum Icon => _Icon;
		public bool CanActivate => true;

		public TraceEvent? GetTraceEvent()
		{
			return new TraceEvent(TraceEventIcon.Breakpoint, "Unknown Breakpoint", 0, TraceEventFlags.None);
		}

		public void Activate()
		{
		}
	}

	/// <summary>
	/// Marks a stop at the program's entry point, and also implements IEntryPointStop.
	/// </summary>
	class EntryPointStopEntry : IStopEntryBase, IFrameAnnotation, IStopDescriptionSource, ITraceEventSource, IEntryPointStop
	{
		public string Summary => "Entry point reached";
		public Enum Icon => DebuggerActionIcons.Breakpoint;
		public bool CanActivate => true;

		public TraceEvent? GetTraceEvent()
		{
			return new TraceEvent(TraceEventIcon.StepIn, "Entry Point", 0, TraceEventFlags.None);
		}

		public void Activate()
		{
		}

		public override string ToString()
		{
			return "Entry point";
		}
	}

	/// <summary>
	/// Snapshot of one stop, built by GetStopState and stamped with the stop counter at that time,
	/// which is exposed as ThreadIndex. It is reused until the counter changes, and it reads
	/// thread, frame and memory data from the process on demand.
	/// </summary>
	class StopState : IStopState, IAsyncTaskSource
	{
		readonly GdbDebugSession _Owner;
		readonly GdbProcess _Process;
		readonly StopEvent _Event;
		StackFrameInfo? _Frame;
		IStopEntryBase _StopEntry;
		readonly GdbDebugSession.ExpressionEvaluator _Evaluator;
		string _Summary;
		readonly int _ThreadIndex;
		readonly StopDescription _Stop;
		readonly ThreadHandle _Thread;
		readonly ulong? _StopAddress;

		/// <summary>
		/// The stop thread comes from the stop reason, with thread 1 as the default, and _Thread
		/// stays null if GDB has no such thread. A step location becomes the top frame only if its
		/// counter equals this state's. For example, PrepareStepTo raises the counter to 7 and
		/// records 7, so the rebuilt state at 7 shows the step target, and the next stop at 8
		/// ignores it.
		/// </summary>
		public StopState(GdbDebugSession owner, int threadIndex, StopEvent stopEvent, StepLocation stepLocation, ulong? stopAddress)
		{
			_Owner = owner;
			_Process = owner._Process;
			_ThreadIndex = threadIndex;
			_Event = stopEvent;
			_Evaluator = new GdbDebugSession.ExpressionEvaluator(owner);

			GdbSession session = owner._Session;
			int? threadId = stopEvent?.Reason?.ThreadId;
			GdbThread thread = session.GetThread(threadId.GetValueOrDefault(1));
			if (thread != null)
				_Thread = new ThreadHandle(thread, default(ThreadInfo));

			if (stepLocation != null && stepLocation.ThreadIndex == threadIndex && _Thread != null)
				_Frame = new StackFrameInfo(new StackFrameHandle(_Thread, ThreadIndex, null), 0, null, stepLocation, null, null, null);

			MIRecord record = stopEvent?.Record as MIRecord;
			if (stopEvent?.Reason is GdbStopReason.Signal signal)
			{
				_StopEntry = new SignalStopEntry(signal);
			}
			else if (stopEvent?.Reason is GdbStopReason.Breakpoint breakpointReason)
			{
				if (breakpointReason.Tag is GdbBreakpointManager.BreakpointImpl breakpoint)
				{
					ulong address = 0;
					IBoundBreakpoint bound = null;
					if (record != null)
					{
						// The MI stop record's frame.addr picks out which bound location of the
						// breakpoint was hit.
						bool? found = record.Results?.Values?.GetULong("frame.addr", ref address);
						if (found.GetValueOrDefault())
							bound = breakpoint.FindBoundAt(address);
					}
					_StopEntry = new BreakpointStopEntry(breakpoint, _Owner);
					_Stop = new StopDescription.BreakpointHit(breakpoint, bound, (IStopDescriptionSource)_StopEntry);
				}
				else if (breakpointReason.Tag is GdbSession.FallbackBreakpoint fallback)
				{
					_StopEntry = new UnknownBreakpointStopEntry("Triggered a fallback breakpoint in " + fallback.FunctionName + " because no other breakpoint got bound");
				}
				else
				{
					_StopEntry = new UnknownBreakpointStopEntry(null);
				}
			}
			else if (stopEvent?.Reason is GdbStopReason.EntryPoint)
			{
				_StopEntry = new EntryPointStopEntry();
			}

			// Stop reasons without a matching branch leave _StopEntry null, so the description is
			// built from a null source.
			if (Stop == null)
				_Stop = new StopDescription((IStopDescriptionSource)_StopEntry);

			_StopAddress = stopAddress;
			string function = record?.Results?.Values?.GetString("frame.func");
			_Summary = function == null ? null : "GDB stop at " + function;
		}

		public override string ToString()
		{
			return _Summary ?? _StopEntry?.ToString() ?? "(unknown stop)";
		}

		public int ThreadIndex => _ThreadIndex;

		public StackFrameInfo Frame
		{
			get
			{
				if (!_Frame.HasValue)
					_Frame = BuildTopFrame();
				return _Frame.Value;
			}
		}

		/// <summary>
		/// Prefers the MI record's frame tuple, where fullname wins over file and a missing line
		/// gives -1. Without an address or file there, it reads $pc of frame 0 on the stop thread
		/// and maps that to file and line. If both fail, the location is null. The language is
		/// "cpp" only when a source file is known, and the stop entry is attached as the frame
		/// annotation.
		/// </summary>
		StackFrameInfo BuildTopFrame()
		{
			bool hasSource = false;
			FileLocation location = null;
			string function = null;
			if (_Event?.Record is MIRecord record)
			{
				MIValue.ResultList results = record.Results;
				if (results != null)
				{
					MIValue.Tuple frame = results.Find("frame") as MIValue.Tuple;
					ulong? address = frame?.GetULong("addr");
					string file = frame?.GetString("fullname") ?? frame?.GetString("file");
					int line = frame?.GetInt("line", -1) ?? -1;
					function = frame?.GetString("func");
					if (address.HasValue || file != null)
					{
						hasSource = file != null;
						location = _Owner.CreateFileLocation(new RawSourceFilePath(file), line, address);
					}
				}
			}

			if (location == null)
			{
				if (_Process.TryEvaluateULong("$pc", out ulong pc, _Thread?.GetThreadNumber() ?? 1, 0))
				{
					FileAndOneBasedLine fileAndLine = _Process.GetFileAndLine(pc);
					hasSource = fileAndLine.File != null;
					location = _Owner.CreateFileLocation(new RawSourceFilePath(fileAndLine.File), fileAndLine.Line, pc);
				}
			}

			return new StackFrameInfo(new StackFrameHandle(_Thread, ThreadIndex, null), 0, function, location, hasSource ? "cpp" : null, (IFrameAnnotation)_StopEntry, null);
		}

		public StopDescription Stop => _Stop;
		public IDebuggedThread Thread => _Thread;
		public IExpressionEvaluator ExpressionEvaluator => _Evaluator;
		public ulong? StopAddress => _StopAddress;

		/// <summary>
		/// Commands for a foreign or missing thread object use thread number -1. Restart resets a
		/// resettable target and continues; otherwise it asks GDB to restart and throws with GDB's
		/// error. Commands not listed are ignored.
		/// </summary>
		public void ExecuteCommand(VisualGDBExtensibility.ExecutionCommand command, IDebuggedThread thread)
		{
			int threadNumber = (thread as ThreadHandle)?.GetThreadNumber() ?? -1;
			switch (command)
			{
				case VisualGDBExtensibility.ExecutionCommand.Continue:
					_Owner._Session.Continue();
					return;
				case VisualGDBExtensibility.ExecutionCommand.StepInto:
					_Owner._Session.Step(StepKind.Into, threadNumber);
					return;
				case VisualGDBExtensibility.ExecutionCommand.StepOver:
					_Owner._Session.Step(StepKind.Over, threadNumber);
					return;
				case VisualGDBExtensibility.ExecutionCommand.StepOut:
					_Owner._Session.Step(StepKind.Out, threadNumber);
					return;
				case VisualGDBExtensibility.ExecutionCommand.StepIntoInstruction:
					_Owner._Session.Step(StepKind.IntoInstruction, threadNumber);
					return;
				case VisualGDBExtensibility.ExecutionCommand.StepOverInstruction:
					_Owner._Session.Step(StepKind.OverInstruction, threadNumber);
					return;
				case VisualGDBExtensibility.ExecutionCommand.Restart:
					if (_Owner._Session.SessionWrapper.EssentialInformation?.Target is IResettableTarget target)
					{
						target.Reset(true);
						_Owner._Session.Continue();
						return;
					}
					if (!_Process.TryRestart(out string error))
						throw new Exception(error);
					return;
				default:
					return;
			}
		}

		public ThreadDetails GetThreadDetails(IDebuggedThread thread, IRequestTag tag)
		{
			ThreadInfo info = (thread as ThreadHandle ?? throw new Exception("Invalid thread object")).GetThreadInfo(_Owner._Session, tag);
			int id = info.Id;
			return new ThreadDetails(id.ToString(), info.TargetId);
		}

		/// <summary>
		/// Uses the cached thread info name when present, and otherwise asks GDB for the thread's
		/// name field.
		/// </summary>
		public ThreadName GetThreadName(IDebuggedThread thread, IRequestTag tag)
		{
			ThreadHandle handle = thread as ThreadHandle ?? throw new Exception("Invalid thread object");
			string name = handle.GetThreadInfo(_Owner._Session, tag).Name;
			if (name == null)
				name = handle.GetGdbThread(_Owner._Session, tag).GetInfo(ThreadInfoField.Name).Text;
			return new ThreadName(name);
		}

		/// <summary>
		/// With resolveSource set, the address is attached to its source line when debug info has
		/// one, and otherwise a plain address location is returned.
		/// </summary>
		public IOffsetHolder GetLocation(LocationRequest request, bool resolveSource)
		{
			ulong address = _Owner.ResolveAddress(request);
			if (resolveSource)
			{
				FileAndOneBasedLine fileAndLine = _Process.GetFileAndLine(address);
				if (fileAndLine.IsValid)
					return _Owner.CreateFileLocation(new RawSourceFilePath(fileAndLine.File), fileAndLine.Line, address);
			}
			return new AddressLocation(address);
		}

		public MemoryBlock ReadMemory(LocationRequest request, int size, MemoryAccessOptions options, IRequestTag tag)
		{
			ulong address = _Owner.ResolveAddress(request);
			AddressLocation location = new AddressLocation(address);
			// Any nonzero error code from the read is turned into an exception, so partial reads
			// are never returned.
			byte[] data = _Process.ReadMemory(address, size, out uint error);
			if (error != 0)
				throw new Exception("Memory read completed at unexpected location");
			return new MemoryBlock(location, data);
		}

		public int WriteMemory(LocationRequest request, byte[] data, MemoryAccessOptions options, out IOffsetHolder location, IRequestTag tag)
		{
			ulong address = _Owner.ResolveAddress(request);
			location = new AddressLocation(address);
			// Returns the full length on success and 0 on failure, never a partial count.
			if (!_Process.WriteMemory(address, data, data.Length))
				return 0;
			return data.Length;
		}

		public InstructionWindow DisassembleRange(DisassemblyRequest request)
		{
			ulong address = _Owner.ResolveAddress(request.Location);
			return DisassemblyReader.GetInstructionWindow(_Process, address, request.Mode, request.Count);
		}

		public AnnotatedLine[] MapSourceFiles(DisassemblyLine[] lines, SourceMappingOptions options)
		{
			return DisassemblyReader.AnnotateSourceLocations(_Process, lines, options, _Owner.MapToDocument);
		}

		// The disassembly view's source (IAsyncTaskSource) is the stop: its first fetch takes the
		// instructions from the address on, later ones those after the last loaded one or those
		// before the first, and the details are each instruction's function and source line.
		// The address width is left to the view (Count), and a stop is never busy.
		public int? Count => null;

		public bool IsCancelable => false;

		/// <summary>
		/// Only address-based requests with a known anchor address are supported. Other request
		/// kinds fail at the cast.
		/// </summary>
		static LocationRequest ToLocation(MemoryLocationRequest request) => new LocationRequest.ByAddress { Address = ((MemoryLocationRequest.AddressSource)request).Anchor.Address.Value };

		public IResultTask<IOffsetHolder> Query(MemoryLocationRequest request, bool refresh = false) => new CompletedTask<IOffsetHolder>(GetLocation(ToLocation(request), false));

		public IResultTask<DisassemblyResult> StartTask(FetchRange range)
		{
			// AfterAnchor, BeforeAnchor and any other direction each select one
			// StackTraceExtractionMode value, which is passed as the disassembly mode.
			StackTraceExtractionMode mode = range.Order == FetchDirection.AfterAnchor ? StackTraceExtractionMode.Unwind : range.Order == FetchDirection.BeforeAnchor ? StackTraceExtractionMode.CheckLargeAlignedStackFrames : StackTraceExtractionMode.Forward;
			return new CompletedTask<DisassemblyResult>(new DisassemblyResult(DisassembleRange(new DisassemblyRequest { Location = ToLocation(range.Request), Mode = mode, Count = range.Count })?.Lines));
		}

		public IResultTask<ICommandResult[]> StartTaskWithOptions(ICommandSpec[] commands, LoadOptions options)
		{
			// Each command must be a DisassemblyLine. Each result reads function+offset followed
			// by the source location text, or nothing after the space when there is none, for
			// example "main+12 ".
			AnnotatedLine[] lines = MapSourceFiles(Array.ConvertAll(commands, c => (DisassemblyLine)c), SourceMappingOptions.ClosestSymbol | SourceMappingOptions.DebugSymbols);
			return new CompletedTask<ICommandResult[]>(Array.ConvertAll(lines, l => new ICommandResult(string.Format("{0}+{1} {2}", l.FunctionName, l.OffsetInFunction, l.CodeLocation.IsValid ? l.CodeLocation.ToString() : ""))));
		}

		/// <summary>
		/// Moves the thread's next statement to the resolved address, then raises the stop counter
		/// and records the step location with that value. The location comes from debug info when
		/// available, then from the requested source line converted to one-based, and otherwise it
		/// is address-only. The refresh does not bump the counter again.
		/// </summary>
		public void PrepareStepTo(IDebuggedThread thread, LocationRequest target, IRequestTag tag)
		{
			if (!(thread is ThreadHandle handle))
				throw new Exception("Invalid thread object");

			ulong address = _Owner.ResolveAddress(target);
			FileAndOneBasedLine fileAndLine = _Process.GetFileAndLine(address);
			handle.GetGdbThread(_Owner._Session, tag).SetNextStatement(address, null);
			int counter = System.Threading.Interlocked.Increment(ref _Owner._StopCounter);
			if (fileAndLine.IsValid)
				_Owner._StepLocation = new StepLocation(_Owner, _Owner.MapToDocument(new RawSourceFilePath(fileAndLine.File)), fileAndLine.Line, address, counter);
			else if (target is LocationRequest.BySourceLine bySourceLine)
				_Owner._StepLocation = new StepLocation(_Owner, bySourceLine.File, bySourceLine.ZeroBasedLine + 1, address, counter);
			else
				_Owner._StepLocation = new StepLocation(_Owner, default(DocumentPath), 0, address, counter);

			_Owner.RaiseStateRefresh(false);
		}

		public IStackTraceEnumerator CreateStackTrace(IRequestTag tag, IDebuggedThread thread, StackTraceOptions options)
		{
			ThreadHandle handle = thread as ThreadHandle ?? throw new Exception("Invalid thread requested");
			// Stack trace settings are applied to the whole process before the enumerator starts
			// fetching.
			_Process.ConfigureStackTrace(options.Settings);
			return new StackTraceEnumerator(this, handle, options, tag);
		}

		/// <summary>
		/// Refreshes the stop thread's info first so it can be matched by id and returned as the
		/// same handle object, which keeps IsSameThread working. Other threads get new handles, and
		/// any id GDB cannot resolve is dropped.
		/// </summary>
		public IDebuggedThread[] GetThreads(IRequestTag tag)
		{
			ThreadInfo[] threads = _Owner._Session.GetThreads(tag);
			List<IDebuggedThread> result = new List<IDebuggedThread>();
			_Thread?.UpdateThreadInfo(_Owner._Session, threads, tag);
			foreach (ThreadInfo info in DataExtensions.EnsureNotNull(threads))
			{
				if (_Thread?.MatchesId(info.Id) ?? false)
				{
					result.Add(_Thread);
				}
				else
				{
					GdbThread gdbThread = _Owner._Session.GetThread(info.Id);
					if (gdbThread != null)
						result.Add(new ThreadHandle(gdbThread, info));
				}
			}
			return result.ToArray();
		}

		public FrameLimits GetFrameLimits(IRequestTag tag, IStackFrameHandle frame, FrameLimitOptions options)
		{
			StackFrameHandle handle = frame as StackFrameHandle ?? throw new Exception("Invalid frame handle");
			GdbSymbolReader.FrameBounds bounds = _Process.GetFrameBounds(handle.thread.GetThreadNumber(), handle.Level, false, tag);
			if (bounds == null)
				return null;
			// A zero start, end or depth from GDB is reported as unknown, that is null.
			return new FrameLimits(new FrameLimits.Range(NullIfZero(bounds.GetStart()), NullIfZero(bounds.GetEnd()), NullIfZero(bounds.GetDepth())));
		}

		static ulong? NullIfZero(ulong value)
		{
			if (value == 0)
				return null;
			return value;
		}

		static int? NullIfZero(int value)
		{
			if (value == 0)
				return null;
			return value;
		}

		/// <summary>
		/// Identifies a frame by thread and level, along with the stop counter value. When created
		/// without a frame, the level is 0 and GetFrame builds the GDB frame on first use.
		/// </summary>
		public class StackFrameHandle : IStackFrameHandle
		{
			public readonly int Level;
			internal readonly ThreadHandle thread;
			public readonly int ThreadIndex;
			IStackFrame _Frame;

			public StackFrameHandle(ThreadHandle thread, int threadIndex, IStackFrame frame)
			{
				Level = frame?.Level ?? 0;
				this.thread = thread;
				ThreadIndex = threadIndex;
				_Frame = frame;
			}

			internal IStackFrame GetFrame(GdbSession session)
			{
				if (_Frame == null)
					_Frame = new GdbStackFrame(session.SessionWrapper, thread?.GetThreadNumber() ?? 1, new GdbCommandRunner.FrameSelector { Level = Level });
				return _Frame;
			}
		}

		/// <summary>
		/// Fetches a thread's frames in pages, continuing from the total fetched so far.
		/// </summary>
		class StackTraceEnumerator : IStackTraceEnumerator, IDisposable
		{
			readonly StopState _State;
			readonly ThreadHandle _Thread;
			readonly StackTraceOptions _Options;
			readonly IRequestTag _Tag;
			int _NextFrame;

			public StackTraceEnumerator(StopState state, ThreadHandle thread, StackTraceOptions options, IRequestTag tag)
			{
				_State = state;
				_Thread = thread;
				_Options = options;
				_Tag = tag;
			}

			public bool IsDone { get; private set; }

			public void Dispose()
			{
			}

			/// <summary>
			/// int.MaxValue is turned into -1, which asks for all frames, and the enumerator is
			/// done after that. It is also done on an empty page or a short one. For example, with
			/// count 20, a call returning 20 frames moves _NextFrame to 20, and a following call
			/// returning 7 marks the enumerator done.
			/// </summary>
			public StackFrameInfo[] Fetch(int count)
			{
				if (IsDone)
					return null;
				if (count == int.MaxValue)
					count = -1;

				IStackFrame[] frames = _Thread.GetStackFrames(_State._Owner._Session, _Options.FrameOptions, _NextFrame, count, _Tag);
				if (DataExtensions.IsNullOrEmpty(frames))
				{
					IsDone = true;
					return null;
				}

				if (count == -1)
					IsDone = true;
				else if (frames.Length < count)
					IsDone = true;

				_NextFrame += frames.Length;
				return DataExtensions.ArraySelect<IStackFrame, StackFrameInfo>(frames, CreateFrameInfo);
			}

			/// <summary>
			/// Frames without a function name show their address, so 0x8000123 becomes
			/// "0x08000123". An argument hint is built only when names or values were requested.
			/// Only level 0 of the stop thread carries the stop entry as its annotation.
			/// </summary>
			StackFrameInfo CreateFrameInfo(IStackFrame frame)
			{
				FileLocation location = _State._Owner.CreateFileLocation(frame.FileAndLine.File, frame.FileAndLine.OneBasedLine, frame.Address);
				string function = frame.FunctionName ?? string.Format("0x{0:x8}", frame.Address);
				string arguments = null;
				if ((_Options.FrameOptions & (StackFrameOptions.ArgumentNames | StackFrameOptions.ArgumentValues)) != 0)
					arguments = frame.BuildArgumentsHint((_Options.FrameOptions & StackFrameOptions.ArgumentNames) != 0, (_Options.FrameOptions & StackFrameOptions.ArgumentValues) != 0);

				IStopEntryBase stopEntry = null;
				if (_Thread == _State.Thread && frame.Level == 0)
					stopEntry = _State._StopEntry;

				return new StackFrameInfo(new StackFrameHandle(_Thread, _State.ThreadIndex, frame), frame.Level, function, location, frame.FileAndLine.IsValid ? "cpp" : null, (IFrameAnnotation)stopEntry, arguments);
			}
		}
	}
}
