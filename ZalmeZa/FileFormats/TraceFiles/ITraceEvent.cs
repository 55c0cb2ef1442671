using System;
using MeldeTia.Settings;

namespace ZalmeZa.FileFormats.TraceFiles
{
	/// <summary>
	/// Icons for trace events; member order fixes which icon each value shows.
	/// </summary>
	[IconEnum("Debugger/Tracing/Events", 0)]
	public enum TraceEventIcon
	{
		None,
		StepIn,
		StepOver,
		StepOut,
		Breakpoint,
		Pause,
		Tracepoint,
		TracepointAfterBreak,
		Signal,
		Peekpoint
	}

	public enum TracepointTypeIcon
	{
		None,
		KernelTracepoint,
		Function,
		InlineFunction,
		Module,
		SourceLine,
		Unknown,
		Folder
	}

	/// <summary>
	/// One recorded trace event; it keeps both a host-side and a target-side timestamp.
	/// </summary>
	public interface ITraceEvent
	{
		/// <summary>The index of the event in terms of timeline location (regardless of filtering or searches).</summary>
		int SerialNumber { get; }

		/// <summary>The index of the event in local search results.</summary>
		int LocalSerialNumber { get; }

		/// <summary>The schema of the tracepoint this event came from.</summary>
		IStoredPhysicalTracepoint Tracepoint { get; }

		/// <summary>The time when the event was seen by the computer and was recorded including the latency/mediator overhead.</summary>
		TimeSpan ProcessingTimestamp { get; }
		/// <summary>
		/// The byte size of the payload, exposed apart from Data.
		/// </summary>
		int DataSize { get; }
		byte[] Data { get; }
		/// <summary>
		/// Settable so the user can mark or rename events after they were recorded.
		/// </summary>
		bool IsFavorite { get; set; }
		bool IsInjected { get; }

		/// <summary>The name the user has assigned to the tracepoint that generated this event or null if there is no user-defined name.</summary>
		string UserFriendlyName { get; set; }

		TraceEventIcon Icon { get; }

		/// <summary>The timestamp that the target device generated the event at.</summary>
		ulong TargetTimestamp { get; }

		/// <summary>
		/// State used by the presenter when navigating events.
		/// </summary>
		EventNavigationState PresenterState { get; }
	}
}
