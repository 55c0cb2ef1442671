using ZalmeZa.Editor.Coordinates;
using System;
using System.Xml.Serialization;

namespace ZalmeZa.FileFormats.TraceFiles
{
	public enum TracepointState
	{
		Disabled, Enabled, Suspended
	}

	/// <summary>
	/// A tracepoint as it exists in a live session, with its own state, count and last event time.
	/// </summary>
	public interface ILiveTracepoint : ILocatedItem
	{
		/// <summary>The tracepoint object that this live tracepoint instance belongs to.</summary>
		ITracepointGroup Tracepoint { get; }

		/// <summary>The error associated with this tracepoint or null.</summary>
		Exception Error { get; }

		/// <summary>
		/// Suspended is distinct from Disabled so the two can be told apart in the state.
		/// </summary>
		TracepointState CurrentState { get; }
		int EventCount { get; }
		DateTime LastEventTime { get; }
	}
}
