/*
 * Extends a trace event with an integer DisplayOrder for presentation.
 */
namespace ZalmeZa.FileFormats.TraceFiles
{
	public interface IGUIAwareTraceEvent : ITraceEvent
	{
		int DisplayOrder { get; }
	}
}
