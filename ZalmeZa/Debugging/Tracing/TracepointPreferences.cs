/*
 * Persisted tracepoint settings: a grouping mode, three column-visibility flags and a
 * new-tracepoint placement flag, each flag defaulting to true.
 */
using ZalmeZa.Debugging.Tracing;

namespace ZalmeZa.Debugging.Tracing
{
	[PersistedSection(@"Debugger\Tracepoints")]
	public class TracepointPreferences
	{
		public TracepointGroupingMode GroupingMode;
		public bool ShowLocationColumn = true;
		public bool ShowSymbolColumn = true;
		public bool ShowLevelColumn = true;
		public bool CreateNewTracepointsInSelectedFolder = true;
	}
}
