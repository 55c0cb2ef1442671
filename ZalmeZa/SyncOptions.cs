/// <summary>
/// Buffer size, exit-wait timeout in milliseconds, and progress flag; Default uses 1 MiB and 1000
/// ms.
/// </summary>
public struct SyncOptions
{
	public int BufferSize;
	public int TimeoutMs;
	public bool ShowProgress;

	public static SyncOptions Default = new SyncOptions() { BufferSize = 1048576, TimeoutMs = 1000 };
}
