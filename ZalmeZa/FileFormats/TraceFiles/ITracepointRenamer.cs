/*
 * Looks up a name override for a persisted tracepoint location.
 */
namespace ZalmeZa.FileFormats.TraceFiles
{
	public interface ITracepointRenamer
	{
		string GetTracepointNameOverride(PersistentTracepointLocation location);
	}
}
