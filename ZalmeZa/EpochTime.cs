using System;

/// <summary>
/// The Unix epoch (1970-01-01 UTC) that times are counted from in seconds: in licence data, index
/// files and file stamps.
/// </summary>
public static partial class EpochTime
{
	public static readonly DateTime UnixStartTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	public static readonly DateTime Epoch = UnixStartTime;

	/// <summary>
	/// The epoch as a Windows file time (100-nanosecond ticks since 1601 UTC).
	/// </summary>
	public static readonly long UnixStartTimeStamp = UnixStartTime.ToFileTimeUtc();
}
