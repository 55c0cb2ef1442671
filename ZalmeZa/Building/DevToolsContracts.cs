/*
 * Declares the build, transport, debugging and tracing contracts of the development tools: message
 * and output kinds, build operation types, project references, breakpoint and line states, and a
 * trace viewing session with its event navigator and GUI host. There is no executable code here.
 * The interfaces describe what implementations supply, such as navigation over selected
 * tracepoints and events with change notifications. The enums and structs carry the values passed
 * between them.
 */
using System;
using System.ComponentModel;

namespace ZalmeZa.Building
{
	public enum BuildMessageNodeType
	{
		None = 0,
		Note = 1,
		Warning = 2,
		Error = 3,
	}

	public enum ErrorSourceIcon
	{
		Build = 0,
		Configuration = 1,
		QuickCheck = 2,
		BuildAndCheck = 3,
		Terminal = 4,
	}

	public interface IFormattedBuildLogLineSink
	{
		/// <summary>
		/// Callers may omit message, in which case the sink receives default(BuildMessage2).
		/// </summary>
		void OutputBuildMessage(string text, string source, BuildMessage2 message = default(BuildMessage2));
	}

	public interface IPresentableBuildMessage : INotifyPropertyChanged
	{
		BuildMessageNodeType Type { get; }
		string ProjectName { get; }
		string Description { get; }
		string EntityName { get; }
		ZalmeZa.Tools.GeneralizedSymbolType EntityType { get; }
		string FileName { get; }
		string LineNumberText { get; }
		string TranslationUnitInfo { get; }
		string QuickCheckOnlyHint { get; }
		SourceLocation[] InclusionStack { get; }
		LocationNote[] DisambiguationStack { get; }
		string TargetName { get; }
		SourceLocation Location { get; }
		IAttachableMessage AttachableMessage { get; }
	}

	public enum OutputLineType
	{
		Warning = 0,
		Error = 1,
		Info = 2,
		Verbose = 3,
		Raw = 4,
		RawStderr = 5,
	}

	public enum PostBuildLinkIcon
	{
		None = 0,
		Chip = 1,
		Reload = 2,
	}

	/// <summary>
	/// Build, Rebuild and Clean have the same numbers here and in VirtualProjectBuildType; only
	/// this enum adds Configure as 3.
	/// </summary>
	public enum SimpleBuildOperationType
	{
		Build = 0,
		Rebuild = 1,
		Clean = 2,
		Configure = 3,
	}

	/// <summary>
	/// A default instance has both strings null.
	/// </summary>
	public struct SimplifiedProjectReference
	{
		public string ShortName;
		public string RelativePath;
	}

	public enum VirtualProjectBuildType
	{
		Build = 0,
		Rebuild = 1,
		Clean = 2,
	}
}

namespace ZalmeZa.Commands
{
	public enum TransportType
	{
		None = 0,
		SSH = 1,
		Alias = 2,
		Vagrant = 3,
		BuiltinShortcut = 4,
		LinuxSubsystem = 5,
		CustomTarget = 6,
		ManagedVM = 7,
	}
}

namespace ZalmeZa.Debugging
{
	public enum BreakpointPassCountModeType
	{
		None = 0,
		EqualTo = 1,
		GreaterOrEqual = 2,
		Mod = 3,
	}

	public enum DebugExpressionColor
	{
		None = 0,
		RecentlyChanged = 1,
	}

	[MeldeTia.Settings.IconEnum("Debugger/Expressions/Previews", 0)]
	public enum DebugExpressionPreviewIcon
	{
		None = 0,
		Generic = 1,
		Graph = 2,
	}

	public enum DebugSessionStartMode
	{
		Unknown = 0,
		StartWithNoEntryStop = 1,
		StepInto = 2,
		StepIntoEntry = 3,
		Attach = 4,
	}

	public interface IPlottableExpressionDetail : IViewModelItem, INotifyPropertyChanged
	{
		IDebugNode Expression { get; }
		IWorkspaceServices CreatePlot();
	}

	public enum ObservableBreakpointState
	{
		None = 0,
		Enabled = 1,
		Disabled = 2,
		Pending = 3,
		Failed = 4,
		PeekEnabled = 5,
		PeekDisabled = 6,
	}

	/// <summary>
	/// Each state is its own bit, so states combine; for example, Current with OtherThread gives 1
	/// + 8 = 9.
	/// </summary>
	[Flags]
	public enum ObservableLineExecutionState
	{
		None = 0,
		Current = 1,
		SelectedParent = 2,
		InactiveThisThread = 4,
		OtherThread = 8,
		OtherThreadParent = 16,
		StickyAttachment = 32,
		Replayed = 64,
		TemporaryStop = 128,
	}

	public enum ObservableTracepointState
	{
		None = 0,
		Enabled = 1,
		Disabled = 2,
	}
}

namespace ZalmeZa.Debugging.Tracing
{
	using ZalmeZa.FileFormats.TraceFiles;

	public interface IReplaySessionHandle : IDisposable
	{
		bool IsActive { get; }
		event EventHandler Stopped;
	}

	/// <summary>
	/// Extends ITracingSession with IDisposable, so a viewing session can be disposed through this
	/// interface.
	/// </summary>
	public interface ISimplifiedTraceViewingSession : ITracingSession, IDisposable
	{
		ITraceEventNavigator Navigator { get; }
		ISizedItem IterateAllEvents();
		StatusInfo UpdateStatus();
		SourceLineSet GetStatistics();
		MeldeTia.OperationStatusReporter GlobalStatusReporter { get; }
		string TraceFilePath { get; }
	}

	public interface ITraceEventNavigator : INotifyPropertyChanged
	{
		bool CanNavigate { get; }
		bool Navigate(OnOffState state, PowerState powerState);
		string CurrentEventLabel { get; }
		ITracepointGroup[] SelectedTracepoints { get; }
		ITraceEvent[] SelectedEvents { get; }
		bool SelectedTracepointsHaveNoEvents { get; }
		/// <summary>
		/// Both selection setters take params arrays, so a call listing no items passes an empty
		/// array.
		/// </summary>
		void SetSelectedTracepoints(DiagnosticLevel level, GreekStage stage, params ITracepointGroup[] tracepoints);
		void SetSelectedEvents(GreekStage stage, bool flag, params ITraceEvent[] events);
		/// <summary>
		/// Each selection set has its own change event, and AttachedEventList pairs with
		/// AttachedEventListChanged in the same way.
		/// </summary>
		event EventHandler<TracepointsChangedEventArgs> SelectedTracepointsChanged;
		event EventHandler<TraceEventsChangedEventArgs> SelectedEventsChanged;
		ITextField AttachedEventList { get; set; }
		event EventHandler AttachedEventListChanged;
	}

	public interface ITraceSessionStopper
	{
		void StopSession();
	}

	public interface ITracingGUIHost
	{
		void GoToLocation(SourceLocation3 location, SearchMode mode);
		void DisplayView(LocatorChangedEventArgs args);
		/// <summary>
		/// Starting a trace viewing session returns an IReplaySessionHandle, which is disposable
		/// and exposes IsActive and a Stopped event.
		/// </summary>
		IReplaySessionHandle StartTraceViewingSession(ITracingSession session);
		void DisplayMemoryBlock(IBlockReader block);
		IDataViewHandle DisplayDataView(IQualifiedName name);
	}

	public enum TraceDataViewKind
	{
		Table = 0,
		Graph = 1,
	}

	/// <summary>
	/// A default value has Kind Normal (0) and TimeDivider 0.
	/// </summary>
	public struct TraceIndexViewMode
	{
		public TraceIndexViewModeKind Kind;
		public long TimeDivider;
	}

	public enum TraceIndexViewModeKind
	{
		Normal = 0,
		Differential = 1,
		Time = 2,
	}

	public enum TracepointGroupingMode
	{
		ByFolder = 0,
		Flat = 1,
		ByFile = 2,
	}

	public enum VariableTraceMode
	{
		None = 0,
		Shallow = 1,
		Deep = 2,
	}
}

namespace ZalmeZa.Debugging.Tracing.Annotations
{
	public enum AIReportTagType
	{
		None = 0,
		GenericLink = 1,
	}
}
