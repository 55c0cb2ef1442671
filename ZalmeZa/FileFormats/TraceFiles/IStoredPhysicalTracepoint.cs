namespace ZalmeZa.FileFormats.TraceFiles
{
	/// <summary>
	/// A tracepoint as stored with recorded data, linked back to its logical tracepoint group.
	/// </summary>
	public interface IStoredPhysicalTracepoint
	{
		ITracepointGroup LogicalTracepoint { get; }
		IStyleApplier Schema { get; }
		SourceLocation3 SourceLocation { get; }
		SourceFileRecord SourceFileObject { get; }

		/// <summary>The number of matching trace events that were collected for this tracepoint.</summary>
		int EventCount { get; }

		/// <summary>The amount of data that was collected for tracepoints in bytes.</summary>
		long DataCollected { get; }

		Postprocessor[] Postprocessors { get; }
	}
}
